using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.WIC.WindowsMaster.Common.Extensions;
using Microsoft.WIC.WindowsMaster.Common.Interfaces;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.WIC.WindowsMaster.Common
{
    public class CommonStartup : IInitializable
    {
        public static string AppPath;

        static CommonStartup()
        {
            // Fixed once per process; it is the directory of this library's assembly and is used
            // as the working directory for elevated launches.
            AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        }

        public bool Initialize()
        {
            return PreCheck();
        }

        bool PreCheck()
        {
            // All stops at the first precheck that fails, so later ones do not run.
            return Ioc.Default.GetSingletons<IPrecheckable>().All(x => x.Precheck());
        }

        public static int RunWithElevation(string filename, string arguments)
        {
            // The "runas" verb needs UseShellExecute; with shell execute the redirect flags have
            // no effect. Declining the elevation prompt throws Win32Exception here, outside the
            // try.
            var proc = Process.Start(new ProcessStartInfo { 
                FileName = filename,
                Verb = "runas",
                UseShellExecute = true,
                RedirectStandardError = false,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
                Arguments = arguments,
                WorkingDirectory = AppPath
            })!;

            try
            {
                // Blocks the caller until the elevated process ends.
                proc.WaitForExit();
                return proc.ExitCode;
            }
            finally
            {
                proc?.Dispose();
            }
        }

        bool CheckApplicationKey()
        {
            try
            {
                // Opening HKLM as writable normally needs elevation, so any failure returns false.
                _appRegistryHelper =
                    new RegistryHelper(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\WindowsMaster\", true);
                if (!_appRegistryHelper.IsOpened)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        RegistryHelper? _appRegistryHelper;
    }
}
