/*
 * Flags that can be combined with a bitwise OR.
 */
using System;

namespace NetFSTools
{
	[Flags]
	public enum FileAttributes
	{
		ReadOnly = 0x01,
		Hidden = 0x02,
		System = 0x04,
		Archive = 0x20,
		Temporary = 0x100,
		SymbolicLink = 0x400,
		Deleted = 0x10000
	}
}
