namespace Communication.Tcp
{
  /// <summary>
  /// Frame header: Int32 payload length and one check byte.
  /// </summary>
  internal struct TcpPacketHeader
  {
    /// <summary>
    /// Four bytes of Int32 length plus one check byte, the size of the frame header rather than the
    /// struct's in-memory size.
    /// </summary>
    internal const int Size = 5;

    internal static readonly TcpPacketHeader Empty = new TcpPacketHeader();

    private readonly int __Length;
    private readonly byte __Crc32;

    internal TcpPacketHeader(int length, byte crc32)
    {
      __Length = length;
      __Crc32 = crc32;
    }

    internal int Length
    {
      get { return __Length; }
    }

    internal byte Crc32
    {
      get { return __Crc32; }
    }
  }
}
