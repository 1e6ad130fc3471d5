/*
 * Identifies common file types from the first bytes of a scanned block and from file-name
 * extensions. The abstract base fixes Class to FileSignature and Complexity to Simple and adds
 * CheckFileNameExtension. Each subclass reads a little-endian integer at a fixed offset and
 * compares it with the signature characters packed low byte first, so the first character is the
 * first byte on disk. MFTRecordValidator calls CheckFileNameExtension to choose which of these
 * validators should check a file's data.
 */
using System;
using System.Runtime.Serialization;

namespace NetFSTools
{
	[Serializable]
	public abstract class BaseFileSignatureValidator : FSStructureValidator
	{


		/// <summary>
		/// Implementations lower-case the name before testing its ending, so "PHOTO.JPG" and
		/// "photo.jpg" both match.
		/// </summary>
		public abstract bool CheckFileNameExtension(string FileName);
		#region Description

		public override EStructureClass Class
		{
			get
			{
				return EStructureClass.FileSignature;
			}
		}

		public override EStructureComplexity Complexity
		{
			get
			{
				return EStructureComplexity.Simple;
			}
		}

		/// <summary>
		/// The constructor is protected, so only subclasses are created; the base holds no state of
		/// its own.
		/// </summary>
		protected BaseFileSignatureValidator() { }     
		#endregion       
	}

	[Serializable]
	public class EXEValidator : BaseFileSignatureValidator
	{
		public EXEValidator() { }

		/// <summary>
		/// These validators carry no fields, so deserialization has nothing to restore.
		/// </summary>
		public EXEValidator(SerializationInfo info, StreamingContext context) { }
		#region Description

		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			UInt16 F = (UInt16)System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data, 0);
			// 'M' + ('Z' << 8) is 0x4D + 0x5A00 = 0x5A4D, which is what ReadInt16 returns for the
			// bytes 4D 5A on a little-endian machine.
			if (F == 'M' + ('Z' << 8)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}
		#endregion             

		public override bool CheckFileNameExtension(string FileName)
		{
			string S = FileName.ToLower();
			// One signature covers four extensions, so a name with any of these endings selects
			// this validator.
			return S.EndsWith(".exe") || S.EndsWith(".sys") || S.EndsWith(".dll") || S.EndsWith(".ocx");
		}
	}

	[Serializable]
	public class JpegValidator : BaseFileSignatureValidator
	{
		public JpegValidator() { }
		public JpegValidator(SerializationInfo info, StreamingContext context) { }

		#region Description

		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Unlike the other validators, this one reads at offset 6, so bytes 6 to 9 must spell
			// JFIF; the first six bytes are not checked.
			UInt32 F = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 6);
			if (F == 'J' + ('F' << 8) + ('I' << 16) + ('F' << 24)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}
		#endregion     

		public override bool CheckFileNameExtension(string FileName)
		{
			string S = FileName.ToLower();
			return S.EndsWith(".jpg") || S.EndsWith(".jpeg");
		}
	}

	[Serializable]
	public class GifValidator : BaseFileSignatureValidator
	{
		public GifValidator() { }
		public GifValidator(SerializationInfo info, StreamingContext context) { }
		#region Description

		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Only the first four bytes are compared, so both GIF87a and GIF89a headers match.
			UInt32 F = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0);
			// "GIF8"
			if (F == 'G' + ('I' << 8) + ('F' << 16) + ('8' << 24)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}
		#endregion            


		public override bool CheckFileNameExtension(string FileName)
		{
			string S = FileName.ToLower();
			return S.EndsWith(".gif");
		}
	}

	[Serializable]
	public class RarValidator : BaseFileSignatureValidator
	{
		public RarValidator() { }
		public RarValidator(SerializationInfo info, StreamingContext context) { }
		#region Description
		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Only the four bytes "Rar!" are compared; nothing after offset 3 is checked.
			UInt32 F = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0);
			if (F == 'R' + ('a' << 8) + ('r' << 16) + ('!' << 24)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}


		#endregion

		public override bool CheckFileNameExtension(string FileName)
		{
			string S = FileName.ToLower();
			return S.EndsWith(".rar");
		}
	}

	[Serializable]
	public class ZipValidator : BaseFileSignatureValidator
	{
		public ZipValidator() { }
		public ZipValidator(SerializationInfo info, StreamingContext context) { }
		#region Description

		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// Only two bytes are compared, so any block that starts with "PK" is reported as
			// LooksLike.
			UInt16 F = (UInt16)System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data, 0);
			// "PK"
			if (F == 'P' + ('K' << 8)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}
		#endregion          

		public override bool CheckFileNameExtension(string FileName)
		{
			string S = FileName.ToLower();
			return S.EndsWith(".zip");
		}
	}

	[Serializable]
	public class BmpValidator : BaseFileSignatureValidator
	{
		public BmpValidator() { }
		public BmpValidator(SerializationInfo info, StreamingContext context) { }
		#region Description
		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			// As with ZIP, a two-byte match is enough to return LooksLike.
			UInt16 F = (UInt16)System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data, 0);
			// "BM"
			if (F == 'B' + ('M' << 8)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}
		#endregion            

		public override bool CheckFileNameExtension(string FileName)
		{
			string S = FileName.ToLower();
			return S.EndsWith(".bmp");
		}
	}

	[Serializable]
	public class DocXlsValidator : BaseFileSignatureValidator
	{
		public DocXlsValidator() { }
		public DocXlsValidator(SerializationInfo info, StreamingContext context) { }
		#region Description

		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			UInt32 F = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0);
			// Unsigned literals are needed here because 0xE0 << 24 is 0xE0000000, which is beyond
			// int.MaxValue. The value matches the bytes D0 CF 11 E0 in file order.
			if (F == 0xD0u + (0xCFu << 8) + (0x11u << 16) + (0xE0u << 24)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}
		#endregion     

		public override bool CheckFileNameExtension(string FileName)
		{
			string S = FileName.ToLower();
			return S.EndsWith(".doc") || S.EndsWith(".xls");

		}
	}

	[Serializable]
	public class LibValidator : BaseFileSignatureValidator
	{
		public LibValidator() { }
		public LibValidator(SerializationInfo info, StreamingContext context) { }
		public override bool CheckFileNameExtension(string FileName)
		{
			return FileName.ToLower().EndsWith(".lib");
		}

		#region Description

		public override EStructureValidationStatus Validate(Common.Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			UInt32 F = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 0);
			// The characters '!', '<', 'a' and 'r' pack into the first four bytes in that order;
			// later bytes are not checked.
			if (F == '!' + ('<' << 8) + ('a' << 16) + ('r' << 24)) return EStructureValidationStatus.LooksLike;
			else return EStructureValidationStatus.Invalid;
		}
		#endregion        
	}
}
