/*
 * Opens a FAT volume over a sector-addressed cluster space, refusing FAT12, and produces files and
 * directories from FATDescriptor values. The constructor checks that the FAT tables agree, reads
 * the system data, derives a data space whose clusters begin at the first data sector, and builds
 * the root directory over a FAT chain. Each descriptor lookup creates a new FATFile or
 * FATDirectory, except that a descriptor whose parent cluster is uint.MaxValue maps back to the
 * single root object. Setting Cached after construction wraps the underlying space in a
 * CachedSpace.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using NetFSTools.FAT;
using System;

namespace NetFSTools.FAT
{
    public class FATFileSystem : IFileSystem
    {
        private FATSystemData __SystemData;
        private IClusterSpace __Space;
        private IClusterSpace __DataSpace;
        private FATDirectory __RootDirectory;
        private IFileSystemBitmap __Bitmap;
        private Encoding __Encoding;

        public FATFileSystem(IClusterSpace space)
        {
            if (space == null)
                throw new ArgumentNullException("FATFileSystem.IClusterSpace");

            // The check runs to completion synchronously before anything else is read; if it
            // reports the partition as not OK, construction fails with
            // FATTablesDifferentException.
            FATCheckerJob checkerJob = new FATCheckerJob(space, 0);
            checkerJob.Start();
            checkerJob.WaitCompletion();

            if (!checkerJob.IsPartitionOK)
                throw new NetFSTools.FAT.FATTablesDifferentException("FAT Tables are different.");

            __Space = space;

            __SystemData = new FATSystemData(space, 0);

            // __SystemData has to be set first, because MakeDataSpace reads StartDataSector and
            // SectorsPerCluster from it.
            __DataSpace = MakeDataSpace(__Space);

            // FAT12 is recognised by its 12-bit entry size and refused; other entry sizes fall
            // through.
            switch (__SystemData.FATEntrySize)
            {
                case 12:
                    throw new NotImplementedException("FAT 12 not supported.");
            }

            FATChain chain = new FATChain(this, (uint)__SystemData.RootClusterNumber);
            IClusterSpace space2;

            // For types other than FAT32 the root chain is resolved over the raw space; for FAT32,
            // whose root is an ordinary cluster chain, it is resolved over the data space.
            if (__SystemData.FATType != FATType.FAT32)
            {
                space2 = new FATClusterSpace(__Space, chain);
            }
            else
            {
                space2 = new FATClusterSpace(__DataSpace, chain);
            }

            FATFileNameInfo fnInfo = new FATFileNameInfo(uint.MaxValue, space2, 0, false);
            // FAT32 passes the root's first cluster number; other types pass 0.
            __RootDirectory = new FATDirectory(this, fnInfo, (uint)(__SystemData.FATType == FATType.FAT32 ? __SystemData.RootClusterNumber : 0));
            __Bitmap = new FATBitmap(this);
            __Encoding = System.Text.Encoding.Unicode;
        }

        private IClusterSpace MakeDataSpace(IClusterSpace space)
        {
            // Skips the sectors before StartDataSector and groups the rest by SectorsPerCluster,
            // e.g. 100000 sectors with data from sector 500 and 8 sectors per cluster gives a
            // 99500-sector bounded space passed to ClusterMultiplier with factor 8.
            return new ClusterMultiplier(new BoundedClusterSpace(space, __SystemData.StartDataSector, space.ClusterCount - __SystemData.StartDataSector), __SystemData.SectorsPerCluster);
        }

        public ulong FirstClusterSector
        {
            get { return __SystemData.StartDataSector;  }
        }

        public bool Cached
        {
            get
            {
                if (__Space is CachedSpace)
                    return true;
                else
                    return false;
            }

            // Only turning caching on has an effect; false is ignored. The cache has 128 lines of
            // 128 clusters each (LineBits 7), and the data space is rebuilt so that it reads
            // through the cache. The root directory's cluster space keeps the objects it was built
            // from in the constructor.
            set
            {
                if (value && !(__Space is CachedSpace))
                {
                    __Space = new CachedSpace(__Space, 7, 128);
                    __DataSpace = MakeDataSpace(__Space);
                }
            }
        }

        public IClusterSpace DataSpace
        {
            get { return __DataSpace; }
        }

        public FATSystemData SystemData
        {
            get { return __SystemData; }
        }

        public ulong DataSpaceClusterCount
        {
            get { return __DataSpace.ClusterCount; }
        }

        public IFSDirectory RootDirectory
        {
            get { return __RootDirectory; }
        }

        public IFSDirectory SystemDirectory
        {
            get { return null; }
        }

        public IClusterSpace Space
        {
            get { return __Space; }
        }

        public string FSTypeName
        {
            get { return __SystemData.FATType.ToString(); }
        }

        public string FSVersion
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsFSCaseSensitive
        {
            get { return false; }
        }

        public IFileSystemBitmap Bitmap 
        {
            get { return __Bitmap; }
        }

        public ulong SectorsPerCluster
        {
            get { return __SystemData.SectorsPerCluster; }
        }

        public Encoding Encoding
        {
            get { return __Encoding; }
            set { __Encoding = value; }
        }

        public void Verify(VerifyLevel Level)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns IsDirectory of the last name enumerated for the object, or false when it has no
        /// names.
        /// </summary>
        public bool IsDirectory(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.IsDirectory");

            IFSFile obj = FSObjectForDescriptor(descriptor);
            
            bool isDir = false;

            foreach (IFileNameInfo fni in obj.EnumFileNames())
            {
                isDir = fni.IsDirectory;
            }

            return isDir;            
        }

        public IFSFile FileForDescriptor(object descriptor)
        {
            return FSObjectForDescriptor(descriptor);
        }

        public IFSDirectory DirectoryForDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.DirectoryForDescriptor");

            // An argument that is not a FATDescriptor fails this cast with InvalidCastException.
            FATDescriptor currDesc = (FATDescriptor)descriptor;

            // If getting true root directory,
            // we need to return RootDirectory because
            // we had created special IClusterSpace for
            // root directory for FAT32 cases.
            if (currDesc.ParentDirectoryClusterNumber == uint.MaxValue)
            {
                return this.RootDirectory;
            }

            FATDirectory fatDir = new FATDirectory(this, currDesc.FileNameInfo, currDesc.ClusterNumber);
            return fatDir;
        }

        public IFSFile FSObjectForDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.FSObjectForDescriptor");

            FATDescriptor currDesc = (FATDescriptor)descriptor;

            FATFile fatFile = new FATFile(this, currDesc.FileNameInfo, currDesc.ClusterNumber);
            return fatFile;
        }

        /// <summary>
        /// As an iterator, the null check runs only when enumeration begins, not at the call. Each
        /// item is cast to FATFileNameInfo, so any other kind of IFileNameInfo from the directory
        /// throws.
        /// </summary>
        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
        {
            if (directory == null)
                throw new ArgumentNullException("FATFileSystem.EnumDirContents");

            foreach (FATFileNameInfo fni in directory.EnumDirContents(this))
                yield return fni;
        }

        public bool IsRootDirDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new ArgumentNullException("FATFileSystem.IsRootDirDescriptor");

            // Compared through Equals of the root's Descriptor, so the argument need not be the
            // same instance.
            return RootDirectory.Descriptor.Equals(descriptor);
        }

        // Helper 
        public static ulong GetRealClusterNumber(ulong logicalClusterNumber)
        {
            //FAT works with linked list structures, firts linked cluster when it's
            //full is Nth, if it first it's a second one etc
            //we need a physical cluster number(starting from 2) to use in .image file
            return logicalClusterNumber - 2;
        }
    }
} // namespace NetFSTools.FAT
