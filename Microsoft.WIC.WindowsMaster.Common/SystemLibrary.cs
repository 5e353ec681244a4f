using Microsoft.WIC.WindowsMaster.Common.Extensions;
using System;

namespace Microsoft.WIC.WindowsMaster.Common
{
    public static class SystemLibrary
    {
        /// <summary>
        /// Platform name such as "Win32NT"; it is the fallback result when no mapping matches.
        /// </summary>
        public static string OSPlatform => Environment.OSVersion.Platform.ToString();
        public static Version OSVersion => Environment.OSVersion.Version;
        public static string OSVersionString => Environment.OSVersion.VersionString;
        public static string OSName => GetMappedOSName();

        public static string GetMappedOSName()
        {
            if (OSPlatform == "Win32Windows")
            {
                // 9x family is told apart by minor version: 0, 10 and 90.
                switch (OSVersion.Minor)
                {
                    case 0:
                        return "Windows 95";
                    case 10:
                        return "Windows 98";
                    case 90:
                        return "Windows Me";
                }
            }
            else if (OSPlatform == "Win32NT")
            {
                // Any other major version falls through to the platform name.
                switch (OSVersion.Major)
                {
                    case 3:
                        return "Windows NT 3.51";
                    case 4:
                        return "Windows NT 4.0";
                    case 5:
                        return OSVersion.Minor == 0 ? "Windows 2000" : "Windows XP";
                    case 6:
                        // Without an application manifest declaring newer support, later Windows
                        // versions report 6.2, so they show as "Windows 8".
                        if (OSVersion.Minor == 0) return "Windows Vista";
                        else if (OSVersion.Minor == 1) return "Windows 7";
                        else if (OSVersion.Minor == 2) return "Windows 8";
                        else return "Windows 8.1";
                    case 10:
                        // Windows 11 also reports major version 10.
                        return "Windows 10";
                }
            }
            return OSPlatform;
        }
    }
}
