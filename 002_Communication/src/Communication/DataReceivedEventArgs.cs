/*
 * Immutable event arguments for a received byte buffer, its length and a notification flag; only
 * code in this assembly can create one.
 */
using System;

namespace Communication
{
  public sealed class DataReceivedEventArgs : EventArgs
  {
    private readonly Byte[] __ByteData;
    private readonly int __DataLength;
    private readonly Boolean __IsNotification;

    internal DataReceivedEventArgs(Byte[] byteData, int dataLength, Boolean isNotification)
    {
      if (byteData == null)
      {
        throw new ArgumentNullException("byteData");
      }

      __ByteData = byteData;
      // The length is stored as passed in and is not checked against the buffer size.
      __DataLength = dataLength;
      __IsNotification = isNotification;
    }

    public Byte[] ByteData
    {
      get
      {
        return __ByteData;
      }
    }

    public int DataLength
    {
      get
      {
        return __DataLength;
      }
    }

    public Boolean IsNotification
    {
      get
      {
        return __IsNotification;
      }
    }
  }
}
