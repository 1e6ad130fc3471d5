/*
 * Another SegmentWriterException subtype, so this case can be caught on its own.
 */
using System;

namespace NetFSTools
{
	public class SegmentWriterTerminatedException : SegmentWriterException
	{
		public SegmentWriterTerminatedException(string message)
			: base(message)
		{ }
	}
}
