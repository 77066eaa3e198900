/*
 * Settable record for one update entry; strings default to empty, and UpdateTime defaults to the
 * current local time cut to whole seconds by a format-and-parse round trip.
 */
using System;

namespace Miravik.Common
{
    public class UpdateConfiguration
    {
        public int Id { get; set; }
        public string Version { get; set; } = "";
        public string UpdateDescription { get; set; } = "";
        public DateTime UpdateTime { get; set; } = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        public string UpdateFiles { get; set; } = "";
        public string Available { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string FileType { get; set; } = "";
    }
}
