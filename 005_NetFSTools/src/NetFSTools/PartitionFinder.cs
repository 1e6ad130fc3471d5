using Common;

namespace NetFSTools
{
	/// <summary>
	/// A job that finds partitions in a scan; each one is added to the scan context and announced.
	/// </summary>
	public abstract class PartitionFinder : ReportableThreadJob
	{
		public delegate void PartitionFoundProc(PartitionFinder Finder, PartitionInfo Partition);

		public event PartitionFoundProc OnPartitionFound;

		private readonly FSScannerContext __Context;

		public PartitionFinder(FSScannerContext Context, uint TotalActions, int ReportingPeriod)
			: base(TotalActions, ReportingPeriod)
		{
			__Context = Context;
		}

		public FSScannerContext Context
		{
			get { return __Context; }
		}

		public abstract string AlgorithmName { get; }

		protected void NotifyFoundPartition(PartitionInfo Partition)
		{
			__Context.AddPartitionInfo(Partition);
			SyncronizedCall(OnPartitionFound, this, Partition);
		}
	}
}
