using System;
using Common;
using NetFSTools;
using NetFSTools.Ext;
using NetFSTools.FAT;
using NetFSTools.exFAT;
using NetFSTools.HFS;

namespace NetFSToolsExample
{
    /// <summary>
    /// Opens the file system of a disk image and lists a directory.
    /// Usage: NetFSToolsExample IMAGE [DIRECTORY]
    /// </summary>
    public static class Program
    {
        const uint SECTOR_SIZE = 512;

        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: NetFSToolsExample IMAGE [DIRECTORY]");
                return 2;
            }

            using (var image = new OSFileSpace(args[0], OSFileOpenMode.ReadOnly, SECTOR_SIZE))
            {
                IFileSystem fs = Open(image);
                if (fs == null)
                {
                    Console.Error.WriteLine("No supported file system in " + args[0]);
                    return 1;
                }

                string path = args.Length == 2 ? args[1] : "/";
                IFSDirectory directory = path.Trim('/') == "" ? fs.RootDirectory : FSHelpers.DirectoryForPath(path, fs);
                if (directory == null)
                {
                    Console.Error.WriteLine("No directory " + path);
                    return 1;
                }

                Console.WriteLine(fs.FSTypeName + " " + path);
                foreach (IFileNameInfo entry in fs.EnumDirContents(directory))
                {
                    var attributes = entry as IFileAttributes;
                    string size = entry.IsDirectory ? "<DIR>" : FSHelpers.FriendlySizeStr(LengthOf(fs, entry));
                    Console.WriteLine("{0,-12} {1:yyyy-MM-dd HH:mm}  {2}", size, attributes == null ? DateTime.MinValue : attributes.ModifyTime, entry.FileName);
                }
            }
            return 0;
        }

        /// <summary>
        /// The file system that the image's boot sector or superblock names.
        /// </summary>
        static IFileSystem Open(OSFileSpace image)
        {
            var boot = new Segment(SECTOR_SIZE);
            image.ReadClusters(0, 1, boot);
            FATType fatType = FATType.FAT12;
            if (FATStruc.DetermineFatType(boot, ref fatType))
                return new FATFileSystem(image);
            string oem = System.Text.Encoding.ASCII.GetString(Helper.CopyBytesFromSegment(boot), 3, 8);
            if (oem == "EXFAT   ")
                return new exFATFileSystem(image);
            if (oem == "NTFS    ")
                return new NTFS_FS(image);

            var superblock = new Segment(2 * SECTOR_SIZE);
            image.ReadClusters(2, 2, superblock);
            if (HFSVolumeHeader.IsHFSVolumeHeader(superblock))
                return new HFSFileSystem(image);
            if (ExtBootSector.IsExtBootSector(superblock))
                return new ExtFileSystem(image);
            return null;
        }

        static ulong LengthOf(IFileSystem fs, IFileNameInfo entry)
        {
            foreach (ILinearSpace stream in fs.FileForDescriptor(entry.Descriptor).EnumDataStreams(fs.Space))
                return stream.Size;
            return 0;
        }
    }
}
