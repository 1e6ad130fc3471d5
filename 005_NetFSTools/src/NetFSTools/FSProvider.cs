using System.Collections.Generic;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// What a file system type contributes to recovering files from a rebuilt FileSystemBlock.
	/// </summary>
	public interface FSProvider
	{
		ExtentList GetFileMapping(FSFileItem Item, FileSystemBlock FSBlock);
		ILinearSpace GetFileSpace(FSFileItem Item, FileSystemBlock FSBlock, object RecoverContext);
		bool HasFileMapping(FSFileItem Item, FileSystemBlock FSBlock);
		object PrepareRecoverContext(FileSystemBlock FSBlk, IEnumerable<FSFileItem> FilesToRecover);
	}
}
