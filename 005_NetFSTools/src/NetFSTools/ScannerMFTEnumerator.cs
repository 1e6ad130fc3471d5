/*
 * Yields NTFS file entries found by a scan rather than by walking the MFT. For each scanned NTFS
 * structure whose validator is an MFTRecordValidator, it reads one default-size MFT record at that
 * sector. It parses the record and tags it with the sector number. Records that fail to parse are
 * silently skipped.
 */
using System.Collections.Generic;
using OSServices;

namespace NetFSTools
{
    public class ScannerMFTEnumerator : IMFTEntryEnumerator
    {
        private FSScannerContext __Context;
        private uint __SectorSize;

        public ScannerMFTEnumerator(FSScannerContext Context, uint SectorSize)
        {
            __SectorSize = SectorSize;
            __Context = Context;
        }

        #region IMFTEntryEnumerator Members

        public IEnumerable<NTFSFileEntry> EnumEntries()
        {
            Common.Segment Data = new Common.Segment(NetFSConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

            foreach (FSStructure struc in __Context.EnumStructures(EStructureClass.NTFS))
            {
                if (struc.GetValidator(__Context) is MFTRecordValidator)
                {
                    ulong addr = struc.Sector;
                    // The multiply happens in 64 bits; sector 10,000,000 × 512 gives
                    // 5,120,000,000, beyond the 32-bit range.
                    addr *= __SectorSize;
                    __Context.Space.ReadData(addr, Data.Size, Data);

                    NTFSFileEntry FE = null;
                    try
                    {
                        FE = new NTFSFileEntry(Data, __SectorSize, true, NetFSConstants.NTFS_MFT_REF_UNKNOWN);
                        FE.Tag = struc.Sector;
                    }
                    catch
                    {
                    }
                    
                    if (FE != null)
                    {
                        yield return FE;
                    }
                }
            }
        }

        #endregion
    }

}
