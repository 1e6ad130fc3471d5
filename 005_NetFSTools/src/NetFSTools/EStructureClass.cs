/*
 * Lists the families of structure a validator can recognize.
 */
namespace NetFSTools
{
	public enum EStructureClass
	{
		PartitionFS,
		NTFS,
		HFS,
		Ext,
		FileSignature
	}
}
