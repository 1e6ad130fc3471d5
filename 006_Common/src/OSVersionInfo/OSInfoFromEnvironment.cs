using System;

namespace Common.OSVersionInfo
{
    /// <summary>
    /// OS name and service pack from Environment.OSVersion.
    /// </summary>
    internal static class OSInfoFromEnvironment
    {
        internal static string GetOSName()
        {
            return Environment.OSVersion.Platform.ToString();
        }

        internal static string GetOSServicePack()
        {
            return Environment.OSVersion.ServicePack;
        }
    }
}
