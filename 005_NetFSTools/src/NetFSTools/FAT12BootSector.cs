namespace NetFSTools {
using System;
	using Common;
	using FAT;

	/// <summary>
	/// Class for FAT12 boot sectors.
	/// </summary>
	public class FAT12BootSector : FATBootSector
	{
		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="bootSector"></param>
		/// <exception cref="Exception"></exception>
		public FAT12BootSector(Segment bootSector) : base(FAT.FATType.FAT12)
		{
			// The segment is only checked here and is not kept.
			if (!IsValid(bootSector))
			{
				throw new Exception("Boot sector is not a valid FAT12 boot sector");
			}
		}
		
		/// <summary>
		/// See base class.
		/// </summary>
		public override void Initialize()
		{
			// Zero is passed as the sector count, so NumberOfSectors reads 0 for FAT12.
			SetGeneralParameters(0);
		}

		/// <summary>
		/// Check whether the specified sector looks like FAT12 boot sector.
		/// </summary>
		/// <param name="bootSector"></param>
		/// <returns></returns>
		public static bool IsValid(Segment bootSector)
		{
			return false;
		}
	}
}
