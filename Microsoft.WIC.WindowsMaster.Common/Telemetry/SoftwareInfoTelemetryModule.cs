/*
 * Sends a one-time report of installed programs through Application Insights. Initialize creates
 * the client and a one-shot timer. When the timer fires, the handler reads the machine-wide
 * Uninstall registry keys (plus the 32-bit view on 64-bit Windows) and builds a map of program
 * name to install date and another of program name to folder size. It adds the sizes of several
 * shared folders as one encoded string, then sends two events and flushes. Dispose uses the timer
 * that only Initialize creates.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;

namespace Microsoft.WIC.WindowsMaster.Common.Telemetry
{

    public class SoftwareInfoTelemetryModule : ITelemetryModule, IDisposable
    {
        private class SoftwareInfo
        {
            public string name;
            public long size;
            public string installLocation;
            public string installDate;

            public SoftwareInfo(RegistryKey regKey)
            {
                name = (string)regKey.GetValue(displayNameStr, regKey.Name.Split('\\')[^1]);
                installLocation = (string)regKey.GetValue(installLocationStr, string.Empty);
                installDate = (string)regKey.GetValue(installDateStr, string.Empty);
            }

            /// <summary>
            /// Size stays -1 when no install folder is recorded or the folder no longer exists,
            /// which keeps it distinct from a real empty folder of size 0.
            /// </summary>
            public void BuildSize()
            {
                size = (installLocation != string.Empty && Directory.Exists(installLocation)) ? SoftwareInfoHelper.CalcDirSize(new(installLocation)) : -1;
            }

            private static string displayNameStr = "DisplayName";
            private static string installLocationStr = "InstallLocation";
            private static string installDateStr = "InstallDate";
        }

        private static class SoftwareInfoHelper
        {
            /// <summary>
            /// Sums the length of every file under the folder, recursing into subfolders and
            /// skipping inaccessible ones. Any exception during enumeration discards the partial
            /// sum and yields 0, because size is assigned only after Sum completes.
            /// </summary>
            public static long CalcDirSize(DirectoryInfo info)
            {
                long size = 0;
                try
                {
                    size = info.EnumerateFiles("*", enumOptions).Sum(file => file.Length);
                }
                catch
                {
                }
                return size;
            }

            /// <summary>
            /// Puts a backslash before double quotes, single quotes and backslashes, so a path such
            /// as C:\x becomes C:\\x inside EncodeMap's quoted output.
            /// </summary>
            private static string EncodeString(string str)
            {
                StringBuilder sb = new();

                foreach (char ch in str)
                {
                    switch (ch)
                    {
                        case '\"':
                        case '\'':
                        case '\\':
                            sb.Append('\\');
                            break;
                    }
                    sb.Append(ch);
                }

                return sb.ToString();
            }

            /// <summary>
            /// Writes a JSON-style object in which every value is quoted and escaped, but keys are
            /// written as they are. The start flag puts a comma before each pair except the first,
            /// and an empty map gives {}.
            /// </summary>
            public static string EncodeMap(Dictionary<string, string> map)
            {
                StringBuilder sb = new();

                sb.Append('{');

                bool start = true;
                foreach (KeyValuePair<string, string> pair in map)
                {
                    if (!start)
                    {
                        sb.Append(',');
                    }
                    else
                    {
                        start = false;
                    }

                    sb.Append('"');
                    sb.Append(pair.Key);
                    sb.Append("\":\"");
                    sb.Append(EncodeString(pair.Value));
                    sb.Append('"');
                }

                sb.Append('}');

                return sb.ToString();
            }

            /// <summary>
            /// Paths are resolved once, when the helper is first used. A folder that does not exist
            /// on this system is dropped by the Directory.Exists check in the handler.
            /// </summary>
            public static KeyValuePair<Environment.SpecialFolder, string>[] commonCacheDir =
            {
                new(Environment.SpecialFolder.ApplicationData, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)),
                new(Environment.SpecialFolder.LocalApplicationData, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
                new(Environment.SpecialFolder.CommonApplicationData, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)),
                new(Environment.SpecialFolder.CommonProgramFiles, Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)),
                new(Environment.SpecialFolder.CommonProgramFilesX86, Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86))
            };

            /// <summary>
            /// Setting AttributesToSkip to None makes hidden and system files count too, since the
            /// default skips them.
            /// </summary>
            public static EnumerationOptions enumOptions = new()
            {
                AttributesToSkip = FileAttributes.None,
                IgnoreInaccessible = true,
                RecurseSubdirectories = true
            };
        }

        internal bool IsInitialized
        {
            get;
            private set;
        }

        /// <summary>
        /// Repeated calls do nothing once initialized. Because AutoReset is false, the timer fires
        /// only once, 300000 ms (five minutes) after this call.
        /// </summary>
        public void Initialize(TelemetryConfiguration configuration)
        {
            if (!IsInitialized)
            {
                client = new(configuration);
                timer = new(300000);
                timer.Elapsed += CollectSoftwareInformation;
                timer.AutoReset = false;
                timer.Enabled = true;
                IsInitialized = true;
            }
        }

        private void CollectSoftwareInformation(object sender, ElapsedEventArgs e)
        {
            List<KeyValuePair<RegistryKey, string>> queryPath = new()
            {
                new(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
            };

            // On 64-bit Windows, 32-bit programs register under WOW6432Node, so both views are
            // read.
            if (Environment.Is64BitOperatingSystem)
            {
                queryPath.Add(new(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"));
            }

            Dictionary<string, string> sizeMap = new();
            Dictionary<string, string> installDateMap = new();

            foreach (var pair in queryPath)
            {
                using var uninstallKey = pair.Key.OpenSubKey(pair.Value);

                if (uninstallKey != null)
                {
                    foreach (string name in uninstallKey.GetSubKeyNames())
                    {
                        using var programKey = uninstallKey.OpenSubKey(name);
                        SoftwareInfo info = new(programKey);

                        // TryAdd keeps the first entry seen for a name. A program listed in both
                        // registry views, or two entries sharing a display name, is therefore
                        // reported once with the first entry's data.
                        installDateMap.TryAdd(info.name, info.installDate);
                        info.BuildSize();
                        sizeMap.TryAdd(info.name, info.size.ToString());
                    }
                }
            }

            Dictionary<string, string> cacheMap = new();

            foreach (var item in SoftwareInfoHelper.commonCacheDir)
            {
                if (Directory.Exists(item.Value))
                {
                    cacheMap.TryAdd(item.Key.ToString(), SoftwareInfoHelper.CalcDirSize(new(item.Value)).ToString());
                }
            }

            // The folder sizes travel as a single encoded string under a reserved key, for example
            // {"ApplicationData":"1024"}, because event properties are string-to-string.
            sizeMap.TryAdd("__CACHE_SIZE__", SoftwareInfoHelper.EncodeMap(cacheMap));

            client.TrackEvent("SoftwareCacheInfo", sizeMap);
            client.TrackEvent("SoftwareInstallDateInfo", installDateMap);
            // Sends the buffered events right away instead of waiting for the channel's next send.
            client.Flush();
        }

        public void Dispose()
        {
            // Cancels the pending collection if the timer has not fired yet.
            timer.Enabled = false;
            timer.Dispose();
        }

        private Timer timer;
        private TelemetryClient client;
    }
}
