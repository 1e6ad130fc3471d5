/*
 * Event arguments that pass one received DataPacket to handlers; the packet is kept as given, even
 * null.
 */
using System;

namespace Communication
{
  public class CommandReceivedEventArgs : EventArgs
  {
    private readonly DataPacket __DataPacket;

    public CommandReceivedEventArgs(DataPacket dataPacket)
    {
      __DataPacket = dataPacket;
    }

    public DataPacket DataPacket
    {
      get
      {
        return __DataPacket;
      }
    }
  }
}
