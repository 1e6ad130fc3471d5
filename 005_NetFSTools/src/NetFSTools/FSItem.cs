using System;

namespace NetFSTools
{
	/// <summary>
	/// A file or directory found while rebuilding a damaged file system. The tags are what the file system names
	/// it and its parent by (NTFS: MFT references).
	/// </summary>
	public abstract class FSItem
	{
		public string Name { get; set; }
		public DateTime CreateDate { get; set; }
		public DateTime ModifyDate { get; set; }
		public FileAttributes Attributes { get; set; }
		public object FSDependedTag { get; set; }
		public object FSDependedParentTag { get; set; }
		public FSDirectoryItem Parent { get; set; }
		public bool IsDeleted { get; set; }
	}
}
