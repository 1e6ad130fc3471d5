/*
 * An HFS directory that lists its children by querying the catalog B-tree with its own catalog ID
 * and wraps each child record in an HFSFileNameInfo as the enumeration proceeds.
 */
namespace NetFSTools.HFS
{
	using System;
	using System.Collections.Generic;
	using Common;
	using HFS.DataStructures;

	public class HFSDirectory : HFSFile, IFSDirectory
	{
		private UInt32					__DirectoryID;
		private HFSCatalogBTree			__Catalog;

		public HFSDirectory(HFSFileSystem fileSystem, HFSCatalogBTree catalog, HFSCatalogRecord record)
			: base(fileSystem, record)
		{
			if(catalog == null)
			{
				throw new System.ArgumentNullException("HFSDirectory c-tor. HFSCatalogBTree is null.");
			}

			if(record == null)
			{
				throw new System.ArgumentNullException("HFSDirectory c-tor. HFSCatalogRecord is null.");
			}

			__Catalog = catalog;

			// This ID is the key for every later child lookup.
			__DirectoryID = record.ID;
		}

		public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
		{
			foreach (var record in __Catalog.EnumChildRecords(__DirectoryID))
			{
				yield return new HFSFileNameInfo(record);
			}
		}
	}
}
