/*
 * Unit tests for the library's plainer pieces: command-line parsing, file reading, the settings
 * and rule models, the update messages and the system helpers. Each test builds the object under
 * test itself and checks its results with xUnit asserts. The file tests work on temporary files,
 * and the messenger test uses its own messenger instance, so none of these tests depends on
 * another having run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.WIC.WindowsMaster.Common.Messages;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Xunit;

namespace Microsoft.WIC.WindowsMaster.Common.Tests
{
    public class CommandLineOptionsTests
    {
        [Fact]
        public void ParsesNamedValuesAndFlags()
        {
            // The first argument holds three '=' signs, and the expected value shows the name ends
            // at the first one. The valueless "--silent" is stored as "True", and "plain", lacking
            // the "--" prefix, is not stored, which leaves two options and makes GetOption return
            // the fallback.
            var options = new CommandLineOptions(new[] { "--service=127.0.0.1:5000=x", "--silent", "plain" });

            Assert.Equal("127.0.0.1:5000=x", options.GetOption("service"));
            Assert.Equal("True", options.GetOption("silent"));
            Assert.Equal("fallback", options.GetOption("plain", "fallback"));
            Assert.Equal(2, options.Options.Count);
        }

        /// <summary>
        /// The cases show an empty value reads as true, case is ignored ("TRUE"), "false" reads as
        /// false, a value that is neither ("maybe") gives the default, and an option that is absent
        /// ("--b" against "a") also gives the default.
        /// </summary>
        [Theory]
        [InlineData("--a=", false, true)]
        [InlineData("--a=TRUE", false, true)]
        [InlineData("--a=false", true, false)]
        [InlineData("--a=maybe", true, true)]
        [InlineData("--b", true, true)]
        public void CheckOptionReadsTrueFalseOrFallsBack(string argument, bool defaultValue, bool expected)
        {
            Assert.Equal(expected, new CommandLineOptions(new[] { argument }).CheckOption("a", defaultValue));
        }

        [Fact]
        public void RepeatedOptionThrows()
        {
            // A repeated name fails in the constructor, even though the two values differ.
            Assert.Throws<ArgumentException>(() => new CommandLineOptions(new[] { "--a=1", "--a=2" }));
        }
    }

    public class FileServiceTests
    {
        /// <summary>
        /// Its property names match the JSON keys that the test writes, so the typed read fills
        /// both.
        /// </summary>
        public class Sample { public string Name { get; set; } = ""; public int Count { get; set; } }

        [Fact]
        public async Task ReadsTextAndJson()
        {
            var file = Path.GetTempFileName();
            await File.WriteAllTextAsync(file, "{\"Name\":\"wm\",\"Count\":3}");
            var service = new FileService();

            Assert.Equal("{\"Name\":\"wm\",\"Count\":3}", await service.AsyncReadText(file));
            Assert.Equal(3, (await service.AsyncReadJson<Sample>(file)).Count);
            // The untyped read returns an object that is indexed by property name; its "Name"
            // entry is cast to string here.
            Assert.Equal("wm", (string)(await service.AyncReadJson(file))["Name"]!);
        }

        [Fact]
        public async Task MissingFileThrowsItsMessage()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            // ThrowsAsync checks the exact type, so the read must throw a plain Exception, not a
            // subclass such as FileNotFoundException.
            var e = await Assert.ThrowsAsync<Exception>(() => new FileService().AsyncReadText(file));
            Assert.Equal(file + " doesn't exsit!", e.Message);
        }
    }

    public class ModelTests
    {
        [Fact]
        public void SettingsNotifyFlagsButNotPrivacy()
        {
            var settings = new Settings();
            var changed = new List<string?>();
            settings.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            settings.AutoUpdate = true;
            // Assigning the value it already holds must raise no second event, and Privacy raises
            // none at all, so the list holds exactly one AutoUpdate entry.
            settings.AutoUpdate = true;
            settings.Privacy = "x";

            Assert.Equal(new[] { nameof(Settings.AutoUpdate) }, changed);
        }

        [Fact]
        public void RuleCloneCopiesEveryField()
        {
            var rule = new AntiHackRuleSetting { RuleId = 1, Flags = 2, ValueType = 4, Key = @"SOFTWARE\X", ValueName = "V", Value = "1" };
            var clone = rule.Clone();

            // NotSame proves the clone is a new object; Equivalent then compares every public
            // member by value.
            Assert.NotSame(rule, clone);
            Assert.Equivalent(rule, clone);
        }

        [Fact]
        public void GtldListHoldsUpperCaseDottedDomains()
        {
            Assert.Contains(".COM", GTLD.gTLDs);
            // The check runs over every entry, so each one must keep its leading dot.
            Assert.All(GTLD.gTLDs, d => Assert.StartsWith(".", d));
        }

        [Fact]
        public void UpdateMessagesGoThroughTheMessenger()
        {
            // A private messenger keeps these registrations out of the shared default one, and its
            // strong references keep the recipient alive for the whole test.
            var messenger = new StrongReferenceMessenger();
            var recipient = new object();
            AntiVirusUpdateMessage? update = null;
            var signals = 0;
            messenger.Register<AntiVirusUpdateMessage>(recipient, (r, m) => update = m);
            messenger.Register<AntiVirusUpdateSignalMessage>(recipient, (r, m) => signals++);

            messenger.Send(new AntiVirusUpdateMessage { Version = "1.2", IsLatest = true });
            messenger.Send(new AntiVirusUpdateSignalMessage());

            // Send calls the handlers before it returns, so both results are already set here.
            Assert.Equal("1.2", update!.Version);
            Assert.Equal(1, signals);
        }
    }

    public class SystemTests
    {
        [Fact]
        public void OsNameMapsWindowsVersionsOrFallsBackToPlatform()
        {
            // The prefix depends on the platform the tests run on: on Windows the name starts with
            // "Windows ", and elsewhere with the platform name.
            var expected = OperatingSystem.IsWindows() ? "Windows " : SystemLibrary.OSPlatform;
            Assert.StartsWith(expected, SystemLibrary.OSName);
            Assert.Equal(SystemLibrary.GetMappedOSName(), SystemLibrary.OSName);
        }

        [Fact]
        public void ReturnCodesGiveTheirMessageOrName()
        {
            Assert.Equal("Defender is not enabled", ReturnCode.ERROR_AntiVirus_DefenderNotEnabled.GetMessageString());
            // 42 has no name of its own, so only its number comes back, and AddLog, with or
            // without an exception, returns the same code so that calls can be chained.
            Assert.Equal("42", ((ReturnCode)42).GetMessageString());
            Assert.Equal(ReturnCode.OK, ReturnCode.OK.AddLog(new Exception()).AddLog());
        }

        [Fact]
        public void RunWithElevationThrowsWhenTheElevatedStartFails()
        {
            // Off Windows no "runas" verb exists: the start fails as a declined prompt does.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => CommonStartup.RunWithElevation("/bin/sh", "-c \"exit 3\""));
        }
    }
}
