// Stand-in for JCS.OSVersionInfo of the outside JCS library (not served): the four members MileFen reads,
// taken from Environment.OSVersion.
using System;

namespace JCS
{
    public static class OSVersionInfo
    {
        public static string Name { get { return Environment.OSVersion.Platform.ToString(); } }
        public static string Edition { get { return Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"; } }
        public static string ServicePack { get { return Environment.OSVersion.ServicePack; } }
        public static string VersionString { get { return Environment.OSVersion.Version.ToString(); } }
    }
}
