namespace NetFSTools
{
	/// <summary>
	/// A run of Length clusters from VCN, mapped to target cluster Tag (SPARSE: a run of zeros).
	/// </summary>
	public struct Extent
	{
		public const ulong SPARSE = 0xFFFFFFFFFFFFFFFEUL;

		public readonly ulong VCN;
		public readonly ulong Tag;
		public readonly ulong Length;

		public Extent(ulong VCN, ulong Tag, ulong Length)
		{
			this.VCN = VCN;
			this.Tag = Tag;
			this.Length = Length;
		}
	}
}
