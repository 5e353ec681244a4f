/*
 * Tests for the registry helper, the startup prechecks, the user profile file and the telemetry
 * modules. The registry tests write under keys named with a GUID, and the telemetry test writes
 * uninstall entries that the software module then reads back from the same hive. The startup and
 * profile tests change state that the whole process shares: the default Ioc provider, which can be
 * configured only once, and the preferences file under local app data.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.WIC.WindowsMaster.Common.Extensions;
using Microsoft.WIC.WindowsMaster.Common.Interfaces;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Microsoft.WIC.WindowsMaster.Common.Telemetry;
using Microsoft.Win32;
using Xunit;

namespace Microsoft.WIC.WindowsMaster.Common.Tests
{
    public class RegistryHelperTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a key with a fresh
        /// GUID and sees no values from the others.
        /// </summary>
        readonly RegistryHelper _helper = new(RegistryHive.CurrentUser, @"SOFTWARE\WindowsMaster\Tests\" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Neither accessor passes a name, yet the tests read the value back under nameof(Counter).
        /// This shows the helper takes the calling property's name as the value name, with 7 as the
        /// default when the value is absent.
        /// </summary>
        int Counter { get => _helper.GetPropertySafe(7); set => _helper.SetPropertySafe(value); }

        [Fact]
        public void StoresTypedValuesUnderTheKey()
        {
            Assert.True(_helper.IsOpened);
            // KeyName holds the full hive name and then the subkey path.
            Assert.StartsWith(@"HKEY_CURRENT_USER\SOFTWARE\WindowsMaster\Tests\", _helper.KeyName);
            // No value by that name exists yet, so the default 5 comes back.
            Assert.Equal(5, _helper.Get("Missing", 5));

            Assert.True(_helper.Set("Name", RegistryValueKind.String, "wm"));
            Assert.True(_helper.SetProperty(new[] { "a", "b" }, RegistryValueKind.MultiString, "List"));
            _helper.Flush();

            Assert.Equal("wm", _helper.Get<string>("Name"));
            // The MultiString array comes back element for element under the explicit name "List".
            Assert.Equal(new[] { "a", "b" }, _helper.GetProperty<string[]>(null!, "List"));
            // The writes above leave the helper dirty.
            Assert.True(_helper.IsDirty);
        }

        [Fact]
        public void PropertyNamedValuesPickTheirKindFromTheType()
        {
            // Trace: the value is absent, so the read gives 7; the write of 9 comes back as int 9;
            // and 8L, as a long, is stored with a 64-bit kind, so it comes back as long 8.
            Assert.Equal(7, Counter);
            Counter = 9;
            Assert.Equal(9, _helper.Get<int>(nameof(Counter)));
            Assert.True(_helper.SetPropertySafe(8L, "Big"));
            Assert.Equal(8L, _helper.Get<long>("Big"));
        }

        [Fact]
        public void ValueOfAnotherTypeThrowsAndTheSafeReadDeletesIt()
        {
            _helper.Set(nameof(Counter), RegistryValueKind.String, "text");

            // A string stored where an int is read makes the plain Get throw rather than convert.
            Assert.Throws<InvalidCastException>(() => _helper.Get<int>(nameof(Counter)));
            // The safe getter gives the default 7 instead of throwing, and the next line shows it
            // also deleted the value, so a later read returns that call's own default "gone".
            Assert.Equal(7, Counter);
            Assert.Equal("gone", _helper.Get(nameof(Counter), "gone"));
        }

        [Fact]
        public void SafeWritesReportFailureAndUnmappedTypesThrow()
        {
            // The false argument opens the key read-only, so the write fails, and the safe setter
            // reports that as false instead of throwing.
            var readOnly = new RegistryHelper(RegistryHive.CurrentUser, @"SOFTWARE\WindowsMaster\Tests", false);

            Assert.False(readOnly.SetPropertySafe(1, RegistryValueKind.DWord, "X"));
            // "abc" can't be converted to a DWord; the failure again comes back as false.
            Assert.False(_helper.SetPropertySafe("abc", RegistryValueKind.DWord, "X"));
            // A bool maps to no value kind, so even the safe setter throws; ThrowsAny accepts any
            // exception type.
            Assert.ThrowsAny<Exception>(() => _helper.SetPropertySafe(true, "Flag"));
        }
    }

    public class StartupTests
    {
        class Check : IPrecheckable
        {
            readonly bool _result;
            /// <summary>
            /// Counts the calls so the test can see which prechecks ran.
            /// </summary>
            public int Calls;
            public Check(bool result) => _result = result;
            public bool Precheck() { Calls++; return _result; }
        }

        class ServiceProvider : IServiceProvider
        {
            public object[] Checks = Array.Empty<object>();
            /// <summary>
            /// Reads Checks on every request, so replacing the array changes what the next
            /// Initialize sees; other service types give null.
            /// </summary>
            public object? GetService(Type type) => type == typeof(System.Collections.Generic.IEnumerable<IPrecheckable>) ? Checks.Cast<IPrecheckable>() : null;
        }

        [Fact]
        public void InitializeRunsPrechecksAndStopsAtTheFirstFailure()
        {
            var first = new Check(true);
            var failing = new Check(false);
            var last = new Check(true);
            var provider = new ServiceProvider { Checks = new object[] { first, last } };
            // Ioc.Default throws if it is configured twice, so the test configures it once and
            // later swaps provider.Checks instead.
            Ioc.Default.ConfigureServices(provider);
            var startup = new CommonStartup();

            Assert.True(startup.Initialize());

            provider.Checks = new object[] { first, failing, last };
            Assert.False(startup.Initialize());
            // Trace: first runs in both calls (2), failing runs once (1), and last runs only in
            // the first call (1), because the second call stops at failing.
            Assert.Equal((2, 1, 1), (first.Calls, failing.Calls, last.Calls));
        }
    }

    public class UserProfileServiceTests
    {
        [Fact]
        public void FirstRunWritesDefaultsAndLaterRunsReadBackUpdates()
        {
            var file = Path.Combine(CommonExtensions.GetLocalAppDataPath(), "Preferences.json");
            // File.Delete does not throw when the file is absent. Removing the file makes the next
            // Initialize take the first-run path and write the defaults.
            File.Delete(file);

            var first = new UserProfileService(NullLogger<UserProfileService>.Instance);
            Assert.True(first.Initialize());
            Assert.True(File.Exists(file));
            Assert.True(first.Get<Settings>()!.AutoUpdate);
            Assert.Empty(first.Get<AntiHackSettings>()!.AntiHackRuleSets);

            // The second service reads these values back, which shows AddOrUpdate writes them to
            // the file.
            first.AddOrUpdate(new Settings { AutoUpdate = false, Privacy = "accepted" });

            var second = new UserProfileService(NullLogger<UserProfileService>.Instance);
            second.Reload();
            Assert.False(second.Get<Settings>()!.AutoUpdate);
            Assert.Equal("accepted", second.Get<Settings>()!.Privacy);
            // A type that was never stored gives null.
            Assert.Null(second.Get<CommandLineOptions>());

            var saved = File.ReadAllText(file);
            // Replace matches only the indented form, with a space after the colon, so the test
            // relies on the file being saved in that form; a non-boolean AutoUpdate then makes
            // Reload return false instead of throwing.
            File.WriteAllText(file, saved.Replace("\"AutoUpdate\": false", "\"AutoUpdate\": \"maybe\""));
            Assert.False(new UserProfileService(NullLogger<UserProfileService>.Instance).Reload());
        }
    }

    public class TelemetryTests
    {
        [Fact]
        public void ProcessModuleReportsProcessesOfInterest()
        {
            using var module = new ProcessInfoTelemetryModule();
            // The module sends its event on its own schedule, so the test polls for up to 30
            // seconds; SpinUntil returns false on timeout, which fails the assert.
            module.Initialize(CapturingChannel.Configure(out var channel));

            Assert.True(SpinWait.SpinUntil(() => channel.Event("WM_COMMON_ProcessOfInterest") != null, TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void SoftwareModuleReportsUninstallEntriesAndCacheSizes()
        {
            var uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Ten zero bytes give the folder a known size of 10.
            File.WriteAllBytes(Path.Combine(folder, "app.bin"), new byte[10]);
            var app = new RegistryHelper(RegistryHive.LocalMachine, uninstall + "WmTestApp");
            app.Set("DisplayName", RegistryValueKind.String, "WM Test App");
            app.Set("InstallLocation", RegistryValueKind.String, folder);
            app.Set("InstallDate", RegistryValueKind.String, "20261224");
            // Building the helper alone is enough to create this key, which has no DisplayName;
            // the later assert on "{WmNoName}" needs the key to exist.
            new RegistryHelper(RegistryHive.LocalMachine, uninstall + "{WmNoName}");

            using var module = new SoftwareInfoTelemetryModule();
            module.Initialize(CapturingChannel.Configure(out var channel));
            // The non-public method is called through reflection with two null arguments, so
            // collection runs at once instead of waiting for the module.
            typeof(SoftwareInfoTelemetryModule).GetMethod("CollectSoftwareInformation", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(module, new object?[] { null, null });

            var sizes = channel.Event("SoftwareCacheInfo")!.Properties;
            // An entry with a DisplayName is keyed by that name and reports its folder's size in
            // bytes; an entry without one is keyed by its key name and reports -1.
            Assert.Equal("10", sizes["WM Test App"]);
            Assert.Equal("-1", sizes["{WmNoName}"]);
            Assert.Contains("\"LocalApplicationData\":\"", sizes["__CACHE_SIZE__"]);
            // The install date is reported as the text that was stored.
            Assert.Equal("20261224", channel.Event("SoftwareInstallDateInfo")!.Properties["WM Test App"]);
        }
    }
}
