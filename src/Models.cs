using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LantaRex
{
    // ===========================================================
    // MODELS
    // ===========================================================
    public class ChunkInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        /// <summary>
        /// Lowercase hex SHA-256 expected, since the chunk check is case-sensitive.
        /// </summary>
        [JsonPropertyName("hash")]
        public string Hash { get; set; } = "";
    }

    /// <summary>
    /// Single-archive alternative to chunks; Url may be absent, absolute or relative to the files
    /// base.
    /// </summary>
    public class ReleasePackage
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("hash")]
        public string Hash { get; set; } = "";
    }

    /// <summary>
    /// A non-null Package takes priority over Chunks. Version is compared as text, not parsed.
    /// </summary>
    public class VersionManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "0.0";

        [JsonPropertyName("total_size")]
        public long TotalSize { get; set; }

        [JsonPropertyName("chunks")]
        public List<ChunkInfo> Chunks { get; set; } = new();

        [JsonPropertyName("package")]
        public ReleasePackage? Package { get; set; }
    }
}
