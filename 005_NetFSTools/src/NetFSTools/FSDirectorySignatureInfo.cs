using System;

namespace NetFSTools
{
    /// <summary>
    /// A sector found by a directory validator, with the validator's tag for it.
    /// </summary>
    [Serializable]
    public struct FSDirectorySignatureInfo
    {
        public uint Sector;
        /// <summary>
        /// For FAT directories this carries the validator's temporary validation value.
        /// </summary>
        public uint Tag;
    }
}
