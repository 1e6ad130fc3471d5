using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools.FAT
{
	/// <summary>
	/// The allocation bitmap of a FAT volume, made from the first FAT: bit n (LSB first) is set when data cluster n
	/// (cluster number n + 2) is in use.
	/// </summary>
	public class FATBitmap : IFileSystemBitmap
	{
		private readonly FATFileSystem __FS;
		private readonly ulong __Clusters;

		public FATBitmap(FATFileSystem fs)
		{
			if (fs == null) throw new ArgumentNullException("FATBitmap.fs");
			__FS = fs;
			__Clusters = fs.DataSpaceClusterCount;
		}

		public ulong Size
		{
			// This rounds up to whole bytes. For example, 10 clusters need 2 bytes.
			get { return (__Clusters + 7) / 8; }
		}

		public void ReadData(ulong StartPos, uint Size, Segment Destination)
		{
			if (Destination == null) throw new ArgumentNullException("Destination");
			// The byte range must lie within the bitmap and fit in Destination.
			if (StartPos + Size > this.Size || Size > Destination.Size)
				throw new SpaceException("Bitmap range [" + StartPos + "; " + Size + "] is outside the bitmap of " + this.Size + " bytes");

			FATSystemData data = __FS.SystemData;
			uint bytesPerSector = data.BytesPerSector;
			Segment fatSector = new Segment(2 * bytesPerSector); // a FAT12 entry may end in the next sector
			// MaxValue matches no sector, so the first entry always triggers a read.
			ulong loadedSector = ulong.MaxValue;

			Destination.FillZero(0, Size);
			// Bits past the last cluster stay zero, including the unused tail of the final byte.
			for (ulong bit = StartPos * 8; bit < (StartPos + Size) * 8 && bit < __Clusters; bit++)
			{
				// The +2 skips the two reserved FAT entries. For example, FAT12 bit 3 is cluster
				// 5, whose entry starts at byte 5*12/8 = 7.
				ulong entryOffset = (bit + 2) * data.FATEntrySize / 8;
				ulong sector = entryOffset / bytesPerSector;
				if (sector != loadedSector)
				{
					// The FAT starts right after the reserved sectors, and the space is addressed
					// in sectors.
					__FS.Space.ReadClusters(data.ReservedSectorsCount + sector, 2, fatSector);
					loadedSector = sector;
				}
				int inSector = (int)(entryOffset % bytesPerSector);
				// The top 4 bits of a FAT32 entry are not part of the cluster value.
				uint entry = data.FATEntrySize == 32
					? (uint)Marshal.ReadInt32(fatSector.Data, inSector) & 0x0FFFFFFF
					: (ushort)Marshal.ReadInt16(fatSector.Data, inSector);
				if (data.FATEntrySize == 12)
					entry = (bit % 2 == 0) ? entry & 0xFFF : entry >> 4; // odd clusters take the high 12 bits
				if (entry != 0)
				{
					int index = (int)(bit / 8 - StartPos);
					Marshal.WriteByte(Destination.Data, index, (byte)(Marshal.ReadByte(Destination.Data, index) | (1 << (int)(bit % 8))));
				}
			}
		}
	}
}
