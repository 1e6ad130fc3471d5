using System.Runtime.InteropServices;

namespace Common.OSVersionInfo
{
    /// <summary>
    /// The operating system's description as the runtime reads it from the system (WMI's Win32_OperatingSystem on Windows).
    /// </summary>
    internal static class OSInfoFromWMI
    {
        internal static string NameAndEdition
        {
            get { return RuntimeInformation.OSDescription; }
        }

        internal static string ServicePack
        {
            get { return OSInfoFromKernel32.GetOSServicePack(); }
        }
    }
}
