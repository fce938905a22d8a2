/*
 * Describes the shape of the server's version.json. JsonPropertyName maps the lowercase JSON keys
 * onto these classes, and keys absent from the JSON keep the initial values shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaRex
{
    public class VersionManifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "0.0.1";

        [JsonPropertyName("chunks")]
        public List<ChunkInfo> Chunks { get; set; } = new();

        [JsonPropertyName("files")]
        public List<FileEntry> Files { get; set; } = new();

        [JsonPropertyName("totalSize")]
        public long TotalSize { get; set; }

        [JsonPropertyName("package")]
        public ReleasePackage? Package { get; set; }
    }

    public class ReleasePackage
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("hash")]
        public string Hash { get; set; } = "";

        [JsonPropertyName("url")]
        public string? Url { get; set; }
    }

    public class ChunkInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("hash")]
        public string Hash { get; set; } = "";
    }

    public class FileEntry
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("hash")]
        public string Hash { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }
    }
}
