/*
 * Looks up keys in the key=value lines of /etc/os-release: NAME for the name, VERSION for the
 * edition and VERSION_ID for the service pack, each falling back when the file or the key is
 * absent.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.OSVersionInfo
{
    /// <summary>
    /// OS name, edition and version from the system's os-release file, or the runtime's OS description where there is none.
    /// </summary>
    internal static class OSInfoFromKernel32
    {
        const string OS_RELEASE_FILE = "/etc/os-release";

        internal static string GetOSName()
        {
            string name = ReadOsRelease("NAME");
            return String.IsNullOrEmpty(name) ? RuntimeInformation.OSDescription : name;
        }

        internal static string GetOSEdition()
        {
            string edition = ReadOsRelease("VERSION");
            return String.IsNullOrEmpty(edition) ? "" : edition;
        }

        internal static string GetOSServicePack()
        {
            // An absent file or key gives an empty string here, never null.
            return ReadOsRelease("VERSION_ID") ?? "";
        }

        static string ReadOsRelease(string key)
        {
            if (!System.IO.File.Exists(OS_RELEASE_FILE))
                return null;

            foreach (string line in System.IO.File.ReadAllLines(OS_RELEASE_FILE))
            {
                // The '=' keeps a VERSION lookup from matching VERSION_ID lines; the first match
                // wins and enclosing quotes are trimmed, so NAME="Ubuntu" gives Ubuntu.
                if (line.StartsWith(key + "="))
                    return line.Substring(key.Length + 1).Trim('"');
            }
            return null;
        }
    }
}
