namespace NetFSTools
{
	/// <summary>
	/// A file (one data stream of it) found while rebuilding a file system.
	/// </summary>
	public class FSFileItem : FSItem
	{
		private const char STREAM_DELIMITER = ':';

		public FSFileItem()
		{
			SizeValue = NetFSConstants.UNKNOWN_SIZE;
		}

		/// <summary>
		/// The data size; NetFSConstants.UNKNOWN_SIZE while it is not known.
		/// </summary>
		public ulong SizeValue { get; set; }

		/// <summary>
		/// What the file system's provider needs to recover the data.
		/// </summary>
		public object RecoverInformation { get; set; }

		public bool IsUserSelected { get; set; }

		/// <summary>
		/// The named data stream ("name:stream"), or "" for the file's unnamed data.
		/// </summary>
		public string StreamName
		{
			get
			{
				int at = Name == null ? -1 : Name.IndexOf(STREAM_DELIMITER);
				return at < 0 ? "" : Name.Substring(at + 1);
			}
		}
	}
}
