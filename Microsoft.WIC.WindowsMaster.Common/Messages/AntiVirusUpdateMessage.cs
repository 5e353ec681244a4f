/*
 * Holds antivirus update data: an optional version, the time of the last update, and a flag for
 * whether it is the latest.
 */
using System;

namespace Microsoft.WIC.WindowsMaster.Common.Messages
{
    public class AntiVirusUpdateMessage
    {
        public string? Version { get; set; }
        public DateTime LastUpdatedTime { get; set; }
        public bool IsLatest { get; set; }
    }
}
