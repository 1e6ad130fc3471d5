using System;
using System.Collections.Generic;

namespace NetFSTools
{
	/// <summary>
	/// Mapping of virtual clusters (VCN) to target clusters, kept sorted by VCN.
	/// </summary>
	public class ExtentList
	{
		private readonly List<Extent> __Extents = new List<Extent>();

		public ExtentList()
		{ }

		/// <summary>
		/// Maps Length clusters from VCN to LCN (LCN = Extent.SPARSE for a run of zeros).
		/// A run that continues the previous one on both sides is merged into it.
		/// </summary>
		public void AddMapping(ulong VCN, ulong LCN, ulong Length)
		{
			if (Length == 0)
				return;

			int index = __Extents.Count;
			while (index > 0 && __Extents[index - 1].VCN > VCN)
				index--;

			if (index > 0)
			{
				Extent previous = __Extents[index - 1];
				if (previous.VCN + previous.Length > VCN)
					throw new ArgumentException("Extent at VCN " + VCN + " overlaps the extent at VCN " + previous.VCN);
				bool bothSparse = previous.Tag == Extent.SPARSE && LCN == Extent.SPARSE;
				if (previous.VCN + previous.Length == VCN && (bothSparse || (previous.Tag != Extent.SPARSE && previous.Tag + previous.Length == LCN))
					&& (index == __Extents.Count || __Extents[index].VCN >= VCN + Length))
				{
					__Extents[index - 1] = new Extent(previous.VCN, previous.Tag, previous.Length + Length);
					return;
				}
			}
			if (index < __Extents.Count && __Extents[index].VCN < VCN + Length)
				throw new ArgumentException("Extent at VCN " + VCN + " overlaps the extent at VCN " + __Extents[index].VCN);

			__Extents.Insert(index, new Extent(VCN, LCN, Length));
		}

		/// <summary>
		/// Adds every extent of the other list.
		/// </summary>
		public void Extend(ExtentList Other)
		{
			if (Other == null)
				throw new ArgumentNullException("Other");
			foreach (Extent e in Other.__Extents)
				AddMapping(e.VCN, e.Tag, e.Length);
		}

		public int Count
		{
			get { return __Extents.Count; }
		}

		public Extent this[int Index]
		{
			get { return __Extents[Index]; }
		}

		public ulong LowestVCN
		{
			get { return __Extents.Count == 0 ? 0 : __Extents[0].VCN; }
		}

		/// <summary>
		/// The last mapped VCN; ulong.MaxValue for an empty list (so that HighestVCN + 1 is 0 clusters).
		/// </summary>
		public ulong HighestVCN
		{
			get
			{
				if (__Extents.Count == 0)
					return ulong.MaxValue;
				Extent last = __Extents[__Extents.Count - 1];
				return last.VCN + last.Length - 1;
			}
		}

		/// <summary>
		/// Number of runs of contiguous target clusters.
		/// </summary>
		public int FragmentCount
		{
			get { return __Extents.Count; }
		}

		/// <summary>
		/// Total number of mapped clusters.
		/// </summary>
		public ulong MappingLength
		{
			get
			{
				ulong result = 0;
				foreach (Extent e in __Extents)
					result += e.Length;
				return result;
			}
		}

		/// <summary>
		/// Index of the extent that maps VCN, or -1.
		/// </summary>
		public int MappingIndexFor(ulong VCN)
		{
			int low = 0, high = __Extents.Count - 1;
			while (low <= high)
			{
				int middle = (low + high) / 2;
				Extent e = __Extents[middle];
				if (VCN < e.VCN)
					high = middle - 1;
				else if (VCN >= e.VCN + e.Length)
					low = middle + 1;
				else
					return middle;
			}
			return -1;
		}
	}
}
