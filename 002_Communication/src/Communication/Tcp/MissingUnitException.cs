using System;

namespace Communication.Tcp
{
  /// <summary>
  /// The unit a command is addressed to has not been found.
  /// </summary>
  public class MissingUnitException : Exception
  {
    /// <summary>
    /// Thrown by MultipleTcpPacketManager.Send when the unit has no entry in the gateway map.
    /// </summary>
    public MissingUnitException()
      : base("The unit is not found")
    {
    }
  }
}
