using Microsoft.Win32;
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.WIC.WindowsMaster.Common
{
    /// <summary>
    /// Wraps existing methods around RegistryKey, with some defaults added
    /// Extendable class for managing Windows Registry
    /// </summary>
    public class RegistryHelper : IDisposable
    {
        readonly RegistryKey _root;
        readonly string _baseKey;
        RegistryKey? _subkey;
        public bool IsDirty = false;

        public bool IsOpened => _subkey != null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hive">Which hive this key will be opened from</param>
        /// <param name="baseKey">The path of this Registry key</param>
        /// <param name="writable">Should the key be open as writable</param>
        public RegistryHelper(RegistryHive hive, string baseKey, bool writable = true)
        {
            // Opens the hive in the default registry view, so a 32-bit process sees the redirected
            // view rather than the 64-bit one.
            _root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            _baseKey = baseKey;
            // CreateSubKey creates the key if it is missing, so after construction the key always
            // exists and IsOpened is true unless the call returns null.
            _subkey = _root.CreateSubKey(_baseKey, writable);
        }

        /// <summary>
        /// The name of the current Key
        /// </summary>
        public string KeyName => _subkey!.Name;

        /// <summary>
        /// Get value of Registry value under current Registry Key
        /// </summary>
        /// <typeparam name="T">Type of return value</typeparam>
        /// <param name="name">Name of Registry value</param>
        /// <param name="defaultValue">Predefined value in case target value is not found</param>
        /// <returns></returns>
        public T Get<T>(string name, T defaultValue = default)
        {
            // The default is handed to GetValue, so it is only returned when the value is absent;
            // a value of another stored type throws InvalidCastException on the cast.
            return (T?)_subkey!.GetValue(name, defaultValue);
        }

        /// <summary>
        /// Set value of Registry value under current Registry Key
        /// </summary>
        /// <param name="name">Name of Registry value</param>
        /// <param name="registryValueKind">Type of Registry value, i.e. String, Dword etc</param>
        /// <param name="value">Value to be stored</param>
        /// <returns></returns>
        public bool Set<T>(string name, RegistryValueKind registryValueKind, T value)
        {
            // SetValue throws if the key was opened read-only or the value does not fit the given
            // kind.
            _subkey!.SetValue(name, value!, registryValueKind);
            // Marks the key as changed for callers; nothing here resets it, including Flush.
            IsDirty = true;
            return true;
        }

        /// <summary>
        /// Get value of Registry value under current Registry Key. The name of Registry value is the caller member name.
        /// </summary>
        /// <typeparam name="T">Type of return value</typeparam>
        /// <param name="defaultValue">Predefined value in case target value is not found</param>
        /// <param name="name">Name of Registry value</param>
        /// <returns></returns>
        public T GetProperty<T>(T defaultValue = default!,
            [CallerMemberName] string name = default!)
        {
            // The value name is the calling property's name, so renaming that property orphans the
            // stored value.
            return Get<T>(name, defaultValue);
        }

        /// <summary>
        /// Set value of Registry value under current Registry Key. The name of Registry value is the caller member name.
        /// </summary>
        /// <param name="name">Name of Registry value</param>
        /// <param name="registryValueKind">Type of Registry value, i.e. String, Dword etc</param>
        /// <param name="value">Value to be stored</param>
        /// <returns></returns>
        public bool SetProperty<T>(T value, RegistryValueKind registryValueKind,
            [CallerMemberName] string name = default!)
        {
            return Set<T>(name, registryValueKind, value);
        }

        /// <summary>
        /// Get value of Registry value under current Registry Key. The name of Registry value is the caller member name.
        /// </summary>
        /// <typeparam name="T">Type of return value</typeparam>
        /// <param name="defaultValue">Predefined value in case target value is not found</param>
        /// <returns></returns>
        public T GetPropertySafe<T>(T defaultValue = default!, [CallerMemberName] string name = default!)
        {
            try
            {
                // Anything else thrown is swallowed below and the default is returned.
                return Get<T>(name, defaultValue);
            }
            catch (InvalidCastException)
            {
                // Try to delete the error value in the registry; a read-only key keeps it
                try
                {
                    _subkey!.DeleteValue(name);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
            // Also reached after a stored value of the wrong type is deleted, so the next write
            // starts from a clean value.
            return defaultValue;
        }

        /// <summary>
        /// Set value of Registry value under current Registry Key. The name of Registry value is the caller member name.
        /// Adapter Set method to make it safe to use.
        /// </summary>
        /// <param name="name">Name of Registry value</param>
        /// <param name="registryValueKind">Type of Registry value, i.e. String, Dword etc</param>
        /// <returns></returns>
        public bool SetPropertySafe<T>(T value, RegistryValueKind registryValueKind,
            [CallerMemberName] string name = default!)
        {
            try
            {
                return Set<T>(name, registryValueKind, value);
            }
            catch
            {
                // Any failure, such as a read-only key or a mismatched kind, is reported as false
                // instead of thrown.
                return false;
            }
        }

        /// <summary>
        /// Set value of Registry value under current Registry Key. The name of Registry value is the caller member name.
        /// Adapter Set method to make it safe to use.
        /// </summary>
        /// <param name="name">Name of Registry value</param>
        /// <returns></returns>
        public bool SetPropertySafe<T>(T value, [CallerMemberName] string name = default!)
        {
            // Dynamic dispatch picks the TypeToRegistryValueKind overload from the runtime type; a
            // type with no overload, such as bool, throws here, outside the try, so it is not
            // turned into false.
            dynamic kind = TypeToRegistryValueKind((dynamic)value!);
            try
            {
                // The kind stays dynamic, so this call is bound at run time as well.
                return Set<T>(name, kind, value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Write text contents in current Registry Key to disk
        /// </summary>
        public void Flush()
        {
            _subkey!.Flush();
        }

        /// <summary>
        /// Closes the current Registry Key and its hive
        /// </summary>
        public void Dispose()
        {
            _subkey?.Dispose();
            _root.Dispose();
        }

        /// <summary>
        /// The overloads map only int, long, string, string[] and byte[]; each returns the matching
        /// registry kind.
        /// </summary>
        private RegistryValueKind TypeToRegistryValueKind(int e)
            => RegistryValueKind.DWord;
        private RegistryValueKind TypeToRegistryValueKind(long e)
            => RegistryValueKind.QWord;
        private RegistryValueKind TypeToRegistryValueKind(string e)
            => RegistryValueKind.String;
        private RegistryValueKind TypeToRegistryValueKind(string[] e)
            => RegistryValueKind.MultiString;
        private RegistryValueKind TypeToRegistryValueKind(byte[] e)
            => RegistryValueKind.Binary;
    }
}
