/*
 * Lists the name entries of an ext directory by walking its variable-length records block by block
 * and yielding each record that carries a non-zero inode number.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Common;

namespace NetFSTools.Ext
{
	public class ExtDirectory : ExtFile, IFSDirectory
	{
		private ExtFileSystem __FileSystem;

		public ExtDirectory(ExtFileSystem fileSystem, ExtFileNameInfo fileNameInfo)
			: base(fileSystem, fileNameInfo)
		{
			__FileSystem = fileSystem;
		}

		public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem)
		{
			if( fileSystem == null )
				throw new ArgumentNullException("ExtDirectory.EnumDirContents");

			Initialize();
			ulong old_offset = 0;
			uint current_block = 0;
			// A record with UsedOffset 0 ends the current block, and a record reaching past the
			// block end moves to the next block with the overflow as the new offset: with
			// 1024-byte blocks, offset 1000 plus 40 gives offset 16 in the next block.
			while( true )
			{
				ExtFileNameInfo file_name_entry = new ExtFileNameInfo(__FileSystem, current_block, ObjectSpace, old_offset);
				if( file_name_entry.UsedOffset == 0 )
				{
					if( current_block >= ObjectSpace.ClusterCount - 1 )
						break;
					current_block++;
					old_offset = 0;
				}
				else if( old_offset + file_name_entry.UsedOffset >= __FileSystem.Superblock.BlockSize )
				{
					if( current_block < ObjectSpace.ClusterCount - 1 )
					{
						current_block++;
						old_offset = old_offset + file_name_entry.UsedOffset - __FileSystem.Superblock.BlockSize;
					}
					else
					{
						if( file_name_entry.InodeNumber != 0 )
							yield return file_name_entry;
						break;
					}
				}
				else if( file_name_entry.InodeNumber == 0 )
				{
					old_offset += file_name_entry.UsedOffset;
					continue;
				}
				else
					old_offset += file_name_entry.UsedOffset;

				if( file_name_entry.InodeNumber != 0 )
					yield return file_name_entry;
			}
		}
	}
}
