/*
 * Holds local state that round-trips through Newtonsoft.Json: a shared version string, installed
 * applications keyed by string, and per-file state keyed by string. Strings start empty and both
 * dictionaries start empty, so a key missing from the JSON leaves that default rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlvaVia.Payloader.Models
{
    public class LocalState
    {
        [JsonProperty("shared_version")]
        public string SharedVersion { get; set; } = "";

        [JsonProperty("applications")]
        public Dictionary<string, InstalledApp> Applications { get; set; } = new();

        [JsonProperty("files")]
        public Dictionary<string, LocalFileState> Files { get; set; } = new();
    }

    public class InstalledApp
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "";

        [JsonProperty("installed")]
        public DateTime Installed { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// Keeps only the size, modification time and checksum that FileEntry also carries, without its
    /// name, path or compression fields.
    /// </summary>
    public class LocalFileState
    {
        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("modified")]
        public DateTime Modified { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; } = "";
    }
}
