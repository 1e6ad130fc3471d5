/*
 * Base exception for segment writer failures; it carries only a message.
 */
using System;

namespace NetFSTools
{
	public class SegmentWriterException : Exception
	{
		public SegmentWriterException(string message)
			: base(message)
		{ }
	}
}
