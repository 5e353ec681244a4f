using Microsoft.Extensions.Logging;
using Microsoft.WIC.WindowsMaster.Common.Extensions;
using Microsoft.WIC.WindowsMaster.Common.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Microsoft.WIC.WindowsMaster.Common
{
    /// <summary>
    /// Holds preference objects keyed by the simple class name, persisted as one JSON object in
    /// Preferences.json under local app data.
    /// </summary>
    public class UserProfileService : IInitializable
    {
        const string PREFERENCES_FILE_NAME = "Preferences.json";

        readonly ILogger<UserProfileService> _logger;
        readonly ConcurrentDictionary<string, object> _profiles;
        readonly string _profilePath;
        readonly Mutex _profileLock;

        public UserProfileService(ILogger<UserProfileService> logger)
        {
            _profiles = new ConcurrentDictionary<string, object>();
            _logger = logger;
            _profilePath = Path.Combine(CommonExtensions.GetLocalAppDataPath(), PREFERENCES_FILE_NAME);
            // An unnamed Mutex only serializes writers in this process and must be released on the
            // thread that took it.
            _profileLock = new Mutex();
        }

        public bool Initialize()
        {
            return Reload();
        }

        public bool Reload()
        {
            // Copy default preferences file from common library resource and parse json
            if (!File.Exists(_profilePath))
            {
                // On first run the embedded default preferences are parsed and written out; any
                // failure leaves the profile empty and still returns true.
                try
                {
                    using var sourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                        $"{nameof(Microsoft)}.{nameof(WIC)}.{nameof(WindowsMaster)}.{nameof(Common)}.{@"Resources.Preferences.json"}");
                    using StreamReader reader = new(sourceStream, Encoding.UTF8);
                    var content = reader.ReadToEnd();

                    // A JSON file read from disk that cannot be opened throws on the else path,
                    // unlike this branch.
                    ExtractJson(content);

                    // Write the profile file
                    SaveToFile();

                }
                catch
                {
                    // Ignore exception
                }
            }
            // Parse user preferences json
            else
            {
                using StreamReader reader = new(_profilePath, Encoding.UTF8);
                var content = reader.ReadToEnd();

                // A file that cannot be parsed is reported, so that it is not overwritten with a
                // partial profile.
                return ExtractJson(content);
            }

            return true;
        }

        /// <summary>
        /// Add or update preferences profile with compling with class name
        /// </summary>
        /// <typeparam name="TClass"></typeparam>
        /// <param name="value"></param>
        public void AddOrUpdate<TClass>(TClass value) where TClass : class
        {
            if (value == default!)
            {
                return;
            }
            // Keyed by Name without namespace, so two classes with the same name share one entry.
            _profiles.AddOrUpdate(typeof(TClass).Name, value, (key, oldValue) => value);
            // Every update rewrites the whole file.
            SaveToFile();
        }

        /// <summary>
        /// Get preferences profile that corresponds to given class
        /// </summary>
        /// <typeparam name="TClass"></typeparam>
        /// <returns></returns>
        public TClass? Get<TClass>() where TClass : class
        {
            if (_profiles.TryGetValue(typeof(TClass).Name, out var result))
            {
                // Throws InvalidCastException if an entry with this class name holds a different
                // type.
                return (TClass)result;
            }
            else
            {
                return default;
            }
        }

        bool ExtractJson(string json)
        {
            try
            {
                var jsonObject = JsonConvert.DeserializeObject<dynamic>(json);
                foreach (dynamic item in jsonObject)
                {
                    // Each top-level JSON property names a class in this assembly, matched
                    // ignoring case; unknown names are skipped.
                    string className = item.Name;
                    var type = Assembly.GetExecutingAssembly().GetTypes()
                        .FirstOrDefault(t => t.Name.Equals(className, StringComparison.InvariantCultureIgnoreCase));
                    if (type != default)
                    {
                        JObject value = item.Value;
                        var classValue = value.ToObject(type)!;
                        // Stored under the JSON name, not the type name; a differently cased name
                        // will not be found by Get.
                        _profiles.AddOrUpdate(className, classValue, (key, oldValue) => classValue);
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        void SaveToFile()
        {
            _profileLock.WaitOne();

            try
            {
                // The dictionary serializes as an object keyed by class name, the same shape
                // ExtractJson reads back.
                string json = JsonConvert.SerializeObject(_profiles, Formatting.Indented);
                File.WriteAllText(_profilePath, json, Encoding.UTF8);
            }
            finally
            {
                _profileLock.ReleaseMutex();
            }
        }
    }
}
