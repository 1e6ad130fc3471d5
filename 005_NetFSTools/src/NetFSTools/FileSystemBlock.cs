using System;
using System.Collections.Generic;
using System.IO;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// One recoverable partition: its spaces (whole disk and partition in sectors, partition in file system clusters)
	/// and the tree of directories and files rebuilt from what the scan found. Items whose place is unknown go to
	/// LostDirectory.
	/// </summary>
	public class FileSystemBlock
	{
		private const ulong ROOT_TAG = 5;
		private const string LOST_DIRECTORY_NAME = "LostFiles";

		private readonly PartitionInfo __PartitionInfo;
		private readonly IClusterSpace __DiskSpace;
		private readonly IClusterSpace __PartitionSpace;
		private readonly FSProvider __Provider;
		private readonly FSDirectoryItem __RootDirectory = new FSDirectoryItem();
		private readonly FSDirectoryItem __LostDirectory = new FSDirectoryItem();
		private readonly Dictionary<ulong, FSDirectoryItem> __DirectoriesByTag = new Dictionary<ulong, FSDirectoryItem>();
		private IClusterSpace __ClusterSpace;

		public FileSystemBlock(PartitionInfo PartitionInfo, IClusterSpace DiskSpace, FSProvider Provider)
		{
			if (DiskSpace == null) throw new ArgumentNullException("DiskSpace");
			__PartitionInfo = PartitionInfo;
			__DiskSpace = DiskSpace;
			__PartitionSpace = new BoundedClusterSpace(DiskSpace, PartitionInfo.StartingSector, PartitionInfo.SectorCount);
			__Provider = Provider;

			__RootDirectory.Name = "";
			__RootDirectory.FSDependedTag = ROOT_TAG;
			__RootDirectory.FSDependedParentTag = ROOT_TAG;
			__DirectoriesByTag[ROOT_TAG] = __RootDirectory;
			__LostDirectory.Name = LOST_DIRECTORY_NAME;
			__RootDirectory.Items.Add(__LostDirectory);
			__LostDirectory.Parent = __RootDirectory;
		}

		public PartitionInfo PartitionInfo
		{
			get { return __PartitionInfo; }
		}

		public IClusterSpace DiskSpace
		{
			get { return __DiskSpace; }
		}

		public IClusterSpace PartitionSpace
		{
			get { return __PartitionSpace; }
		}

		/// <summary>
		/// The partition in clusters of the file system (after InitClusterSpace).
		/// </summary>
		public IClusterSpace ClusterSpace
		{
			get { return __ClusterSpace; }
		}

		public FSProvider Provider
		{
			get { return __Provider; }
		}

		public FSDirectoryItem RootDirectory
		{
			get { return __RootDirectory; }
		}

		public FSDirectoryItem LostDirectory
		{
			get { return __LostDirectory; }
		}

		public void InitClusterSpace(uint ClusterSize)
		{
			if (ClusterSize == 0 || ClusterSize % __DiskSpace.ClusterSize != 0)
				throw new ArgumentException("Cluster size " + ClusterSize + " is not a multiple of the sector size");
			__ClusterSpace = new ClusterMultiplier(__PartitionSpace, ClusterSize / __DiskSpace.ClusterSize);
		}

		/// <summary>
		/// Places the item in the directory (moving it out of the one it was in).
		/// </summary>
		public void AddItem(FSItem Item, FSDirectoryItem Parent)
		{
			if (Item == null) throw new ArgumentNullException("Item");
			if (Parent == null) throw new ArgumentNullException("Parent");
			if (Item.Parent != null)
				Item.Parent.Items.Remove(Item);
			Parent.Items.Add(Item);
			Item.Parent = Parent;
			if (Item is FSDirectoryItem && Item.FSDependedTag is ulong)
				__DirectoriesByTag[(ulong)Item.FSDependedTag & NetFSConstants.NTFS_MFT_REF_MASK] = (FSDirectoryItem)Item;
		}

		/// <summary>
		/// The directory in the tree whose tag equals Tag (sequence numbers aside), or null.
		/// </summary>
		public FSDirectoryItem DirectoryItemByFSDependedTag(object Tag)
		{
			FSDirectoryItem result;
			if (Tag is ulong && __DirectoriesByTag.TryGetValue((ulong)Tag & NetFSConstants.NTFS_MFT_REF_MASK, out result))
				return result;
			return null;
		}

		public IEnumerable<FSFileItem> EnumFileItems()
		{
			var pending = new Stack<FSDirectoryItem>();
			pending.Push(__RootDirectory);
			while (pending.Count > 0)
				foreach (FSItem item in pending.Pop().Items)
				{
					if (item is FSFileItem)
						yield return (FSFileItem)item;
					else if (item is FSDirectoryItem)
						pending.Push((FSDirectoryItem)item);
				}
		}

		/// <summary>
		/// The item's path from the root ("/dir/name"), its stream name after StreamDelimiter.
		/// </summary>
		public string NodePath(FSItem Item, char StreamDelimiter)
		{
			var parts = new List<string>();
			string name = Item.Name ?? "";
			FSFileItem file = Item as FSFileItem;
			if (file != null && file.StreamName != "")
				name = name.Substring(0, name.Length - file.StreamName.Length - 1) + StreamDelimiter + file.StreamName;
			parts.Add(name);
			for (FSDirectoryItem d = Item.Parent; d != null && d != __RootDirectory; d = d.Parent)
				parts.Add(d.Name);
			parts.Reverse();
			return Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar.ToString(), parts);
		}
	}
}
