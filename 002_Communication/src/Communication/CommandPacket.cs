using System;

namespace Communication
{
  /// <summary>
  /// A command or an answer as the application sees it: a name, the addressed controller, channel and device,
  /// and the parameters as plain .NET values.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, Parameters = {Parameters.Length}")]
  public class CommandPacket
  {
    private readonly string __CommandName;
    private readonly byte __ControllerIndex;
    private readonly byte __ChannelIndex;
    private readonly byte __DeviceIndex;
    private readonly bool __IsException;
    private readonly object[] __Parameters;

    public CommandPacket(string commandName, params object[] parameters)
      : this(commandName, 0, 0, 0, false, parameters)
    {
    }

    public CommandPacket(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex)
      : this(commandName, controllerIndex, channelIndex, deviceIndex, false, new object[0])
    {
    }

    public CommandPacket(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex,
      bool isException, object[] parameters)
    {
      if (String.IsNullOrEmpty(commandName))
      {
        throw new ArgumentException(null, "commandName");
      }

      __CommandName = commandName;
      __ControllerIndex = controllerIndex;
      __ChannelIndex = channelIndex;
      __DeviceIndex = deviceIndex;
      __IsException = isException;
      __Parameters = parameters ?? new object[0];
    }

    public string CommandName
    {
      get { return __CommandName; }
    }

    public byte ControllerIndex
    {
      get { return __ControllerIndex; }
    }

    public byte ChannelIndex
    {
      get { return __ChannelIndex; }
    }

    public byte DeviceIndex
    {
      get { return __DeviceIndex; }
    }

    /// <summary>
    /// True when the packet is an error answer; its first parameter is then the message.
    /// </summary>
    public bool IsException
    {
      get { return __IsException; }
    }

    public object[] Parameters
    {
      get { return __Parameters; }
    }
  }
}
