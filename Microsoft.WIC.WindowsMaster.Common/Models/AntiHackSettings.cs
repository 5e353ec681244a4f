/*
 * Holds a set of rule records together with the time they were last modified. The rules sit in a
 * ConcurrentBag, so several threads can add to it without locking. Clone gives a field-by-field
 * copy of one record.
 */
using System;
using System.Collections.Concurrent;

namespace Microsoft.WIC.WindowsMaster.Common.Models
{
    public class AntiHackSettings
    {
        public ConcurrentBag<AntiHackRuleSetting> AntiHackRuleSets
        {
            get;
            set;
        }
        public DateTime LastModifiedTime
        {
            get;
            set;
        }
    }

    public class AntiHackRuleSetting
    {
        public uint RuleId
        {
            get;
            set;
        }
        public uint Flags
        {
            get;
            set;
        }
        public uint ValueType
        {
            get;
            set;
        }
        public string Key
        {
            get;
            set;
        }
        public string ValueName
        {
            get;
            set;
        }
        public string Value
        {
            get;
            set;
        }

        /// <summary>
        /// Copies each property into a new instance. The string fields share references with the
        /// source, which is harmless because strings are immutable.
        /// </summary>
        public AntiHackRuleSetting Clone()
        {
            return new()
            {
                RuleId = RuleId,
                Flags = Flags,
                ValueType = ValueType,
                Key = Key,
                ValueName = ValueName,
                Value = Value
            };
        }
    }
}
