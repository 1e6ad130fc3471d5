using System.Collections.Generic;

namespace NetFSTools
{
	/// <summary>
	/// A directory found while rebuilding a file system, with the items placed in it.
	/// </summary>
	public class FSDirectoryItem : FSItem
	{
		private readonly List<FSItem> __Items = new List<FSItem>();

		public IList<FSItem> Items
		{
			get { return __Items; }
		}
	}
}
