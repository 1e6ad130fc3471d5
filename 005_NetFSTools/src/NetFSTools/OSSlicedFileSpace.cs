/*
 * Reads one image stored as a chain of slice files: the base name holds slice 0 and slice n lives
 * in the name plus ".part" and a three-digit number. Cluster requests are turned into byte
 * positions, split at slice boundaries and served by per-slice OSFileSpace readers opened
 * read-only with a unit of 1 byte. Slice readers are created on first use and cached in an array
 * until Dispose closes them. Writing is not supported, and linear reads go through a
 * ClusterLinearizer over this space.
 */
using System;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// One opened slice file with the first and last positions it covers in the whole image.
    /// </summary>
    internal class SliceSpace : IDisposable
    {
        private OSFileSpace __Space;
        private long __SliceFirstSector;
        private long __SliceLastSector;

        public SliceSpace(string fileName, uint clusterSize, long firstLBA, long lastLBA)
        {
            __Space = new OSFileSpace(fileName, OSFileOpenMode.ReadOnly, clusterSize);
            __SliceFirstSector = firstLBA;
            __SliceLastSector = lastLBA;
        }

        ~SliceSpace()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (__Space != null)
            {
                __Space.Dispose();
                __Space = null;
                GC.SuppressFinalize(this);
            }
        }

        public long FirstLBA
        {
            get
            {
                return __SliceFirstSector;
            }
        }

        public long LastLBA
        {
            get
            {
                return __SliceLastSector;
            }
        }

        public OSFileSpace Space
        {
            get
            {
                return __Space;
            }
        }

    }

    public class OSSlicedFileSpace : IDisposable, IClusterSpace, ILinearSpace
    {
        private ulong __ClusterCount;
        private ulong __Size;
        private string __FileName;
        private ClusterLinearizer __Linear;
        private uint __DefaultClusterSize;
        private long __FileSliceSize;
        /// <summary>
        /// Cached slice readers indexed by slice number; null until that slice is first read.
        /// </summary>
        private SliceSpace[] __Slices;


        #region Native methods

        /// <summary>
        /// Native device helpers shared with OSFileSpace; SetLastError lets callers fetch the
        /// failure code through Marshal.GetLastPInvokeError.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "OpenDeviceWRO", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern IntPtr OpenDeviceWRO(string Name);

        [System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "OpenDeviceWRW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern IntPtr OpenDeviceWRW(string Name);

        [System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "CloseDevice")]
        internal static extern bool CloseDevice(IntPtr H);

        /// <summary>
        /// Callers pass a start and a count in units of sector_size bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "ReadDevice")]
        internal static extern bool ReadDevice(IntPtr Handle, ulong start_sector, uint sector_count, uint sector_size, IntPtr DstBuf);

        [System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint = "WriteDevice")]
        internal static extern bool WriteDevice(IntPtr Handle, ulong start_sector, uint sector_count, uint sector_size, IntPtr DataBuf);

        #endregion

        #region Public methods

        public OSSlicedFileSpace(string FileName, long SliceSize, long FullSize, uint ClusterSize)
        {
            __FileSliceSize = SliceSize;
            __Size = (ulong)FullSize;
            __DefaultClusterSize = ClusterSize;
            __ClusterCount = __Size / ClusterSize;
            // One slot per slice plus one for a partial last slice: a FullSize of 2500 with
            // SliceSize 1000 gives 3 slots.
            __Slices = new SliceSpace[(FullSize / SliceSize) + 1];
            __Linear = new ClusterLinearizer(this);
            __FileName = FileName;
        }

        ~OSSlicedFileSpace()
        {
            Dispose();
        }

        #endregion

        #region IClusterSpace Members

        public uint ClusterSize
        {
            get { return __DefaultClusterSize; }
        }

        public ulong ClusterCount
        {
            get { return __ClusterCount; }
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw new NotSupportedException();
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            int currentSliceId = (int)(StartCluster / (ulong)__FileSliceSize);
            long currentSliceStartSector = currentSliceId * __FileSliceSize;
            long currentSliceMaxSector = (currentSliceId * __FileSliceSize) + __FileSliceSize - 1;

            int sliceId = currentSliceId;
            // Despite the names, sectorNo and sectorCount are byte positions and lengths, since
            // slices are read in 1-byte units.
            long sectorNo = ((long)StartCluster * __DefaultClusterSize);
            long sectorCount = ClusterCount * __DefaultClusterSize;

            bool isend = false;
            // The loop only ends through the break once the last piece has been read.
            while ((isend == false) || (sectorCount > 0))
            {
                // A position inside the current slice is read from it; otherwise the else branch
                // moves to the slice holding the position and the next pass reads it.
                if ((sectorNo >= currentSliceStartSector) && (sectorNo <= currentSliceMaxSector))
                {
                    long sectorOffset = sectorNo % __FileSliceSize;
                    SliceSpace sp = GetSliceSpace(sliceId, currentSliceStartSector, currentSliceMaxSector);
                    // Example with SliceSize 1000 and ClusterSize 512, reading 2 clusters from
                    // cluster 1: bytes 512 to 1535 span slices 0 and 1, so 488 bytes come from
                    // slice 0 at offset 512, then 536 bytes from slice 1 at offset 0.
                    if ((sectorNo + sectorCount)  <= (currentSliceMaxSector+1))
                    {
                        sp.Space.ReadClusters((ulong)sectorOffset, (uint)sectorCount, Destination);
                        isend = true;
                        break;
                    }
                    else
                    {
                        // Reads up to the end of this slice, advances Destination past the bytes
                        // read and carries the rest into the next slice.
                        long sectorReadCount = currentSliceMaxSector + 1 - sectorNo;
                        sp.Space.ReadClusters((ulong)sectorOffset, (uint)sectorReadCount, Destination);
                        Destination = new Segment(Destination, (uint)sectorReadCount);
                        sectorCount -= sectorReadCount;
                        sectorNo += sectorReadCount;
                    }
                }
                else
                {
                    // Recomputes the slice from the byte position, which sets the range for the
                    // next pass.
                    sliceId = (int)(sectorNo / __FileSliceSize);
                    currentSliceMaxSector = sliceId * __FileSliceSize + __FileSliceSize - 1;
                    currentSliceStartSector = sliceId * __FileSliceSize;
                }
            }
        }

        private SliceSpace GetSliceSpace(int currentSliceId, long currentSliceStartSector, long currentSliceMaxSector)
        {
            if (__Slices[currentSliceId] == null)
            {
                // Slice readers use a cluster size of 1 so that offsets and counts passed to them
                // are bytes.
                __Slices[currentSliceId] = new SliceSpace(GetFileName(__FileName, currentSliceId), 1, currentSliceStartSector, currentSliceMaxSector);
            }
            return __Slices[currentSliceId];
        }

        private string GetFileName(string fileName, int currentSliceId)
        {
            // Slice 0 is the base file itself; slice 3 of "disk.img" is "disk.img.part003".
            if (currentSliceId > 0)
                return fileName + String.Format(".part{0:000}", currentSliceId);
            return fileName;
        }
        #endregion

        #region ILinearSpace Members
        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            // ClusterLinearizer turns byte reads into cluster reads on this object.
            __Linear.ReadData(StartPos, Size, Destination);
        }

        #endregion

        #region ISpace Members

        public ulong Size
        {
            get { return __Size; }
        }

        #endregion

        #region Properties
        public string FileName
        {
            get
            {
                return __FileName;
            }
        }
        #endregion


        #region IDisposable Members

        public void Dispose()
        {
            // Closes only the slices that were opened, and clears each slot so a second Dispose
            // does nothing.
            for (int i = 0; i < __Slices.Length; i++)
            {
                if (__Slices[i] != null)
                {
                    __Slices[i].Dispose();
                    __Slices[i] = null;
                }
            }
        }


        #endregion

    }
}
