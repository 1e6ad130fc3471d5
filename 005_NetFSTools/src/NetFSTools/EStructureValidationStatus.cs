/*
 * Lists the results of a structure check, from no match to a full match.
 */
namespace NetFSTools
{
	public enum EStructureValidationStatus
	{
		Invalid,
		LooksLike,
		Valid
	}
}
