/*
 * Exposes operating-system facts as static read-only properties and assembles them into a short
 * text report. Each string property caches its value in a private static field. While that field
 * is null or empty, the property asks several sources in a fixed order (WMI, kernel32 and the
 * Environment class, depending on the property) and keeps the first non-empty answer. Bits and the
 * version numbers are read from Environment on each access and are not cached.
 */
using System;
using System.Text;

namespace Common.OSVersionInfo
{
    /// <summary>
    /// Represents OS version information
    /// </summary>
    public static class OSVersionInfo
    {
        #region Private variables
       
        static string __Edition;
        static string __Name;
        static string __NameAndEdition;
        static string __ServicePack;

        #endregion


        #region Public properties

        /// <summary>
        /// 32 or 64
        /// </summary>
        public static int Bits
        {
            get
            {
                // Reports the operating system's width, not the current process's, so a 32-bit
                // process on a 64-bit system returns 64.
                if (!Environment.Is64BitOperatingSystem)
                    return 32;
                else
                    return 64;
            }
        }


        /// <summary>
        /// Operating System Edition (Ultimate, Home, ...)
        /// </summary>
        public static string Edition
        {
            get
            {
                // An empty result is not cached, so the kernel32 query is repeated on every access
                // until it returns text.
                if (String.IsNullOrEmpty(__Edition))
                    __Edition = OSInfoFromKernel32.GetOSEdition();

                return __Edition;
            }
        }


        /// <summary>
        /// Operating System Name (Windows 7, Windows XP, ...)
        /// </summary>
        public static string Name
        {
            get
            {
                if (String.IsNullOrEmpty(__Name))
                    __Name = OSInfoFromKernel32.GetOSName();

                //Kernel32 method may not work...
                if (String.IsNullOrEmpty(__Name))
                    __Name = OSInfoFromEnvironment.GetOSName();

                return __Name;
            }
        }


        /// <summary>
        /// Read only string of Name and Edition concatenated, i.e. "Windows 7 Ultimate"
        /// </summary>
        public static string NameAndEdition
        {
            get
            {
                if (String.IsNullOrEmpty(__NameAndEdition))
                {
                    // The WMI string is preferred. Only if it is empty is the value built from
                    // Name and Edition, which may trigger their own lookups.
                    __NameAndEdition = OSInfoFromWMI.NameAndEdition;

                    if (String.IsNullOrEmpty(__NameAndEdition))
                        __NameAndEdition = String.Format("{0} {1}", Name, Edition);
                }

                return __NameAndEdition;
            }
        }


        /// <summary>
        /// Service pack short name, i.e. "SP1"
        /// </summary>
        public static string ServicePack
        {
            get
            {
                // Sources are tried in the order WMI, kernel32, then Environment. Because the
                // checks run on every access, a value that is still empty repeats all three
                // queries the next time.
                if (String.IsNullOrEmpty(__ServicePack))
                    __ServicePack = OSInfoFromWMI.ServicePack;

                if (String.IsNullOrEmpty(__ServicePack))
                    __ServicePack = OSInfoFromKernel32.GetOSServicePack();

                if (String.IsNullOrEmpty(__ServicePack))
                    __ServicePack = OSInfoFromEnvironment.GetOSServicePack();

                return __ServicePack;
            }
        }


        /// <summary>
        /// Read-only string of the version number
        /// </summary>
        public static string VersionString
        {
            get
            {
                return Environment.OSVersion.Version.ToString();
            }
        }


        public static Version Version 
        {
            get
            {
                return Environment.OSVersion.Version;
            }
        }
        

        public static int MajorVersion
        {
            get
            {
                return Environment.OSVersion.Version.Major;
            }
        }


        public static int MinorVersion
        {
            get
            {
                return Environment.OSVersion.Version.Minor;
            }
        }

        public static int RevisionVersion
        {
            get
            {
                return Environment.OSVersion.Version.Revision;
            }
        }

        public static int Build
        {
            get
            {
                return Environment.OSVersion.Version.Build;
            }
        }

        #endregion



        #region Public Methods
        /// <summary>
        /// Get the report of all information
        /// </summary>
        /// <returns>The string report</returns>
        public static string GetOSInfoReport()
        {
            StringBuilder builder = new StringBuilder(string.Empty);
            // Produces two newline-terminated lines. The first gives the bit width,
            // NameAndEdition, the major.minor version and the build number; the second gives the
            // service pack. Reading NameAndEdition and ServicePack here may run their lookups for
            // the first time.
            builder.AppendFormat("{0}-bits {1} Version {2}.{3} (Build: {4})\n", Bits, NameAndEdition, MajorVersion, MinorVersion, Build);
            builder.AppendFormat("Service Pack: {0}\n", ServicePack);
            return builder.ToString();
        }

        #endregion
    }
}
