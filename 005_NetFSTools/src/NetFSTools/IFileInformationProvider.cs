using Common;

namespace NetFSTools
{
	/// <summary>
	/// A validator that can tell, from the structure it recognized, where a file's or directory's data starts
	/// (and which validator recognizes that data).
	/// </summary>
	public interface IFileInformationProvider
	{
		/// <summary>
		/// Returns whether the structure was read; ref outputs an implementation does not set keep
		/// the caller's values.
		/// </summary>
		bool GetFileBaseInformation(Segment StructureContainingBuffer, uint StructureOffset, FSScannerContext Context,
			ref bool IsDirectory, ref bool IsDeleted, ref string FileName, ref ulong FileStartAbsoluteAddress,
			ref uint ClusterSize, ref uint SkipBytes, ref int PreferredValidatorIndex);
	}
}
