// Stand-in for the Windows registry (Microsoft.Win32.Registry), which throws off Windows.
// An in-memory registry with the members that the Common library calls; it is compiled into
// the library only where the build is not for Windows. Nothing is written to disk.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Win32
{
    public enum RegistryHive
    {
        ClassesRoot = int.MinValue,
        CurrentUser = -2147483647,
        LocalMachine = -2147483646,
        Users = -2147483645,
        CurrentConfig = -2147483643
    }

    public enum RegistryView
    {
        Default = 0,
        Registry64 = 256,
        Registry32 = 512
    }

    public enum RegistryValueKind
    {
        None = -1,
        Unknown = 0,
        String = 1,
        ExpandString = 2,
        Binary = 3,
        DWord = 4,
        MultiString = 7,
        QWord = 11
    }

    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
    }

    public sealed class RegistryKey : IDisposable
    {
        static readonly ConcurrentDictionary<RegistryHive, Node> s_hives = new();

        sealed class Node
        {
            public readonly ConcurrentDictionary<string, Node> SubKeys = new(StringComparer.OrdinalIgnoreCase);
            public readonly ConcurrentDictionary<string, object> Values = new(StringComparer.OrdinalIgnoreCase);
        }

        readonly Node _node;
        readonly bool _writable;

        RegistryKey(Node node, string name, bool writable)
        {
            _node = node;
            Name = name;
            _writable = writable;
        }

        public string Name { get; }

        public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        {
            var name = hKey switch
            {
                RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
                RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
                RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
                RegistryHive.Users => "HKEY_USERS",
                RegistryHive.CurrentConfig => "HKEY_CURRENT_CONFIG",
                _ => throw new ArgumentException("Invalid registry hive.", nameof(hKey))
            };
            // The view argument is ignored here, so all views of a hive share one tree, unlike
            // Windows, where the 32-bit and 64-bit views can hold different keys.
            return new RegistryKey(s_hives.GetOrAdd(hKey, _ => new Node()), name, true);
        }

        public RegistryKey CreateSubKey(string subkey, bool writable)
        {
            var node = _node;
            foreach (var part in Split(subkey))
            {
                node = node.SubKeys.GetOrAdd(part, _ => new Node());
            }
            return new RegistryKey(node, Join(subkey), writable);
        }

        public RegistryKey? OpenSubKey(string name)
        {
            var node = _node;
            foreach (var part in Split(name))
            {
                if (!node.SubKeys.TryGetValue(part, out node!))
                {
                    return null;
                }
            }
            return new RegistryKey(node, Join(name), false);
        }

        public string[] GetSubKeyNames() => _node.SubKeys.Keys.ToArray();

        public object? GetValue(string? name, object? defaultValue)
        {
            // An ExpandString value comes back as stored, unlike the real GetValue, which expands
            // the environment variables in it.
            return _node.Values.TryGetValue(name ?? string.Empty, out var value) ? value : defaultValue;
        }

        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            if (!_writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
            object stored;
            try
            {
                stored = valueKind switch
                {
                    RegistryValueKind.DWord => Convert.ToInt32(value),
                    RegistryValueKind.QWord => Convert.ToInt64(value),
                    RegistryValueKind.String or RegistryValueKind.ExpandString => value.ToString()!,
                    RegistryValueKind.MultiString => ((string[])value).ToArray(),
                    RegistryValueKind.Binary => ((byte[])value).ToArray(),
                    _ => throw new ArgumentException("Unsupported registry value kind.", nameof(valueKind))
                };
            }
            catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
            {
                throw new ArgumentException("The type of the value object did not match the specified RegistryValueKind.", e);
            }
            _node.Values[name ?? string.Empty] = stored;
        }

        public void DeleteValue(string name)
        {
            if (!_writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
            }
            if (!_node.Values.TryRemove(name, out _))
            {
                throw new ArgumentException("No value exists with that name.", nameof(name));
            }
        }

        /// <summary>
        /// Does nothing in this stub, unlike the real Flush, which writes the key's changes to
        /// disk.
        /// </summary>
        public void Flush()
        {
        }

        /// <summary>
        /// Does nothing here, so the key stays usable, unlike the real Dispose, after which use of
        /// the key throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
        }

        string Join(string subkey) => string.Join('\\', new[] { Name }.Concat(Split(subkey)));

        static IEnumerable<string> Split(string path) => path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
    }
}
