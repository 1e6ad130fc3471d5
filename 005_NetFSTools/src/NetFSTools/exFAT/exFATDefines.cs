namespace NetFSTools.exFAT
{
	/// <summary>
	/// Directory entry types, under the names the root directory walk uses (the values stand in exFATConstants).
	/// </summary>
	public static class exFATDefines
	{
		/// <summary>
		/// These are aliases, so both names always hold the same value.
		/// </summary>
		public const byte EXFAT_ENTRY_FILE = exFATConstants.ENTRY_FILE;
		public const byte EXFAT_ENTRY_EOD = exFATConstants.ENTRY_EOD;
	}
}
