namespace NetFSTools {
using System;
using System.Runtime.InteropServices;
using Common;

	/// <summary>
	/// Validates an MBR with signature 0x55AA at end.
	/// </summary>
	[Serializable]
	public class MBRValidator : FSStructureValidator {
		/// <summary>
		/// See base class.
		/// </summary>
		public MBRValidator()
		{}

		/// <summary>
		/// De-serialization constructor. See MSDN for details.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public MBRValidator( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {}

		/// <summary>
		/// See base class.
		/// </summary>
		public override EStructureClass Class {
			get {
				return EStructureClass.PartitionFS;
			}
		}

		/// <summary>
		/// See base class.
		/// </summary>
		public override EStructureComplexity Complexity {
			get {
				return EStructureComplexity.Simple;
			}
		}

		/// <summary>
		/// See base class.
		/// </summary>
		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
		{
			// Checked first so that reading at offset 510 stays inside the data.
			if (Data.Size < 512) // a try/catch might help, but lets check it explicitly
				throw new Exception("Invalid validator usage: data size must be at least 512 bytes");

			// Bytes 0x55 then 0xAA on disk read as 0xAA55 under little-endian byte order.
			if ((UInt16)Marshal.ReadInt16(Data.Data, 510) != 0xAA55)
				return EStructureValidationStatus.Invalid;

			// Only the signature is checked, so the result is LooksLike rather than a firm match.
			return EStructureValidationStatus.LooksLike;
		}
	}
}
