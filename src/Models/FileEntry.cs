/*
 * Describes one file as a JSON record with name, path, size, modification time, checksum and
 * compression details, each property mapped to a snake_case key through Newtonsoft.Json
 * attributes.
 */
using System;
using Newtonsoft.Json;

namespace AlvaVia.Payloader.Models
{
    public class FileEntry
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("path")]
        public string Path { get; set; } = "";

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("modified")]
        public DateTime Modified { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; } = "";

        [JsonProperty("compressed")]
        public bool Compressed { get; set; }

        /// <summary>
        /// Nullable, unlike Size, so this can hold no value at all.
        /// </summary>
        [JsonProperty("compressed_size")]
        public long? CompressedSize { get; set; }
    }
}
