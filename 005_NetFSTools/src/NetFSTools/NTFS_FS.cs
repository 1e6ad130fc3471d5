/*
 * Opens an NTFS volume over a sector-addressed disk space. It parses the boot sector and wraps the
 * disk space in a ClusterMultiplier to get filesystem clusters. On top it builds the MFT reader,
 * root and system directories and bitmap. Descriptors are boxed UInt64 MFT references, turned into
 * file or directory objects from their MFT entries. Turning on caching rebuilds the MFT,
 * directories and bitmap over a CachedSpace.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common;

namespace NetFSTools
{
    public class NTFS_FS : IFileSystem
    {
        private NTFSMFT __MFT;
        private IClusterSpace __Space;
        private NTFSDirectory __Root;
        private NTFSSystemDirectory __SystemDirectory;
        private NTFSBootSector __BootSector;
        /// <summary>
        /// __DiskSpace is always the raw disk. __CachedSpace is either that same object or a
        /// CachedSpace wrapping it, and OpenVolume builds over whichever it holds.
        /// </summary>
        private IClusterSpace __DiskSpace, __CachedSpace;

        private IFileSystemBitmap __Bitmap;

        private Encoding __Encoding;

        public NTFS_FS(IClusterSpace DiskSpace)
        {
            Segment bootSector = new Segment(DiskSpace.ClusterSize);
            DiskSpace.ReadClusters(0, 1, bootSector);
            // Cluster 0 of the disk space holds the boot sector; a larger first cluster is trimmed
            // to 512 bytes.
            if (bootSector.Size > 512)
                bootSector = new Segment(bootSector, 0, 512);
            Init(DiskSpace, bootSector);
        }

        public NTFS_FS(IClusterSpace DiskSpace, Segment CustomBootSector)
        {
            Init(DiskSpace, CustomBootSector);
        }

        private void Init(IClusterSpace DiskSpace, Segment CustomBootSector)
        {
            __DiskSpace = DiskSpace;
            NTFSBootSector bootSector = new NTFSBootSector(CustomBootSector);
            __BootSector = bootSector;

            // Must be assigned before OpenVolume, which builds everything on __CachedSpace.
            __CachedSpace = __DiskSpace;
            OpenVolume();

            __Encoding = Encoding.Unicode;
        }

        /// <summary>
        /// Builds the volume's cluster space, MFT, directories and bitmap over __CachedSpace.
        /// </summary>
        private void OpenVolume()
        {
            // Each cluster of __Space spans SectorsPerCluster disk clusters; 8 sectors of 512
            // bytes make 4096-byte clusters.
            __Space = new ClusterMultiplier(__CachedSpace, __BootSector.SectorsPerCluster);
            __MFT = new NTFSMFT(__Space, __BootSector.MFTRecordSize, __BootSector.MFTlcn, __BootSector.MFTMirrLcn, __DiskSpace.ClusterSize, false);

            __Root = new NTFSDirectory(__BootSector.IndexRecordSize, SectorSize);
            // MFT record 5 is the NTFS root directory; the system directory below is built from
            // that same record.
            __Root.Initialize(__MFT.ReadMFTEntry(5), __Space, __MFT);

            __SystemDirectory = new NTFSSystemDirectory(__BootSector.IndexRecordSize, SectorSize);
            __SystemDirectory.Initialize(__MFT.ReadMFTEntry(5), __Space, __MFT);

            // Created last, once the MFT and directories it may reach through this instance exist.
            this.__Bitmap = new NTFSBitmap(this);
        }

        public bool Cached
        {
            get { return __CachedSpace is CachedSpace; }
            // Only turns caching on; setting false, or true when already cached, changes nothing.
            set
            {
                if (value && !(__CachedSpace is CachedSpace))
                {
                    __CachedSpace = new CachedSpace(__DiskSpace, 7, 128);
                    OpenVolume(); // everything reads through the cache from now on
                }
            }
        }

        public NTFSBootSector BootSector
        {
            get { return __BootSector; }
        }

        public ulong CacheHits
        {
            // Both counters read 0 while the volume is uncached.
            get { return Cached ? (__CachedSpace as CachedSpace).CacheHits : 0; }
        }

        public ulong CacheMiss
        {
            get { return Cached ? (__CachedSpace as CachedSpace).CacheMiss : 0; }
        }

        public uint SectorSize
        {
            get { return __DiskSpace.ClusterSize; }
        }

        public NTFSMFT MFT
        {
            get { return __MFT; }
        }
        
        #region IFileSystem Members

        public IFileSystemBitmap Bitmap
        {
            get { return this.__Bitmap; }
        }

        public bool IsExtentsUsed(ExtentList Map)
        {
            throw new NotSupportedException();
        }

        public NTFSDirectory Root
        {
            get { return __Root; }
        }

        public ulong FirstClusterSector
        {
            get { return 0; }
        }

        public IFSDirectory RootDirectory
        {
            get { return __Root; }
        }

        public IFSDirectory SystemDirectory
        {
            get { return __SystemDirectory; }
        }

        public void Verify(VerifyLevel Level)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public IClusterSpace Space
        {
            get { return __Space; }
        }

        public string FSTypeName
        {
            get { return "NTFS"; }
        }

        public string FSVersion
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        public bool IsFSCaseSensitive
        {
            get { return false; }
        }

        public ulong SectorsPerCluster
        {
            // 4096-byte clusters over 512-byte sectors give 8.
            get { return BootSector.ClusterSize / BootSector.BytesPerSector; }
        }

        public Encoding Encoding
        {
            get { return __Encoding; }
            set { __Encoding = value; }
        }

        public IFSFile FileForDescriptor(object Descriptor)
        {
            ulong MFTRef = __AssertDescriptor(Descriptor);
            NTFSFileEntry MFTEntry = __MFT.ReadMFTEntry(MFTRef);
            if (MFTEntry.IsDirectoryEntry)
                throw new NTFSException("Descriptor " + Descriptor + " is not file, but directory");
            NTFSFile __File = new NTFSFile();
            __File.Initialize(MFTEntry, __Space, __MFT);
            return __File;
        }

        public IFSDirectory DirectoryForDescriptor(object Descriptor)
        {
            ulong MFTRef = __AssertDescriptor(Descriptor);
            // The root always comes back as the shared __Root; every other directory is a new
            // NTFSDirectory on each call.
            if (__MFT.IsRootDirEntry(MFTRef))
                return __Root;
            NTFSFileEntry MFTEntry = __MFT.ReadMFTEntry(MFTRef);

            if (!MFTEntry.IsDirectoryEntry)
                throw new NTFSException("Descriptor " + Descriptor + " is file, not directory");
            NTFSDirectory __Dir = new NTFSDirectory(__BootSector.IndexRecordSize, SectorSize);
            __Dir.Initialize(MFTEntry, __Space, __MFT);
            return __Dir;
        }

        /// <summary>
        /// Only a boxed UInt64 passes the check. A boxed int such as 5 throws NTFSException, so
        /// callers must pass 5UL. A null descriptor throws NullReferenceException from GetType.
        /// </summary>
        private static UInt64 __AssertDescriptor(Object Descriptor)
        {
            if (Descriptor is UInt64)
                return (UInt64) Descriptor;
            throw new NTFSException("Invalid descriptor type: " + Descriptor.GetType().ToString());
        }

        /// <summary>
        /// Accepts either kind and chooses by the MFT entry's directory flag, unlike the two
        /// methods above.
        /// </summary>
        public IFSFile FSObjectForDescriptor(object Descriptor)
        {
            ulong MFTRef = __AssertDescriptor(Descriptor);
            if (__MFT.IsRootDirEntry(MFTRef))
                return __Root;
            NTFSFileEntry MFTEntry = __MFT.ReadMFTEntry(MFTRef);
            if (MFTEntry.IsDirectoryEntry)
            {
                NTFSDirectory __Dir = new NTFSDirectory(__BootSector.IndexRecordSize, SectorSize);
                __Dir.Initialize(MFTEntry, __Space, __MFT);
                return __Dir;
            }
            NTFSFile __File = new NTFSFile();
            __File.Initialize(MFTEntry, __Space, __MFT);
            return __File;
        }

        /// <summary>
        /// This is an iterator, so nothing is read until the result is enumerated; the directory
        /// does the work, given this file system.
        /// </summary>
        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory Directory)
        {
            foreach (IFileNameInfo FI in Directory.EnumDirContents(this))
                yield return FI;
        }

        public bool IsDirectory(object Descriptor)
        {
            // Reads the MFT entry again on every call.
            NTFSFileEntry entry = __MFT.ReadMFTEntry(__AssertDescriptor(Descriptor));
            return entry.IsDirectoryEntry;
        }

        public bool IsRootDirDescriptor(object Descriptor)
        {
            UInt64 MFTRef = __AssertDescriptor(Descriptor);
            return __MFT.IsRootDirDescriptor(MFTRef);
        }

        #endregion

    }
}
