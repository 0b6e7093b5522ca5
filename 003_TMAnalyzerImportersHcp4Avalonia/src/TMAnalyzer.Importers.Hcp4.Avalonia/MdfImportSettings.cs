using System;
using System.IO;
using System.Text.Json;

namespace TMAnalyzer.Importers.Hcp4.Avalonia;

    /// <summary>
    /// Remembered MDF import window state (last TASK.MAP), kept under the
    /// timealyzer data folder. Failures are silently ignored — this is
    /// convenience state, never required.
    /// </summary>
    public sealed class MdfImportSettings
    {
        /// <summary>
        /// This lives under the user's roaming application data, in timealyzer/mdf_import.json.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "timealyzer", "mdf_import.json");

        /// <summary>
        /// This stays null when nothing has been stored yet.
        /// </summary>
        public string TaskMapPath { get; set; }

        /// <summary>
        /// A missing file, an unreadable file, malformed JSON or a JSON null all yield default
        /// settings.
        /// </summary>
        public static MdfImportSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<MdfImportSettings>(
                        File.ReadAllText(FilePath)) ?? new();
            }
            catch (Exception) { }
            return new();
        }

        /// <summary>
        /// The folder is created on first save; any write error is discarded.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { }
        }
    }
