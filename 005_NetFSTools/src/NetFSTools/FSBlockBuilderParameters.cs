namespace NetFSTools
{
	/// <summary>
	/// What an FSBlockBuilder works on: the partition block to fill, the scan, and a cluster size the user chose
	/// (NetFSConstants.CLUSTER_SIZE_UNKNOWN: let the builder determine it).
	/// </summary>
	public class FSBlockBuilderParameters
	{
		public FileSystemBlock FSBlock;
		public FSScannerContext Context;
		public uint UserManuallySelectedClusterSize = NetFSConstants.CLUSTER_SIZE_UNKNOWN;
	}
}
