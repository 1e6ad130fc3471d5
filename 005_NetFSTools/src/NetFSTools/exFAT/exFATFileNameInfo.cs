/*
 * Parses one exFAT directory entry set: the file entry gives attributes and timestamps, the stream
 * extension gives size, first cluster and the no-FAT-chain flag, and the name entries give the
 * name. The constructor validates and decodes everything once, and the properties then read the
 * stored structures. GetClusterChain turns the first cluster into data-space clusters, either by
 * walking the allocation table or as one contiguous extent.
 */
namespace NetFSTools.exFAT
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;
	using Common;

	/// <summary>
	/// A file entry set: the file entry (0x85: attributes, times), the stream extension (0xC0: NoFatChain flag,
	/// first cluster, data length) and the file name entries (0xC1: 15 UTF-16 characters each).
	/// </summary>
	public class exFATFileNameInfo : IFileNameInfo, IFileAttributes
	{
		private const int RECORD_SIZE = 32;
		private const int NAME_CHARS_PER_RECORD = 15;

		private readonly byte[] __EntrySet;
		private readonly exFATFileEntry __FileEntry;
		private readonly exFATFileInfo __StreamEntry;
		private readonly string __FileName;

		public exFATFileNameInfo(Segment entrySet)
		{
			if (entrySet == null)
				throw new ArgumentNullException("entrySet");
			// Needs at least the file, stream and one name record, 32 bytes each, with the file
			// entry type in the first byte.
			if (entrySet.Size < 3 * RECORD_SIZE || Marshal.ReadByte(entrySet.Data) != exFATConstants.ENTRY_FILE)
				throw new ArgumentException("Not a file entry set");

			__EntrySet = Helper.CopyBytesFromSegment(entrySet);
			__FileEntry = (exFATFileEntry)Marshal.PtrToStructure(entrySet.Data, typeof(exFATFileEntry));
			__StreamEntry = (exFATFileInfo)Marshal.PtrToStructure(IntPtr.Add(entrySet.Data, RECORD_SIZE), typeof(exFATFileInfo));
			if (__StreamEntry.type != exFATConstants.ENTRY_FILE_INFO)
				throw new ArgumentException("The file entry is not followed by a stream extension");

			var name = new StringBuilder();
			// Reads name records from the third record on, stopping at the end of the set, at the
			// first record of another type, or once nameLength characters are gathered.
			for (int offset = 2 * RECORD_SIZE; offset + RECORD_SIZE <= __EntrySet.Length && name.Length < __StreamEntry.nameLength; offset += RECORD_SIZE)
			{
				if (__EntrySet[offset] != exFATConstants.ENTRY_FILE_NAME)
					break;
				// Each name record holds 15 UTF-16 characters after its 2-byte header.
				name.Append(Encoding.Unicode.GetString(__EntrySet, offset + 2, 2 * NAME_CHARS_PER_RECORD));
			}
			// The last record may hold more characters than the name needs, so the name is cut to
			// nameLength: a 20-character name reads 30 characters from two records and keeps 20.
			__FileName = name.ToString(0, Math.Min(name.Length, __StreamEntry.nameLength));
		}

		/// <summary>
		/// A copy of the entry set.
		/// </summary>
		public object Descriptor
		{
			get { return __EntrySet.Clone(); }
		}

		public object ParentDirectoryDescriptor
		{
			get { throw new NotSupportedException(); }
		}

		public string FileName
		{
			get { return __FileName; }
		}

		public bool IsAlias
		{
			get { return false; }
		}

		public bool IsDirectory
		{
			get { return (__FileEntry.attributes & exFATConstants.ATTRIB_DIR) != 0; }
		}

		public ulong FileSize
		{
			get { return __StreamEntry.size; }
		}

		public uint FirstCluster
		{
			get { return __StreamEntry.startCluster; }
		}

		/// <summary>
		/// The clusters are contiguous and not described by the FAT.
		/// </summary>
		public bool NoFatChain
		{
			get { return (__StreamEntry.flags & exFATConstants.FLAG_FAT_CHAIN_INVALID) != 0; }
		}

		public DateTime CreateTime
		{
			get { return ToDateTime(__FileEntry.createDate, __FileEntry.createTime, __FileEntry.createTimeCentiseconds); }
		}

		public DateTime ModifyTime
		{
			get { return ToDateTime(__FileEntry.modifyDate, __FileEntry.modifyTime, __FileEntry.modifyTimeCentiseconds); }
		}

		public DateTime AccessTime
		{
			get { return ToDateTime(__FileEntry.accessDate, __FileEntry.accessTime, 0); }
		}

		public FileAttributes Attributes
		{
			get
			{
				FileAttributes result = 0;
				if ((__FileEntry.attributes & exFATConstants.ATTRIB_RO) != 0) result |= FileAttributes.ReadOnly;
				if ((__FileEntry.attributes & exFATConstants.ATTRIB_HIDDEN) != 0) result |= FileAttributes.Hidden;
				if ((__FileEntry.attributes & exFATConstants.ATTRIB_SYSTEM) != 0) result |= FileAttributes.System;
				if ((__FileEntry.attributes & exFATConstants.ATTRIB_ARCH) != 0) result |= FileAttributes.Archive;
				return result;
			}
		}

		/// <summary>
		/// The file's clusters as data-space clusters by position in the file.
		/// </summary>
		public ExtentList GetClusterChain(exFATAllocationTable fat, IClusterSpace dataSpace, FSFileAbortHelper abortHelper)
		{
			// No valid first cluster or an empty file yields an empty chain.
			if (FirstCluster < 2 || FileSize == 0)
				return new ExtentList();
			if (!NoFatChain)
				return fat.GetChainForCluster(FirstCluster, abortHelper);

			ExtentList result = new ExtentList();
			// Contiguous files take ceil(FileSize / ClusterSize) clusters: 10,000 bytes with
			// 4096-byte clusters gives 3, starting at data cluster FirstCluster - 2.
			result.AddMapping(0, FirstCluster - 2UL, (FileSize + dataSpace.ClusterSize - 1) / dataSpace.ClusterSize);
			return result;
		}

		public IClusterSpace GetUsedSpace(exFATAllocationTable fat, IClusterSpace dataSpace)
		{
			return new MappedClusterSpace(dataSpace, GetClusterChain(fat, dataSpace, FSFileAbortHelper.Infinite));
		}

		/// <summary>
		/// exFAT timestamp: date = year-1980 (7 bits), month (4), day (5); time = hour (5), minute (6), seconds/2 (5);
		/// plus 10 ms units.
		/// </summary>
		private static DateTime ToDateTime(ushort date, ushort time, byte tenMilliseconds)
		{
			int day = date & 0x1F, month = (date >> 5) & 0x0F;
			// Day or month zero, or a month past 12, gives the default DateTime instead of an
			// exception.
			if (day == 0 || month == 0 || month > 12)
				return new DateTime();
			try
			{
				// Example: time 27151 gives hour 27151 >> 11 = 13, minute 16 and second 15 * 2 =
				// 30, and a tenMilliseconds value of 150 adds 1.5 s. Impossible values, such as
				// day 31 in a 30-day month, fall to the catch.
				return new DateTime(1980 + (date >> 9), month, day, time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2)
					.AddMilliseconds(tenMilliseconds * 10);
			}
			catch (ArgumentOutOfRangeException)
			{
				return new DateTime();
			}
		}
	}
}
