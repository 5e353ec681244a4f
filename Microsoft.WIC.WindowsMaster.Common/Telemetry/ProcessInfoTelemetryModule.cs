using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Microsoft.WIC.WindowsMaster.Common.Telemetry
{
    /// <summary>
    /// Once a day reports, per recognized product, the longest uptime in minutes among its running
    /// processes.
    /// </summary>
    public class ProcessInfoTelemetryModule : ITelemetryModule, IDisposable
    {
        private Timer timer;
        private TelemetryClient _client;

        public void Initialize(TelemetryConfiguration configuration)
        {
            // Guards against a second Initialize creating a second client and timer.
            if (_client != null)
            {
                return;
            }

            _client = new TelemetryClient(configuration);

            // One day in milliseconds, 86,400,000.
            timer = new Timer(TimeSpan.FromDays(1).TotalMilliseconds);
            timer.Elapsed += CollectProcessInformation;
            timer.AutoReset = true;

            // The first collection runs at once in the background; the timer starts only after it,
            // so the next run is a day later.
            _ = Task.Run(() =>
            {
                CollectProcessInformation(null!, null!);
                timer.Enabled = true;
            });
        }

        void CollectProcessInformation(object sender, ElapsedEventArgs e)
        {
            try
            {
                var now = DateTime.Now;
                var processInfos = Process.GetProcesses()
                  .Select(p =>
                  {
                      try
                      {
                          using (p)
                          {
                              // Session 0 holds services, so only processes in user sessions are
                              // counted.
                              if (p.SessionId > 0)
                              {
                                  // MainModule throws for protected or other-bitness processes;
                                  // the catch below drops those processes.
                                  var productName = ProcessNameToType(p.MainModule?.FileVersionInfo?.FileDescription);
                                  // Uptime is truncated to whole minutes, so 90.7 minutes counts
                                  // as 90.
                                  var duration = now.Subtract(p.StartTime);
                                  return
                                  (
                                      ProductName: productName,
                                      Duration: (int)duration.TotalMinutes
                                  );
                              }
                          }
                      }
                      catch
                      {
                          // Ignore exceptions
                      }

                      // A null product marks the process to be filtered out.
                      return
                      (
                         ProductName: default(string)!,
                         Duration: 0
                      );
                  })
                  .Where(x => x.ProductName != default)
                  .ToLookup(x => x.ProductName, x => x.Duration)
                  .ToDictionary(x => x.Key, x => x.Max(y => y).ToString());

                _client.TrackEvent("WM_COMMON_ProcessOfInterest", processInfos);
            }
            catch
            {
            }
        }

        string ProcessNameToType(string processName)
        {
            if (string.IsNullOrEmpty(processName))
            {
                return default!;
            }

            // Matches are by prefix of the file description, ignoring case; the first match in
            // this order wins.
            if (NameMatch(processName, "联想浏览器") || NameMatch(processName, "SLBrowser"))
            {
                return "LenovoBrowser";
            }

            if (NameMatch(processName, "联想电脑管家"))
            {
                return "LenovoPCManager";
            }

            if (NameMatch(processName, "360安全浏览器"))
            {
                return "360Browser";
            }

            if (NameMatch(processName, "360安全卫士"))
            {
                return "360PCManager";
            }

            if (NameMatch(processName, "QQBrowser"))
            {
                return "TencentBrowser";
            }

            if (NameMatch(processName, "腾讯电脑管家"))
            {
                return "TencentPCManager";
            }

            if (NameMatch(processName, "火绒安全软件"))
            {
                return "HuorongPCManager";
            }

            if (NameMatch(processName, "2345安全"))
            {
                return "2345PCManager";
            }

            if (NameMatch(processName, "Google Chrome"))
            {
                return "ChromeBrowser";
            }

            if (NameMatch(processName, "Microsoft Edge"))
            {
                return "EdgeBrowser";
            }

            return default!;
        }

        bool NameMatch(string name, string prefix)
        {
            return name.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase);
        }

        public void Dispose()
        {
            // Throws NullReferenceException if Initialize never ran, because the timer is then
            // null.
            timer.Enabled = false;
            timer.Dispose();
        }
    }
}
