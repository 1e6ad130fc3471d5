using System;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// Recognizes an NTFS boot sector (the "NTFS" OEM ID, the 0xAA55 marker and a sane geometry).
	/// It ranks above the MBR check, which any sector ending in 0xAA55 passes.
	/// </summary>
	[Serializable]
	public class NTFSBootSectorValidator : FSStructureValidator
	{
		public override EStructureClass Class
		{
			get { return EStructureClass.PartitionFS; }
		}

		public override EStructureComplexity Complexity
		{
			get { return EStructureComplexity.Medium; }
		}

		public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue)
		{
			if (Data == null || Data.Size < 512)
				return EStructureValidationStatus.Invalid;
			try
			{
				// The constructor does all checks; only NTFSException means "not NTFS", any other
				// exception propagates.
				new NTFSBootSector(Data);
				return EStructureValidationStatus.LooksLike;
			}
			catch (NTFSException)
			{
				return EStructureValidationStatus.Invalid;
			}
		}
	}
}
