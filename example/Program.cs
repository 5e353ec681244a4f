/*
 * A console run of the Common library. It prints the parsed options, loads the preferences and
 * saves SelfStart from the self-start option, writes and reads back a registry value, and then
 * prints the OS name and one return code's message.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.WIC.WindowsMaster.Common;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Microsoft.Win32;
using System;

// Uses the Common library the way the program does.
var options = new CommandLineOptions(args);
foreach (var option in options.Options)
{
    Console.WriteLine($"Option {option.Key} = {option.Value}");
}
Console.WriteLine($"Option self-start: {options.CheckOption("self-start")}");

var profiles = new UserProfileService(NullLogger<UserProfileService>.Instance);
if (!profiles.Initialize())
{
    // The program shows its exit dialog here.
    Console.WriteLine("Preferences could not be read");
    // Ends with exit code 1 when the preferences cannot be read.
    Environment.Exit(1);
}
var settings = profiles.Get<Settings>()!;
Console.WriteLine($"Preferences: SelfStart={settings.SelfStart} AutoUpdate={settings.AutoUpdate}");
// The stored value's opposite is passed as the second argument of CheckOption.
settings.SelfStart = options.CheckOption("self-start", !settings.SelfStart);
profiles.AddOrUpdate(settings);
Console.WriteLine($"Saved SelfStart={settings.SelfStart}");

var registry = new RegistryHelper(RegistryHive.CurrentUser, @"SOFTWARE\WindowsMaster\Example");
// The "s" format gives sortable text of the form yyyy-MM-ddTHH:mm:ss.
registry.Set("LastRun", RegistryValueKind.String, DateTime.Now.ToString("s"));
Console.WriteLine($"Registry {registry.KeyName}\\LastRun = {registry.Get<string>("LastRun")}");
registry.Flush();

Console.WriteLine($"OS: {SystemLibrary.OSName}");
Console.WriteLine($"Return code {ReturnCode.ERROR_AntiVirus_DefenderNotEnabled}: {ReturnCode.ERROR_AntiVirus_DefenderNotEnabled.GetMessageString()}");
