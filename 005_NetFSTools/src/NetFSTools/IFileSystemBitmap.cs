using Common;

namespace NetFSTools
{
	/// <summary>
	/// The allocation bitmap of a file system: one bit per cluster, set when the cluster is in use.
	/// Size is in bytes; ReadData reads bytes of the bitmap.
	/// </summary>
	public interface IFileSystemBitmap
	{
		ulong Size { get; }
		void ReadData(ulong StartPos, uint Size, Segment Destination);
	}
}
