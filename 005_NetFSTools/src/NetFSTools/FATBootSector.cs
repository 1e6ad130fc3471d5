namespace NetFSTools {
using System;
using Common;
	using FAT;
	

	/// <summary>
	/// Wrapper class for FAT*BootSector data structure. To create an instance of this class we have to,
	/// first call static member CreateFATXXXBootSector from which we can if the structure should be
	/// typed properly. Only then can we use this instance to get a Boot Sector instance.
	/// </summary>
	public class FATBootSector
	{
		/**	Number of sectors in partition  */
		Int64	__NumberOfSectors;
		
		/** Type of FAT partition (or file system) */
		FAT.FATType __FATType;

		/// <summary>
		/// Return a new instance of FAT boot sector.
		/// </summary>
		/// <param name="bootSector"></param>
		/// <returns></returns>
		public static FATBootSector CreateFATBootSector(Segment bootSector)
		{
			// FAT12 is only a starting value; it is used only if DetermineFatType returns true.
			FAT.FATType fatType = FATType.FAT12;
			
			// determine the type of FAT
			if (FATStruc.DetermineFatType(bootSector, ref fatType) == false)
			{
				// isn't FAT.
				return null;
			}

			// Returns null when the sector is not FAT or the type is unknown. The subclass
			// constructors can still throw when their own check fails.
			switch (fatType)
			{
				case FATType.FAT12:
					return new FAT12BootSector(bootSector);
				case FATType.FAT16:
					return new FAT16BootSector(bootSector);
				case FATType.FAT32:
					return new FAT32BootSector(bootSector);
				default:
					return null;
			}
		}

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="fatType"></param>
		public FATBootSector(FAT.FATType fatType)
		{
			__FATType = fatType;
		}

		/// <summary>
		/// FAT type
		/// </summary>
		public FAT.FATType FATType
		{
			get{ return __FATType; }
		}

		/// <summary>
		/// Number of sectors
		/// </summary>
		public Int64 NumberOfSectors
		{
			// Stays 0 until Initialize runs, because only subclass Initialize calls
			// SetGeneralParameters.
			get { return __NumberOfSectors; }
		}

		/// <summary>
		/// Inilialize this instance with values in boot sector
		/// </summary>
		public virtual void Initialize()
		{}

		/// <summary>
		/// Initialize members.
		/// </summary>
		/// <param name="numberOfSectors"></param>
		protected void SetGeneralParameters(long numberOfSectors)
		{
			// The boot sector value is widened to long here.
			__NumberOfSectors = numberOfSectors;
		}
	}
}
