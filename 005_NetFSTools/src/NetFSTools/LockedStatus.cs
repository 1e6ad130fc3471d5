namespace NetFSTools
{
	/// <summary>
	/// The ATA security state of a drive (IDENTIFY word 128).
	/// </summary>
	public enum LockedStatus
	{
		/// <summary>
		/// Listed first, so this is the enum's default value.
		/// </summary>
		NotSupported,
		Disabled,
		Unlocked,
		Locked,
		Frozen
	}
}
