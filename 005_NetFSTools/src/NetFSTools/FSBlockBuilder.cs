using System;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// A job that rebuilds the file tree of a partition from a scan; started with FSBlockBuilderParameters.
	/// </summary>
	public abstract class FSBlockBuilder : ReportableThreadJob
	{
		public FSBlockBuilder(uint TotalActions, int ReportingInterval)
			: base(TotalActions, ReportingInterval)
		{ }

		public void Start(FSBlockBuilderParameters Params)
		{
			if (Params == null || Params.FSBlock == null || Params.Context == null)
				throw new ArgumentException("The builder needs a file system block and a scan context");
			base.Start(Params);
		}

		protected abstract void _BuilderThreadProc(FSBlockBuilderParameters Params);

		protected override void JobProc(object Context)
		{
			_BuilderThreadProc((FSBlockBuilderParameters)Context);
		}
	}
}
