namespace NetFSTools
{
	/// <summary>
	/// One name of a file in a directory.
	/// </summary>
	public interface IFileNameInfo
	{
		object Descriptor { get; }
		object ParentDirectoryDescriptor { get; }
		string FileName { get; }
		bool IsAlias { get; }
		bool IsDirectory { get; }
	}
}
