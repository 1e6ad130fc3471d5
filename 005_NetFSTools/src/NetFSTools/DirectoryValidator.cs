/*
 * Recognizes NTFS index records in raw scanned data; INDXRecordValidator checks the record magic
 * and the 8-byte alignment of three header fields, and on a match hands back a 16-bit tag value
 * read from the header.
 */
using System;
using System.Runtime.Serialization;

namespace NetFSTools
{
	[Serializable]
	public abstract class DirectoryValidator : FSStructureValidator
	{
		protected DirectoryValidator() { }
	}

	[Serializable]
	public class INDXRecordValidator : DirectoryValidator
	{
		public INDXRecordValidator() { }
		public INDXRecordValidator(SerializationInfo info, StreamingContext context) { }
		#region Description

		public override EStructureClass Class
		{
			get
			{
				return EStructureClass.NTFS;
			}
		}

		public override EStructureComplexity Complexity
		{
			get
			{
				return EStructureComplexity.Hard;
			}
		}

		/// <summary>
		/// Returns as soon as one check fails. The 32-bit fields at 0x18, 0x1C and 0x20 must all be
		/// multiples of 8: 0x28 passes, but 0x2C fails because 0x2C &amp; 7 is 4. TagValue is
		/// written only when every check passes.
		/// </summary>
		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			NTFS_RECORD_TYPES F = (NTFS_RECORD_TYPES)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0);
			if (F != NTFS_RECORD_TYPES.magic_INDX) return EStructureValidationStatus.Invalid;

			UInt32 s = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0x18);
			if ((s & 7) != 0) return EStructureValidationStatus.Invalid;

			UInt32 iso = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0x1C);
			if ((iso & 7) != 0) return EStructureValidationStatus.Invalid;

			UInt32 siz = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0x20);
			if ((siz & 7) != 0) return EStructureValidationStatus.Invalid;

			TagValue = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data, 6);

			return EStructureValidationStatus.LooksLike;
		}
		#endregion
	}
}
