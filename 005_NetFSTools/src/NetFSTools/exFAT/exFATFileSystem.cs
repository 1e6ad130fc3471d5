/*
 * Opens an exFAT volume over a cluster space and exposes it through IFileSystem. The constructor
 * reads the boot sector from unit 0 of the space and builds a cached view of the FAT region;
 * OpenData then layers the data region, root directory and allocation bitmap on top. Files and
 * directories are identified by byte-array descriptors that are copied into new native segments,
 * with null standing for the root directory. Turning Cached on wraps the space and rebuilds the
 * data-side objects, so objects handed out earlier keep reading through the old space.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using NetFSTools;
using Common;

namespace NetFSTools.exFAT
{
  public class exFATFileSystem : IFileSystem
  {
    private exFATBootSector __BootSector;
    private IClusterSpace __Space;
    private IClusterSpace __DataSpace;
    private exFATRootDirectory __RootDirectory;
    private Encoding __Encoding;

    private exFATBitmap __Bitmap;
    private exFATAllocationTable __FATTable;

    public exFATFileSystem(IClusterSpace space)
    {
      if (space == null)
      {
        throw new ArgumentException("exFAT c-tor. Space cannot be null.");
      }

      __Space = space;

      // The boot sector is read as one unit of the space into a 512-byte buffer and marshaled into
      // exFATBootSector; every later step depends on its fields.
      Segment seg = new Segment(512);
      __Space.ReadClusters(0, 1, seg);

      __BootSector = (exFATBootSector)Marshal.PtrToStructure(seg.Data, typeof(exFATBootSector));
      // The FAT region is addressed by sector start and count from the boot sector and has its own
      // cache, whatever the Cached property says.
      IClusterSpace fat_space = new BoundedClusterSpace(__Space, __BootSector.FATSectorStart, __BootSector.FATSectorCount);
      __FATTable = new exFATAllocationTable(new CachedSpace(fat_space, 7, 128));

      // OpenData hands __FATTable to the root directory, so the FAT table must already exist.
      OpenData();

      __Encoding = Encoding.Unicode;
    }

    /// <summary>
    /// Builds the data space, the root directory and the bitmap over __Space.
    /// </summary>
    private void OpenData()
    {
      // sectorsPerCluster holds a power-of-two exponent: a value of 3 gives 8 sectors per cluster.
      uint mult = (uint)(1 << __BootSector.sectorsPerCluster);
      // The data region runs from firstClusterSector to the end of the space; ClusterMultiplier
      // makes each of its clusters span mult sectors.
      __DataSpace = new ClusterMultiplier(new BoundedClusterSpace(__Space, __BootSector.firstClusterSector, __Space.ClusterCount - __BootSector.firstClusterSector), mult);

      __RootDirectory = new exFATRootDirectory(__DataSpace, __FATTable, __BootSector.rootDirectoryCluster);
      // The bitmap space comes from the root directory, so the root directory has to be built
      // first.
      __Bitmap = new exFATBitmap(__RootDirectory.BitmapSpace, __BootSector.clusterCount);
    }

    public ulong FirstClusterSector
    {
      get { return __BootSector.firstClusterSector; }
    }

    public IFSDirectory RootDirectory
    {
      get { return __RootDirectory; }
    }

    public IFSDirectory SystemDirectory
    {
      get { return null; }
    }

    public IClusterSpace Space { get { return __Space; } }
    public string FSTypeName { get { return "exFAT"; } }
    public bool IsFSCaseSensitive { get { return false; } }
    public string FSVersion { get { return __BootSector.versionMajor.ToString() + "." + __BootSector.versionMinor.ToString(); } }
    public IFileSystemBitmap Bitmap
    {
      get { return __Bitmap; }
    }
    public ulong SectorsPerCluster { get { return (ulong)(1 << __BootSector.sectorsPerCluster); } }

    public bool IsDirectory(object Descriptor)
    {
      IFSFile file = FSObjectForDescriptor(Descriptor);
      bool result = false;

      // The result is the IsDirectory value of the last name enumerated; an object with no names
      // reports false.
      foreach (IFileNameInfo fni in file.EnumFileNames())
      {
        result = fni.IsDirectory;
      }

      return result;
    }
    public IFSFile FileForDescriptor(object Descriptor)
    {
      if (Descriptor == null)
      {
        throw new ArgumentNullException();
      }

      // Each call copies the descriptor bytes into a new segment, so the returned object shares no
      // storage with the caller's array.
      byte[] d = Descriptor as byte[];
      Segment seg = new Segment(d.Length);
      Marshal.Copy(d, 0, seg.Data, d.Length);
      return new exFATFile(seg, this);
    }
    public IFSDirectory DirectoryForDescriptor(object Descriptor)
    {
      if (Descriptor == null)
      {
        return __RootDirectory;
      }

      byte[] d = Descriptor as byte[];
      Segment seg = new Segment(d.Length);
      Marshal.Copy(d, 0, seg.Data, d.Length);
      return new exFATDirectory(seg, this);
    }
    public IFSFile FSObjectForDescriptor(object Descriptor)
    {
      // A null descriptor means the root directory, matching IsRootDirDescriptor.
      if (Descriptor == null)
      {
        return __RootDirectory;
      }
      byte[] d = Descriptor as byte[];
      Segment seg = new Segment(d.Length);
      Marshal.Copy(d, 0, seg.Data, d.Length);
      return new exFATFile(seg, this);
    }
    public IEnumerable<IFileNameInfo> 
      EnumDirContents(IFSDirectory Directory)
    {
      // Because this is an iterator, the null check runs on the first MoveNext, not when the
      // method is called.
      if (Directory == null)
      {
        throw new ArgumentNullException();
      }

      foreach (IFileNameInfo info in Directory.EnumDirContents(this))
      {
        yield return info;
      }
    }
    public bool IsRootDirDescriptor(object Descriptor)
    {
      return Descriptor == null;
    }

    #region Extended Interface
    public Encoding Encoding
    { get { return __Encoding; } set { __Encoding = value; } }
    public bool Cached
    {
      get { return __Space is CachedSpace; }
      // Only enabling has an effect: setting false leaves an existing cache in place, and setting
      // true twice does not stack caches.
      set
      {
        if (value && !(__Space is CachedSpace))
        {
          __Space = new CachedSpace(__Space, 7, 128);
          OpenData(); // data, directories and the bitmap read through the cache from now on
        }
      }
    }
    public IClusterSpace DataSpace
    { get { return __DataSpace; } }
    public exFATAllocationTable FATTable
    { get { return __FATTable; } }
    public uint RootDirectoryCluster
    { get { return __BootSector.rootDirectoryCluster; } }
    #endregion
  }
}
