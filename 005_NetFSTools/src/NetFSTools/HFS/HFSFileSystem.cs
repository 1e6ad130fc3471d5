/*
 * Opens an HFS volume over a space of 512-byte clusters, as the header buffer and BlockSize/512
 * assume. The constructor reads the volume header first and builds DataSpace from it. It then
 * opens the extents overflow tree before the catalog, which takes it, and opens the root directory
 * last from the catalog's root record. Files and directories created later read through DataSpace,
 * which the Cached setter can rebuild over a cache.
 */
namespace NetFSTools.HFS
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using Common;
	using HFS.DataStructures;

	public class HFSFileSystem : IFileSystem
	{
		#region private __members__
		IClusterSpace						__Space;
		HFSVolumeHeader						__VolumeHeader;
		IClusterSpace						__DataSpace;
		Encoding							__Encoding;

		HFSCatalogBTree						__CatalogFile;
		HFSDirectory						__RootDirectory;
		HFSExtentOverflowBTree				__OverflowFile;
		HFSBitmap							__Bitmap;
		#endregion

		#region public_properties
		public UInt64						FirstClusterSector
		{
			get { return __VolumeHeader.FirstAllocationBlock; }
		}

		public IClusterSpace				DataSpace
		{
			get { return __DataSpace;}
		}

		public IFSDirectory					RootDirectory
		{
			get { return __RootDirectory; }		
		}

		public IFSDirectory					SystemDirectory
		{
			get { return null; }
		}

		public IClusterSpace				Space
		{
			get { return __Space; }
		}

		public string						FSTypeName
		{
			get { return __VolumeHeader.HFSType.ToString();	}	
		}

		public string						FSVersion
		{
			get { return __VolumeHeader.Version.ToString(); }
		}

		public bool							IsFSCaseSensitive
		{
			get { return true; }	
		}

		public IFileSystemBitmap			Bitmap
		{
			get { return __Bitmap; }
		}

		public UInt64						SectorsPerCluster
		{
			// A 4096-byte block size gives 8.
			get {return __VolumeHeader.BlockSize/512; }
		}
		#endregion

		#region Implementation
		public HFSFileSystem(IClusterSpace space)
		{
			if (space == null)
			{
				throw new System.ArgumentNullException("HFSFileSystem c-tor. Space is null.");
			}

			__Space = space;

			// The header is read from cluster 2 into a 512-byte buffer, which matches the space's
			// clusters only when they are 512 bytes.
			var headerBuffer = new Segment(512);

			// Read volume header
			__Space.ReadClusters(2, 1, headerBuffer);
			__VolumeHeader = new HFSVolumeHeader(headerBuffer);

			// Prepare region for data under FS control
			__DataSpace = MakeDataSpace(__Space);

			// Open extents overflow file
			__OverflowFile = new HFSExtentOverflowBTree(
				new MappedClusterSpace(__Space, __VolumeHeader.ExtentsOverflowFile),
				__VolumeHeader.HFSType);

			// Open volume catalog file
			__CatalogFile = new HFSCatalogBTree(
				new	MappedClusterSpace(__Space, __VolumeHeader.CatalogFile),
				__VolumeHeader.HFSType,
				__OverflowFile,
				__DataSpace.ClusterSize );

			// Open allocation bitmap file
			__Bitmap = new HFSBitmap(new MappedClusterSpace(__Space, __VolumeHeader.AllocationFile)); 

			// UTF8 is the default encoding and can be replaced through the Encoding property.
			__Encoding = Encoding.UTF8;
			// Open root directory
			__RootDirectory = new HFSDirectory(this, __CatalogFile, __CatalogFile.GetRootDirectory());
		}

		private IClusterSpace MakeDataSpace(IClusterSpace space)
		{
			// DataSpace starts at FirstAllocationBlock and groups BlockSize/512 clusters into one,
			// so its cluster numbers are allocation block numbers: 4096-byte blocks make groups of
			// 8.
			return new ClusterMultiplier(
				new BoundedClusterSpace(
					space, 
					__VolumeHeader.FirstAllocationBlock, 
					space.ClusterCount-__VolumeHeader.FirstAllocationBlock), 
				__VolumeHeader.BlockSize/512);
		}

		public void Verify(VerifyLevel Level)
		{
			throw new NotSupportedException();
		}

		public	bool IsDirectory(object Descriptor)
		{
			return __CatalogFile.GetCatalogRecord(Descriptor).IsDirectory;
		}

		public	IFSFile FileForDescriptor(object Descriptor)
		{
			return new HFSFile(this, __CatalogFile.GetCatalogRecord(Descriptor));
		}

		public	IFSDirectory DirectoryForDescriptor(object Descriptor)
		{
			return new HFSDirectory(this, __CatalogFile, __CatalogFile.GetCatalogRecord(Descriptor));
		}

		public	IFSFile FSObjectForDescriptor(object Descriptor)
		{
			return new HFSFile(this, __CatalogFile.GetCatalogRecord(Descriptor));
		}

		public	IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory Directory)
		{
			foreach (var info in Directory.EnumDirContents(this))
				yield return info;
		}

		public bool IsRootDirDescriptor(object Descriptor)
		{
			// On object operands == compares references, so only the descriptor instance held by
			// the root directory matches.
			if (__RootDirectory.Descriptor == Descriptor)
				return true;

			return false;
		}
		
		public Encoding Encoding
		{
			get
			{
				return __Encoding;
			}
			set
			{
				__Encoding = value;
			}
		}

		public bool Cached
		{
			get
			{
				return (__Space is CachedSpace);
			}
			set
			{
				// Setting false, or setting true when the space is already cached, changes
				// nothing. The catalog, the overflow tree and the bitmap were built over the
				// previous space and keep it; only DataSpace is rebuilt.
				if (value && !(__Space is CachedSpace))
				{
					var cachedSpace = new CachedSpace(__Space, 7, 128);
					__Space = cachedSpace;
					__DataSpace = MakeDataSpace(__Space);
				}
			}
		}
		#endregion
	}
}
