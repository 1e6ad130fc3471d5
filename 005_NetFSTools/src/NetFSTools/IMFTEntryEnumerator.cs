using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// A source of MFT records.
    /// </summary>
    public interface IMFTEntryEnumerator
    {
        /// <summary>
        /// The order and count of the records are up to the implementation.
        /// </summary>
        IEnumerable<NTFSFileEntry> EnumEntries();
    }
}
