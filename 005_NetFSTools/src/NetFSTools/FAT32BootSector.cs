namespace NetFSTools {
using System;
	using System.Runtime.InteropServices;
	using Common;
	using FAT;


	/// <summary>
	/// Class for FAT32 boot sectors.
	/// </summary>
	public class FAT32BootSector : FATBootSector
	{
		/** Plain data as was read from disk. */
		FATStruc.SFAT32BootSector __FAT32BootSector;

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="bootSector"></param>
		/// <exception cref="Exception"></exception>
		public FAT32BootSector(Segment bootSector) : base(FAT.FATType.FAT32)
		{
			if (!IsValid(bootSector))
			{
				throw new Exception("Specified FAT32 boot sector is not valid");
			}

			// The structure is copied from the segment's memory only after validation has passed.
			__FAT32BootSector = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(
				bootSector.Data, typeof(FATStruc.SFAT32BootSector));
		}

		/// <summary>
		/// Check whether the specified sector looks like FAT32 boot sector.
		/// </summary>
		/// <param name="bootSector"></param>
		/// <returns></returns>
		public static bool IsValid(Segment bootSector)
		{
			FAT32BootSectorValidator validator = new FAT32BootSectorValidator();

			uint TagValue = 0;
			// Only an Invalid result rejects the sector; any other status counts as valid. No
			// scanner context is passed.
			if (validator.Validate(bootSector, null, ref TagValue) == EStructureValidationStatus.Invalid)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// See base class.
		/// </summary>
		public override void Initialize()
		{
			// The 16-bit sector field is zero when the count does not fit, and large_sectors holds
			// it instead.
			if (__FAT32BootSector.bpb.sectors != 0)
			{
				SetGeneralParameters(__FAT32BootSector.bpb.sectors);
			}
			else
			{
				SetGeneralParameters(__FAT32BootSector.bpb.large_sectors);
			}
		}
	}
}
