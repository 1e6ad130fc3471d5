namespace NetFSTools
{
	/// <summary>
	/// From the simplest check to the most thorough.
	/// </summary>
	public enum EStructureComplexity
	{
		/// <summary>
		/// Simple is 0 and Hard 2, in the order of the summary.
		/// </summary>
		Simple,
		Medium,
		Hard
	}
}
