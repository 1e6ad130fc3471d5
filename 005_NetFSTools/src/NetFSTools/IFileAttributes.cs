using System;

namespace NetFSTools
{
	/// <summary>
	/// Times and attributes of a file.
	/// </summary>
	public interface IFileAttributes
	{
		DateTime AccessTime { get; }
		DateTime CreateTime { get; }
		DateTime ModifyTime { get; }
		FileAttributes Attributes { get; }
	}
}
