using System.Collections.Generic;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// A file: its names, data streams and the sectors it uses.
	/// </summary>
	public interface IFSFile
	{
		object Descriptor { get; }
		IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space);
		IEnumerable<IFileNameInfo> EnumFileNames();
		ExtentList GetUsedSectors(FSFileAbortHelper AbortHelper);
	}
}
