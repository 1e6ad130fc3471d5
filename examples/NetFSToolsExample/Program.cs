/*
 * Opens a disk image read-only in 512-byte units and either lists one directory of the file system
 * found in it or, with --partitions, scans the image and prints each partition found. Main checks
 * the arguments and picks the path. Open tries FAT, then exFAT and NTFS from the first sector,
 * then HFS and Ext from the two sectors at byte 1024. The listing prints each entry's size, modify
 * time and name.
 */
using System;
using System.Linq;
using Common;
using NetFSTools;
using NetFSTools.Ext;
using NetFSTools.FAT;
using NetFSTools.exFAT;
using NetFSTools.HFS;

namespace NetFSToolsExample
{
    /// <summary>
    /// Opens the file system of a disk image and lists a directory, or scans a disk image for its partitions.
    /// Usage: NetFSToolsExample IMAGE [DIRECTORY] | NetFSToolsExample --partitions DISK-IMAGE
    /// </summary>
    public static class Program
    {
        const uint SECTOR_SIZE = 512;

        public static int Main(string[] args)
        {
            // One or two arguments are accepted, but "--partitions" needs its image, so
            // "--partitions" alone exits with code 2.
            if (args.Length < 1 || args.Length > 2 || (args[0] == "--partitions" && args.Length != 2))
            {
                Console.Error.WriteLine("Usage: NetFSToolsExample IMAGE [DIRECTORY] | NetFSToolsExample --partitions DISK-IMAGE");
                return 2;
            }
            if (args[0] == "--partitions")
                return PrintPartitions(args[1]);

            using (var image = new OSFileSpace(args[0], OSFileOpenMode.ReadOnly, SECTOR_SIZE))
            {
                IFileSystem fs = Open(image);
                string path = args.Length == 2 ? args[1] : "/";
                // A path that is empty after trimming slashes, such as "/" or "//", means the
                // root. A null fs skips the lookup so that the message below can report the
                // missing file system instead.
                IFSDirectory directory = fs == null ? null : path.Trim('/') == "" ? fs.RootDirectory : FSHelpers.DirectoryForPath(path, fs);
                if (directory == null)
                {
                    Console.Error.WriteLine(fs == null ? "No supported file system in " + args[0] : "No directory " + path);
                    return 1;
                }

                Console.WriteLine(fs.FSTypeName + " " + path);
                foreach (IFileNameInfo entry in fs.EnumDirContents(directory))
                {
                    var attributes = entry as IFileAttributes;
                    // A file's size is that of its first data stream. Entries without
                    // IFileAttributes print DateTime.MinValue as their time.
                    string size = entry.IsDirectory ? "<DIR>" : FSHelpers.FriendlySizeStr(fs.FileForDescriptor(entry.Descriptor).EnumDataStreams(fs.Space).First().Size);
                    Console.WriteLine("{0,-12} {1:yyyy-MM-dd HH:mm}  {2}", size, attributes == null ? DateTime.MinValue : attributes.ModifyTime, entry.FileName);
                }
            }
            return 0;
        }

        // The file system that the image's boot sector or superblock names.
        static IFileSystem Open(OSFileSpace image)
        {
            var boot = new Segment(SECTOR_SIZE);
            image.ReadClusters(0, 1, boot);
            FATType fatType = FATType.FAT12;
            // FAT is tried first. fatType is only filled in by the check and is not read
            // afterwards.
            if (FATStruc.DetermineFatType(boot, ref fatType))
                return new FATFileSystem(image);
            // Bytes 3 to 10 of the boot sector hold an 8-character name padded with spaces, so the
            // compared strings carry trailing spaces.
            string oem = System.Text.Encoding.ASCII.GetString(Helper.CopyBytesFromSegment(boot), 3, 8);
            if (oem == "EXFAT   ")
                return new exFATFileSystem(image);
            if (oem == "NTFS    ")
                return new NTFS_FS(image);

            var superblock = new Segment(2 * SECTOR_SIZE);
            // With 512-byte units, clusters 2 and 3 are bytes 1024 to 2047, which both checks
            // below inspect.
            image.ReadClusters(2, 2, superblock);
            if (HFSVolumeHeader.IsHFSVolumeHeader(superblock))
                return new HFSFileSystem(image);
            if (ExtBootSector.IsExtBootSector(superblock))
                return new ExtFileSystem(image);
            return null;
        }

        static int PrintPartitions(string image)
        {
            using (var disk = new OSFileSpace(image, OSFileOpenMode.ReadOnly, SECTOR_SIZE))
            {
                var context = new FSScannerContext(disk, SECTOR_SIZE);
                var scanner = new FSScanner(context, 0);
                scanner.RegisterStructureValidator(new MBRValidator());
                scanner.RegisterStructureValidator(new NTFSBootSectorValidator());
                // Each job is waited on before the next starts. Both share context, whose
                // Partitions are printed afterwards.
                scanner.Start();
                scanner.WaitCompletion();
                var finder = new BasePartitionFinder(context, 0);
                finder.Start(null);
                finder.WaitCompletion();
                foreach (PartitionInfo partition in context.Partitions.EnumItems())
                    Console.WriteLine(partition);
            }
            return 0;
        }
    }
}
