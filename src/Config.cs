/*
 * Holds the app's constants, the server URLs and the per-user paths. The server base can be
 * overridden by an environment variable, and every derived URL and path is recomputed on each
 * property read.
 */
using System;
using System.IO;

namespace LantaRex
{
    public static partial class Config
    {
        /// <summary>
        /// Read on every access, so every derived URL follows the variable's current value in this
        /// process.
        /// </summary>
        public static string BaseUrl => Environment.GetEnvironmentVariable("LANTAREX_BASE_URL") ?? "https://launcher-host.example/launcher";

        public static string VersionUrl => BaseUrl + "/version.json";
        public static string FilesUrl => BaseUrl + "/files";
        /// <summary>
        /// Escapes the name as a single path segment, so "game v2.zip" becomes "game%20v2.zip".
        /// </summary>
        public static string BuildPackageUrl(string fileName) => FilesUrl + "/" + Uri.EscapeDataString(fileName);

        public const string AppName = "TALRETEC Roleplay";
        public const string GameLauncherExe = "TALRETECRoleplay.exe";
        public const string PackagedUpdaterExe = "VelroRio.exe";
        public const string SettingsFile = "talretec_updater_settings.json";

        public static string DefaultInstallDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TALRETECRoleplay");

        /// <summary>
        /// This is the same per-user folder that App uses as the parent of its runtime copies.
        /// </summary>
        public static string SettingsDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LantaRex");

        public static string SettingsPath => Path.Combine(SettingsDirectory, SettingsFile);
    }
}
