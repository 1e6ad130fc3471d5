using System;

namespace Communication.Tcp
{
	/// <summary>
	/// Table-driven reflected CRC-32. For ASCII "123456789" it yields the standard check value
	/// 0xCBF43926.
	/// </summary>
	public static class Crc32Calculator
	{
		// The IEEE polynomial is the bit-reversed version of the "normal"
		// representation - this is how the table is defined.
		private const UInt32 TABLE_POLYNOM = 0xEDB88320;		

		// The CRC calculator uses a bitwise shift-and-xor algorithm
		// to calculate the CRC		
		private static readonly UInt32[] __Table = new UInt32[256];

		private const UInt32 CRC_SEED = 0xFFFFFFFF;

		/// <summary>
		/// Static Constructor that generates the table used to calculate
		/// the CRC-32 checksum. The table calculated here conforms to the
		/// IEEE spec (that is, not the "reverse bit order" spec sometimes
		/// found in CRC implementations, but generates the expected CRC on
		/// most published tools - WinZip, cksfv, PKZip, and so on..)
		/// </summary>
		static Crc32Calculator()
		{
			// This is the official IEEE 802.3 CRC generating polynomial		
			for (int i = 0; i < __Table.Length; i++)
			{
				// Each entry is byte i run through eight shift-and-xor steps. For example,
				// __Table[1] = 0x77073096.
				UInt32 checksum = (UInt32)i;

				for (int j = 8; j > 0; j--)
				{
					if ((checksum & 1) != 0)
					{
						checksum = (checksum >> 1) ^ TABLE_POLYNOM;
					}
					else
					{
						checksum >>= 1;
					}
				}

				__Table[i] = checksum;
			}
		}

		/// <summary>
		/// Process bytes in the buffer.
		/// </summary>
		/// <param name="buffer">
		/// byte array to process
		/// </param>
		/// <returns>
		/// Checksum of the byte array
		/// </returns>
		public static UInt32 Process(Byte[] buffer)
		{
      return Process(buffer, 0, buffer.Length);
		}

    /// <summary>
    /// Process bytes in the buffer.
    /// </summary>
    /// <param name="buffer">
    /// byte array to process
    /// </param>
    /// <param name="startIndex">Start index to process from</param>
    /// <param name="length">Byte count to process</param>
    /// <returns>
    /// Checksum of the byte array
    /// </returns>
    public static UInt32 Process(Byte[] buffer, int startIndex, int length)
    {
      if (buffer == null)
      {
        throw new ArgumentNullException("buffer");
      }

      if (startIndex < 0 || startIndex >= buffer.Length)
      {
        throw new ArgumentOutOfRangeException("startIndex");
      }

      // length 0 is allowed and returns the seed xored with itself applied to no bytes, i.e. 0.
      if (length < 0 || startIndex + length > buffer.Length)
      {
        throw new ArgumentOutOfRangeException("length");
      }


      UInt32 checksum = 0;
      // Starting from all ones makes leading zero bytes change the result. The final xor below
      // inverts the register as the IEEE definition requires.
      checksum ^= CRC_SEED;

      for (int i = startIndex; i < startIndex + length; i++)
      {
        // The low byte of the register xored with the input byte picks the table entry, which is
        // then combined with the register shifted right by one byte.
        checksum = __Table[(checksum ^ buffer[i]) & 0xFF] ^ (checksum >> 8);
      }

      checksum ^= CRC_SEED;

      return checksum;
    }

		public static Byte ProcessSimpleSum(Byte[] buffer)
		{
			return 1;
		}
	}
}
