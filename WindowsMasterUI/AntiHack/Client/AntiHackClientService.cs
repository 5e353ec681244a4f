/*
 * Applies anti-hack rules one at a time. Each key is split into a hive and a subkey, the rule's
 * text value is converted to the kind its ValueType names, and the result is written and flushed
 * through RegistryHelper. A rule that fails at any step is logged with its RuleId, and the loop
 * moves on to the next rule.
 */
using Microsoft.Extensions.Logging;
using Microsoft.WIC.WindowsMaster.Common;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace Microsoft.WIC.WindowsMaster.AntiHack.Client
{
    /// <summary>
    /// Writes each anti-hack rule into the registry: Key is the full key path with its hive,
    /// ValueType the registry value type (REG_SZ = 1, REG_EXPAND_SZ = 2, REG_DWORD = 4,
    /// REG_QWORD = 11).
    /// </summary>
    public class AntiHackClientService
    {
        private readonly ILogger<AntiHackClientService> _logger;

        public AntiHackClientService(ILogger<AntiHackClientService> logger)
        {
            _logger = logger;
        }

        public void ApplyAntiHackRuleInfos(IEnumerable<AntiHackRuleSetting> rules)
        {
            foreach (var rule in rules)
            {
                try
                {
                    // Splits only at the first backslash: HKCU\Software\A\B gives HKCU and
                    // Software\A\B. A key without a backslash gives one part, so path[1] below
                    // throws, and the catch logs it.
                    var path = rule.Key.Split('\\', 2);
                    // Hive names match ignoring case, in long or short form; any other hive, such
                    // as HKEY_USERS, throws.
                    var hive = path[0].ToUpperInvariant() switch
                    {
                        "HKEY_LOCAL_MACHINE" or "HKLM" => RegistryHive.LocalMachine,
                        "HKEY_CURRENT_USER" or "HKCU" => RegistryHive.CurrentUser,
                        "HKEY_CLASSES_ROOT" or "HKCR" => RegistryHive.ClassesRoot,
                        _ => throw new ArgumentException($"Unknown hive in {rule.Key}")
                    };
                    // Kinds other than the four in the switch below, such as binary or
                    // multi-string, throw there.
                    var kind = (RegistryValueKind)rule.ValueType;
                    // DWORD text is parsed unsigned and then reinterpreted, so 4294967295 is
                    // stored as -1 (all bits set), while -1 fails uint.Parse and is logged. QWORD
                    // text must fit a signed long.
                    object value = kind switch
                    {
                        RegistryValueKind.String or RegistryValueKind.ExpandString => rule.Value,
                        RegistryValueKind.DWord => unchecked((int)uint.Parse(rule.Value)),
                        RegistryValueKind.QWord => long.Parse(rule.Value),
                        _ => throw new ArgumentException($"Unsupported value type {rule.ValueType}")
                    };
                    using var key = new RegistryHelper(hive, path[1]);
                    key.Set(rule.ValueName, kind, value);
                    key.Flush();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Anti-hack rule {RuleId} not applied", rule.RuleId);
                }
            }
        }
    }
}
