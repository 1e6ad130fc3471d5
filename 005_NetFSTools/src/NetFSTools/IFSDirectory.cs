using System.Collections.Generic;

namespace NetFSTools
{
	/// <summary>
	/// A directory: a file whose contents are the names of other files.
	/// </summary>
	public interface IFSDirectory : IFSFile
	{
		IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem);
	}
}
