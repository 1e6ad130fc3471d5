/*
 * Name lookups and traversal over any IFileSystem. Paths are resolved one component at a time
 * through FindByName and its file-only and directory-only variants. Walk recurses depth-first with
 * a callback, and PathForDescriptor builds every path that leads to an object. CopySpace and
 * CopyFile dump linear spaces to disk files in fixed-size chunks.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Common;
using OSServices;

namespace NetFSTools
{
	public static class FSHelpers
	{
		/*
		 * Helper functions intended to get some info about FS.
		 */
		public static string FriendlySizeStr(ulong size)
		{
			// The unknown-size marker is checked first, and other values are truncated by shifts,
			// so 1536 gives "1 KB" and 1048575 gives "1023 KB".
			if (size == NetFSConstants.UNKNOWN_SIZE)
				return @"Unknown";
			else if (size < 1024)
				return size.ToString() + @" B";
			else if (size < 1048576)
			{
				ulong sz_kb = size >> 10;
				return sz_kb.ToString() + @" KB";
			}
			else if (size < 1073741824)
			{
				ulong sz_mb = size >> 20;
				return sz_mb.ToString() + @" MB";
			}

			return (size >> 30).ToString() + @" GB";
		}

		/// <summary>
		/// Returns FS object for the path provided as a string.
		/// </summary>
		/// <param name="Path"></param>
		/// <param name="FileSystem"></param>
		/// <returns></returns>
		public static IFSFile FSObjectForPath(string Path, IFileSystem FileSystem)
		{
			bool IsCaseSens = FileSystem.IsFSCaseSensitive;
			// The path is split on both slash kinds, and empty parts from leading, trailing or
			// doubled separators are skipped, so "" or "/" resolves to the root directory.
			string[] PathParts = Path.Split('/', '\\');
			IFSDirectory RootDir = FileSystem.RootDirectory;
			int Index;
			for (Index=0; Index<PathParts.Length; Index++)
			{
				string Part = PathParts[Index];
				if (Part == "")
					continue;
				// Only the last component may name a plain file; every earlier one must resolve to
				// a directory, or the lookup returns null.
				bool ProcessFile = (Index == PathParts.Length - 1);
				if (ProcessFile)
				{
					//try to find file first
					IFileNameInfo FileInfo = FindByName(RootDir, FileSystem, Part);
					if (FileInfo == null)
						return null;
					if (FileSystem.IsDirectory(FileInfo.Descriptor))
						return FileSystem.DirectoryForDescriptor(FileInfo.Descriptor);
					else
						return FileSystem.FileForDescriptor(FileInfo.Descriptor);
				}
				else
				{
					//try to find directory first
					IFileNameInfo DirInfo = FindDirectoryByName(RootDir, FileSystem, Part);
					if (DirInfo == null)
						return null;
					RootDir = FileSystem.DirectoryForDescriptor(DirInfo.Descriptor);
				}
			}

			return RootDir; // the root, or the directory that a path ending with a separator names
		}

		public static bool IsFile(string Path, IFileSystem FileSystem)
		{
			IFSFile FileObject = FSObjectForPath(Path, FileSystem);
			// The as/is pair is true only when the object implements IFSDirectory, so a null
			// result counts as neither a file nor a directory.
			return FileObject != null && !(FileObject as IFSDirectory is IFSDirectory);
		}

		public static bool IsDirectory(string Path, IFileSystem FileSystem)
		{
			IFSFile FileObject = FSObjectForPath(Path, FileSystem);
			return FileObject as IFSDirectory is IFSDirectory;
		}

		public static IFSDirectory DirectoryForPath(string Path, IFileSystem FileSystem)
		{
			IFSFile FileObject = FSObjectForPath(Path, FileSystem);
			if (FileObject as IFSDirectory is IFSDirectory)
				return (IFSDirectory)FileObject;
			return null;
		}

		public static IFSFile FileForPath(string Path, IFileSystem FileSystem)
		{
			IFSFile FileObject = FSObjectForPath(Path, FileSystem);
			if (FileObject as IFSDirectory is IFSDirectory)
				return null;
			return FileObject;
		}

		/// <summary>
		/// Like FindByName(), but processes only files.
		/// </summary>
		/// <param name="Directory"></param>
		/// <param name="FileSystem"></param>
		/// <param name="FileName"></param>
		/// <returns></returns>
		public static IFileNameInfo FindFileByName(IFSDirectory Directory, IFileSystem FileSystem, string FileName)
		{
			IFileNameInfo FileInfo = FindByName(Directory, FileSystem, FileName);
			if (FileInfo != null && !FileSystem.IsDirectory(FileInfo.Descriptor))
				return FileInfo;
			return null;
		}

		/// <summary>
		/// Like FindByName(), but processes only directories.
		/// </summary>
		/// <param name="Directory"></param>
		/// <param name="FileSystem"></param>
		/// <param name="DirName"></param>
		/// <returns></returns>
		public static IFileNameInfo FindDirectoryByName(IFSDirectory Directory, IFileSystem FileSystem, string DirName)
		{
			IFileNameInfo DirInfo = FindByName(Directory, FileSystem, DirName);
			if (DirInfo != null && FileSystem.IsDirectory(DirInfo.Descriptor))
				return DirInfo;
			return null;
		}

		/// <summary>
		/// Searches Directory for a directory and file with the name DirOrFileName.
		/// </summary>
		/// <param name="Directory"></param>
		/// <param name="FileSystem"></param>
		/// <param name="DirOrFileName"></param>
		/// <returns></returns>
		public static IFileNameInfo FindByName(IFSDirectory Directory, IFileSystem FileSystem, string DirOrFileName)
		{
			bool IsCaseSens = FileSystem.IsFSCaseSensitive;
			// For case-insensitive systems both sides are upper-cased before comparing. Either way
			// the first matching entry in enumeration order wins, and null means no match.
			if (!IsCaseSens)
				DirOrFileName = DirOrFileName.ToUpper();

			foreach (IFileNameInfo FileInfo in FileSystem.EnumDirContents(Directory))
			{
				if (IsCaseSens)
				{
					if (FileInfo.FileName != DirOrFileName)
						continue;
					return FileInfo;
				}
				else
				{
					if (FileInfo.FileName.ToUpper() == DirOrFileName)
						return FileInfo;
				}
			}

			return null;
		}

		public delegate bool WalkFunction(IFileSystem FileSystem, IFSDirectory Directory, IFileNameInfo FileNameInfo, params object[] extra_args);

		public static bool Walk(IFileSystem FileSystem, IFSDirectory StartDirectory, WalkFunction Walker, bool ProcessAliases, params object[] ExtraParams)
		{
			// Pre-order depth-first: the walker sees each entry before its subdirectory is
			// entered, and a false from the walker at any depth stops the whole walk and is passed
			// back up.
			foreach (IFileNameInfo DirEntry in FileSystem.EnumDirContents(StartDirectory))
			{
				if (DirEntry.IsAlias && !ProcessAliases)
					continue;

				if (!Walker(FileSystem, StartDirectory, DirEntry, ExtraParams))
					return false;

				// Entries whose descriptor is the root directory are not descended into, so an
				// entry pointing back at the root cannot restart the walk.
				if (DirEntry.IsDirectory && !FileSystem.IsRootDirDescriptor(DirEntry.Descriptor))
				{
					IFSDirectory Directory = FileSystem.DirectoryForDescriptor(DirEntry.Descriptor);
					if (!Walk(FileSystem, Directory, Walker, ProcessAliases, ExtraParams))
						return false;
				}
			}

			return true;
		}

		public static string[] PathForDescriptor(object Descriptor, IFileSystem FileSystem, bool ProcessAliases)
		{
			IFSFile FSObject = FileSystem.FSObjectForDescriptor(Descriptor);

			// The root ends the recursion with the single path ".", so every returned path starts
			// with "./".
			if (FSObject == FileSystem.RootDirectory)
				return new string[1] { @"." };
			
			List<IFileNameInfo> Names = new List<IFileNameInfo>(FSObject.EnumFileNames());
			List<string> Paths = new List<string>();

			int Index = 0;
			foreach (IFileNameInfo FileName in Names)
			{
				if (FileName.IsAlias && !ProcessAliases)
					continue;
				
				object prnt_descriptor = FileName.ParentDirectoryDescriptor;
				string[] parent_dir_names = PathForDescriptor(prnt_descriptor, FileSystem, ProcessAliases);

				// Each name of the object is joined with every path of its parent. An object with
				// two names, under parents that each have one path, yields two paths such as
				// "./a/x" and "./b/y".
				foreach (string name_str in parent_dir_names)
					Paths.Add(name_str + @"/" + FileName.FileName);

				Index++;
			}

			string[] Result = new string[Paths.Count];
			Index = 0;
			for (; Index < Paths.Count; Index++)
				Result[Index] = Paths[Index];
			return Result;
		}

		/// <summary>
		/// Copy an entire space to a file.
		/// </summary>
		/// <param name="space"></param>
		/// <param name="DestName"></param>
		/// <param name="BlockSize"></param>
		public static void CopySpace(ILinearSpace space, string DestName, uint BlockSize)
		{
			Segment s = new Segment(BlockSize);
			byte[] buff = new byte[s.Size];
			// FileMode.Create replaces an existing file, and an empty space still leaves an empty
			// file behind.
			using (FileStream fs = File.Open(DestName, FileMode.Create))
			{
				ulong pos = 0, left = space.Size;
				while (left > 0)
				{
					uint TransferSize = s.Size;
					// The last chunk is cut to what is left: 150000 bytes in 65536-byte blocks go
					// out as 65536, 65536 and 18928.
					if (TransferSize > left)
						TransferSize = (uint)left;
					space.ReadData(pos, TransferSize, s);
					s.ReadData(0, TransferSize, buff);
					fs.Write(buff, 0, (int)TransferSize);
					left -= TransferSize;
					pos += TransferSize;
				}
			}
		}

		/// <summary>
		/// Copies a whole FS object to a file.
		/// </summary>
		/// <param name="FileSystem"></param>
		/// <param name="FileObject"></param>
		/// <param name="DestPrefix"></param>
		public static void CopyFile(IFileSystem FileSystem, IFSFile FileObject, string DestPrefix)
		{
			uint DataStreamIndex = 0;
			// Each data stream goes to its own file, named by the prefix plus the stream index,
			// e.g. "out0" and "out1".
			foreach (ILinearSpace Space in FileObject.EnumDataStreams(FileSystem.Space))
			{
				CopySpace(Space, DestPrefix + DataStreamIndex.ToString(), 1 << 16); //64K seems to be reasonable here
				DataStreamIndex++;
			}
		}
	}
}
