/*
 * Decodes an IDENTIFY DEVICE sector into the drive's strings, LBA modes, security state, logical
 * sector size and capacity. The parameterless constructor gives empty strings and 512-byte
 * sectors. The other constructor reads every value once, and the private setters keep the values
 * fixed afterwards.
 */
using System;
using System.Text;

namespace NetFSTools
{
	/// <summary>
	/// What an IDENTIFY DEVICE sector tells about a drive.
	/// </summary>
	public class ATADeviceInfo
	{
		private const uint DEFAULT_SECTOR_SIZE = 512;

		public ATADeviceInfo()
		{
			Model = Serial = Firmware = "";
			SectorSize = DEFAULT_SECTOR_SIZE;
		}

		public ATADeviceInfo(IdSector Sector)
		{
			IdSector = Sector;
			Model = AtaString(Sector.ModelNumber);
			Serial = AtaString(Sector.SerialNumber);
			Firmware = AtaString(Sector.FirmwareRevision);
			// Capabilities bit 9 marks LBA support.
			LBA28Supported = (Sector.Capabilities & (1 << 9)) != 0;
			// Word 83 counts only when bits 15-14 read 01, so a word of all ones or all zeros is
			// ignored. Bit 10 then marks the 48-bit address feature set.
			LBA48Supported = (Sector.CommandSetSupported83 & 0xC000) == 0x4000 && (Sector.CommandSetSupported83 & (1 << 10)) != 0;
			// SCT transport is reported only when both of its low bits are set.
			SCT_LongSectorSupported = (Sector.SCTCommandTransport & 0x0003) == 0x0003;

			ushort security = Sector.SecurityStatus;
			// The checks run in this order, so a drive that is both frozen and locked reports
			// Frozen. Enabled but not locked gives Unlocked, and supported but not enabled gives
			// Disabled.
			if ((security & 0x0001) == 0)
				LockedStatus = LockedStatus.NotSupported;
			else if ((security & 0x0008) != 0)
				LockedStatus = LockedStatus.Frozen;
			else if ((security & 0x0004) != 0)
				LockedStatus = LockedStatus.Locked;
			else if ((security & 0x0002) != 0)
				LockedStatus = LockedStatus.Unlocked;
			else
				LockedStatus = LockedStatus.Disabled;

			// Word 106: valid (bit 14 set, bit 15 clear) and bit 12 set: the logical sector is words 117-118 words long.
			ushort geometry = Sector.PhysicalLogicalSectorSize;
			// For example, high 0 and low 2048 give 2048 words, so SectorSize is 4096.
			uint words = (uint)Sector.LogicalSectorWordsHigh << 16 | Sector.LogicalSectorWordsLow;
			SectorSize = (geometry & 0xC000) == 0x4000 && (geometry & 0x1000) != 0 && words != 0 ? 2 * words : DEFAULT_SECTOR_SIZE;

			ulong lba48 = 0;
			// MaxUserLBA48[0] is the least significant word, so the loop runs from 3 down and
			// shifts each earlier word up.
			for (int i = 3; i >= 0; i--)
				lba48 = lba48 << 16 | Sector.MaxUserLBA48[i];
			// Uses the 28-bit count when LBA48 is absent or its maximum reads zero.
			SectorCount = LBA48Supported && lba48 != 0 ? lba48 : (ulong)Sector.UserAddressableSectorsHigh << 16 | Sector.UserAddressableSectorsLow;
		}

		public IdSector IdSector { get; private set; }
		public string Model { get; private set; }
		public string Serial { get; private set; }
		public string Firmware { get; private set; }
		public bool LBA28Supported { get; private set; }
		public bool LBA48Supported { get; private set; }
		public bool SCT_LongSectorSupported { get; private set; }
		public LockedStatus LockedStatus { get; private set; }
		public uint SectorSize { get; private set; }
		public ulong SectorCount { get; private set; }

		/// <summary>
		/// ATA strings hold two characters a word, the first in the high byte; trailing spaces pad them.
		/// </summary>
		private static string AtaString(ushort[] Words)
		{
			var text = new StringBuilder(Words.Length * 2);
			foreach (ushort w in Words)
			{
				// For example, word 0x4142 appends "AB".
				text.Append((char)(w >> 8));
				text.Append((char)(w & 0xFF));
			}
			// Trims spaces and NULs from both ends.
			return text.ToString().Trim(' ', '\0');
		}
	}
}
