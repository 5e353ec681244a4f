/*
 * Test setup shared by all the test files. A module initializer points local app data at a new
 * temporary folder before any test code runs, and CapturingChannel keeps what the telemetry
 * modules send so tests can look it up.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Microsoft.WIC.WindowsMaster.Common.Tests
{
    static class TestEnvironment
    {
        /// <summary>
        /// Local app data (XDG_DATA_HOME off Windows) points at a fresh temporary folder.
        /// </summary>
        [ModuleInitializer]
        internal static void PointLocalAppDataAtTemp()
        {
            // The GUID gives each run an empty folder, so no preferences file is left over from an
            // earlier run.
            var folder = Path.Combine(Path.GetTempPath(), "wm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The runtime reads XDG_DATA_HOME for LocalApplicationData only on Unix-like systems.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }
    }

    /// <summary>
    /// Keeps every telemetry item sent through a test's TelemetryConfiguration.
    /// </summary>
    sealed class CapturingChannel : ITelemetryChannel
    {
        /// <summary>
        /// A concurrent queue, because modules may send from other threads while a test reads the
        /// queue.
        /// </summary>
        public readonly ConcurrentQueue<ITelemetry> Items = new();

        public static TelemetryConfiguration Configure(out CapturingChannel channel)
        {
            channel = new CapturingChannel();
            // Setting the channel replaces the default one, so items stay in Items.
            return new TelemetryConfiguration { ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000000", TelemetryChannel = channel };
        }

        /// <summary>
        /// Gives the first event with that name, or null, which the polling test treats as not yet
        /// sent.
        /// </summary>
        public EventTelemetry? Event(string name) => Items.OfType<EventTelemetry>().FirstOrDefault(e => e.Name == name);

        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; } = "";
        public void Send(ITelemetry item) => Items.Enqueue(item);
        public void Flush() { }
        public void Dispose() { }
    }
}
