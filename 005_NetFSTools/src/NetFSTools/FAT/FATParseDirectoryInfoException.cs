/*
 * Exception raised with a message when FAT directory information cannot be parsed.
 */
namespace NetFSTools.FAT
{
	using System;

	public class FATParseDirectoryInfoException : Exception
	{
		public FATParseDirectoryInfoException(String message) : base(message)
		{
		}
	}
}
