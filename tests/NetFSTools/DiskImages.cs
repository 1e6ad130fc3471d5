using System;
using System.Diagnostics;
using System.IO;
using Common;
using NetFSTools;

namespace Tests.NetFSTools
{
    /// <summary>
    /// Makes disk images with the system's tools, in a temporary folder removed on Dispose.
    /// </summary>
    public sealed class DiskImages : IDisposable
    {
        /// <summary>
        /// Each instance gets its own folder, so tests do not share image files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "netfs-" + Guid.NewGuid().ToString("N"));

        public DiskImages()
        {
            Directory.CreateDirectory(Folder);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>
        /// Writes a host file of the given length with bytes derived from the seed, and returns its path.
        /// </summary>
        public string HostFile(string name, int length, int seed)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            string path = PathOf(name);
            // Names may include subfolders, such as "src/contig.bin".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Runs a tool; a missing tool or a failure fails the test.
        /// </summary>
        public static string Run(string tool, params string[] args)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            // Set for mtools so its checks do not stop commands run on the images.
            info.Environment["MTOOLS_SKIP_CHECK"] = "1";
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(tool + " " + string.Join(" ", args) + " failed: " + error);
                return output;
            }
        }

        /// <summary>
        /// Reads a whole data stream.
        /// </summary>
        public static byte[] ReadAll(ILinearSpace space)
        {
            var buffer = new Segment((long)space.Size);
            // A zero-length stream skips the read and yields an empty array.
            if (space.Size > 0)
                space.ReadData(0, (uint)space.Size, buffer);
            return Helper.CopyBytesFromSegment(buffer);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
