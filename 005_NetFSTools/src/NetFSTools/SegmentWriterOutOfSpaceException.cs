/*
 * A SegmentWriterException subtype that handlers can catch apart from the other writer failures.
 */
using System;

namespace NetFSTools
{
	public class SegmentWriterOutOfSpaceException : SegmentWriterException
	{
		public SegmentWriterOutOfSpaceException(string message)
			: base(message)
		{ }
	}
}
