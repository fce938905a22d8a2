/*
 * Stores the install folder and the last installed version as indented JSON in the per-user
 * settings file. MainWindow loads it once on startup and saves it when a folder is chosen, and
 * UpdateManager saves it after an install.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaRex
{
    public class UpdaterSettings
    {
        [JsonPropertyName("installDir")]
        public string InstallDir { get; set; } = "";

        [JsonPropertyName("localVersion")]
        public string LocalVersion { get; set; } = "0.0.1";

        /// <summary>
        /// A missing file, or one that cannot be read or parsed, yields the default install folder.
        /// A file containing JSON null yields an empty InstallDir instead, which MainWindow treats
        /// as not chosen.
        /// </summary>
        public static UpdaterSettings Load()
        {
            var path = Config.SettingsPath;
            if (File.Exists(path))
            {
                try
                {
                    return JsonSerializer.Deserialize<UpdaterSettings>(File.ReadAllText(path)) ?? new UpdaterSettings();
                }
                catch { }
            }

            return new UpdaterSettings
            {
                InstallDir = Config.DefaultInstallDir
            };
        }

        public void Save()
        {
            var path = Config.SettingsPath;
            Directory.CreateDirectory(Config.SettingsDirectory);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // IO errors are not caught here and reach the caller.
            File.WriteAllText(path, json);
        }
    }
}
