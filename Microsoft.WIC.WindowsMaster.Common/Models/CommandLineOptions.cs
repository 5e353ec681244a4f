using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.WIC.WindowsMaster.Common.Models
{
    /// <summary>
    /// Helper class to process command line arguments.
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// Only arguments starting with "--" are kept. "--a=b=c" maps a to "b=c", and a bare "--a"
        /// maps to "True". Repeating a name throws from ToDictionary. Keys are case-sensitive.
        /// </summary>
        public CommandLineOptions(string[] args) => _options = args.Where(x => x.StartsWith("--")).Select(x => x[2..].Split('=', 2)).ToDictionary(x => x[0], x => (x.Length >= 2) ? x[1] : "True");

        /// <summary>
        /// Gets a collection which contains all processed command line arguments.
        /// </summary>
        public IReadOnlyDictionary<string, string> Options => _options;

        /// <summary>
        /// Gets a value which indicates a command line argument.
        /// </summary>
        /// <param name="option">Option name.</param>
        /// <returns>Option value.</returns>
        public string GetOption(string option, string defaultValue = null)
        {
            return Options.TryGetValue(option, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Gets a value which indicates whether a command line argument exists or not.
        /// </summary>
        /// <param name="option">Option name.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>True if option has parsed, false otherwise.</returns>
        public bool CheckOption(string option, bool defaultValue = false)
        {
            if (Options.TryGetValue(option, out var value))
            {
                // An empty value, as from "--a=", counts as true. A value that is neither true nor
                // false falls back to defaultValue.
                if (string.IsNullOrEmpty(value) || value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
                else if (value.Equals("false", StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }
            return defaultValue;
        }

        private Dictionary<string, string> _options;
    }
}
