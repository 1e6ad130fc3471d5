/*
 * Strips every character listed by Path.GetInvalidFileNameChars or Path.GetInvalidPathChars from a
 * name and keeps the rest in order; a name made only of such characters becomes empty.
 */
using System;
using System.IO;

namespace NetFSTools.HFS.Utils
{
    public class TrimIllegalCharacters
    {
        public static string Trim(string origName)
        {
            string name = origName;
            char[] ill_chars = Path.GetInvalidFileNameChars();
            char[] ill_path_chars = Path.GetInvalidPathChars();

            foreach (char chr in ill_chars)
                name = name.Replace(chr.ToString(), "");

            foreach (char chr in ill_path_chars)
                name = name.Replace(chr.ToString(), "");

            return name;
        }
    }
}
