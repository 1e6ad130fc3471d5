using System;

using Common;

namespace NetFSTools
{
	/// <summary>
	/// Recognizes one kind of on-disk structure in a sector buffer.
	/// </summary>
	[Serializable]
	public abstract class FSStructureValidator
	{
		/// <summary>
		/// The family of structures it recognizes.
		/// </summary>
		public abstract EStructureClass Class { get; }

		/// <summary>
		/// How much of the structure the check looks at; a more complex check wins over a simpler one.
		/// </summary>
		public abstract EStructureComplexity Complexity { get; }

		/// <summary>
		/// Checks the structure at the start of Data; TagValue receives a validator-specific value for the scan.
		/// </summary>
		public abstract EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue);
	}
}
