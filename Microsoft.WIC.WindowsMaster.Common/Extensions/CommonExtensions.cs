using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.ApplicationInsights;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.WIC.WindowsMaster.Common.Extensions
{
    public static class CommonExtensions
    {
        const string APP_DATA_FOLDER = "WindowsMaster";
        const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        /// <summary>
        /// The program's folder under local app data; it is created when missing.
        /// </summary>
        public static string GetLocalAppDataPath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), APP_DATA_FOLDER);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The folder of the running program.
        /// </summary>
        public static string GetAppPath() => AppContext.BaseDirectory;

        /// <summary>
        /// The file version of the Windows App SDK runtime loaded in this process, or empty when none is loaded.
        /// </summary>
        public static string GetAppSdkVersion()
        {
            using var process = Process.GetCurrentProcess();
            return process.Modules.Cast<ProcessModule>()
                .FirstOrDefault(m => string.Equals(m.ModuleName, "Microsoft.WindowsAppRuntime.dll", StringComparison.OrdinalIgnoreCase))
                ?.FileVersionInfo.FileVersion ?? string.Empty;
        }

        /// <summary>
        /// Whether this process runs with a package identity.
        /// </summary>
        public static bool IsAppPackaged()
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
        }

        /// <summary>
        /// The processes of that name in the given session, or in the current session when it is null.
        /// </summary>
        public static IEnumerable<Process> GetProcessesByNameAndSession(string name, int? session)
        {
            using var current = Process.GetCurrentProcess();
            var sessionId = session ?? current.SessionId;
            return Process.GetProcessesByName(name).Where(p => p.SessionId == sessionId).ToList();
        }

        /// <summary>
        /// The registered singletons that implement T.
        /// </summary>
        public static IEnumerable<T> GetSingletons<T>(this Ioc ioc)
        {
            return (ioc.GetService(typeof(IEnumerable<T>)) as IEnumerable<T>) ?? Enumerable.Empty<T>();
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Sends an event whose properties are given as name, value, name, value...
        /// </summary>
        public static void TrackEvent(this TelemetryClient client, string eventName, string[] properties)
        {
            client.TrackEvent(eventName, ToProperties(properties));
        }

        /// <summary>
        /// Sends an exception whose properties are given as name, value, name, value...
        /// </summary>
        public static void TrackException(this TelemetryClient client, Exception exception, string[] properties)
        {
            client.TrackException(exception, ToProperties(properties));
        }

        static Dictionary<string, string> ToProperties(string[] properties)
        {
            var result = new Dictionary<string, string>();
            for (int i = 0; i + 1 < properties.Length; i += 2)
            {
                result[properties[i]] = properties[i + 1];
            }
            return result;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);
    }
}
