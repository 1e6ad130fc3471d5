/*
 * Describes a file system opened on a space of sectors. It locates the file system's clusters in
 * Space, gives access to its root directory, and maps opaque descriptors to files and directories.
 */
using System.Collections.Generic;
using System.Text;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// A file system opened on a space of sectors.
	/// </summary>
	public interface IFileSystem
	{
		/// <summary>
		/// This is the sector of Space where cluster 0 starts. ExtFile combines it with
		/// SectorsPerCluster to turn cluster numbers into sector numbers.
		/// </summary>
		ulong FirstClusterSector { get; }
		IFSDirectory RootDirectory { get; }
		/// <summary>
		/// May be null; ExtFileSystem returns null here.
		/// </summary>
		IFSDirectory SystemDirectory { get; }
		IClusterSpace Space { get; }
		string FSTypeName { get; }
		string FSVersion { get; }
		bool IsFSCaseSensitive { get; }
		IFileSystemBitmap Bitmap { get; }
		ulong SectorsPerCluster { get; }
		Encoding Encoding { get; set; }
		bool Cached { get; set; }

		bool IsDirectory(object Descriptor);
		IFSFile FileForDescriptor(object Descriptor);
		IFSDirectory DirectoryForDescriptor(object Descriptor);
		IFSFile FSObjectForDescriptor(object Descriptor);
		IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory Directory);
		bool IsRootDirDescriptor(object Descriptor);
	}
}
