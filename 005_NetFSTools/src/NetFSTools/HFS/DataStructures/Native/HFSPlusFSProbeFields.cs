namespace NetFSTools.HFS.DataStructures.Native
{
    /// <summary>
    /// Volume signatures ('BD', 'H+', 'HX') and HFS+/HFSX versions.
    /// </summary>
    public enum HFSPlusFSProbeFields : short
    {
        /// <summary>
        /// The underlying type is short, while the header's signature field is ushort, so
        /// comparisons need a cast.
        /// </summary>
        hfsSignature = 0x4244,
        hfsPlusSignature = 0x482B,
        hfsXSignature = 0x4858,
        hfsPlusVersion = 4,
        hfsXVersion = 5
    }
}
