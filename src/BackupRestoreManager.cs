/*
 * Packs the configuration file and the audio subfolders into a zip archive, and restores them from
 * one. Export writes the config at the archive root and each audio file under a path relative to
 * the application folder, always skipping portal_ssl.pfx. Import first requires a root
 * SchoolBellConfig.json that deserializes into BellConfig, copies the current config to a .bak
 * file, and only then extracts entries. Extraction is limited to that config and files under
 * Audio, which must resolve inside their allowed folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;

namespace SchoolBellSystem
{
    public static class BackupRestoreManager
    {
        /// <summary>
        /// Only these Audio subfolders are exported; other folders under Audio are left out of the
        /// backup.
        /// </summary>
        private static readonly string[] BackupAudioFolders = new[]
        {
            "Bell",
            "StandardSchool",
            "PreSchool",
            "MorningSongs",
            "MorningGatha",
            "EndGatha"
        };

        /// <summary>
        /// Exports existing SchoolBellConfig.json and Audio folder files to a single .zip backup file.
        /// </summary>
        public static void ExportBackup(string zipPath, bool includeAudioFiles, out int filesExported)
        {
            filesExported = 0;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = BellConfig.GetConfigFilePath();

            // ZipArchiveMode.Create cannot open an existing file, so any earlier zip at this path
            // is deleted first.
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // 1. Add configuration file
                if (File.Exists(configPath))
                {
                    // Stored under the fixed root name that ImportBackup looks for, whatever the
                    // file's actual location.
                    archive.CreateEntryFromFile(configPath, "SchoolBellConfig.json", CompressionLevel.Optimal);
                    filesExported++;
                }

                // 2. Add audio files
                if (includeAudioFiles)
                {
                    string audioRoot = Path.Combine(baseDir, "Audio");
                    foreach (var subFolder in BackupAudioFolders)
                    {
                        string folderPath = Path.Combine(audioRoot, subFolder);
                        if (!Directory.Exists(folderPath)) continue;

                        // AllDirectories includes nested subfolders, and every file type is added,
                        // not just audio.
                        foreach (var filePath in Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories))
                        {
                            string fileName = Path.GetFileName(filePath);
                            if (string.Equals(fileName, "portal_ssl.pfx", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Strips the base folder prefix and uses forward slashes; for example,
                            // <base>\Audio\Bell\ring.mp3 becomes Audio/Bell/ring.mp3, the form
                            // ImportBackup accepts.
                            string relativePath = filePath.Substring(baseDir.Length).TrimStart('\\', '/').Replace('\\', '/');
                            archive.CreateEntryFromFile(filePath, relativePath, CompressionLevel.Optimal);
                            filesExported++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores configuration and audio files from a backup .zip file securely.
        /// </summary>
        public static void ImportBackup(string zipPath, out int filesRestored)
        {
            filesRestored = 0;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string fullBase = Path.GetFullPath(baseDir);

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                // Step 1: Validation - verify SchoolBellConfig.json exists and parses
                var configEntry = archive.Entries.FirstOrDefault(e => 
                    string.Equals(e.FullName.Replace('\\', '/').TrimStart('/'), "SchoolBellConfig.json", StringComparison.OrdinalIgnoreCase));

                // Nothing is written to disk until the config entry has been found and parsed.
                if (configEntry == null)
                {
                    throw new InvalidOperationException("Selected ZIP file does not contain a valid SchoolBellConfig.json backup.");
                }

                string jsonContent;
                using (var stream = configEntry.Open())
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    jsonContent = reader.ReadToEnd();
                    var serializer = new JavaScriptSerializer();
                    // Parsed only to validate it; serializer exceptions on malformed JSON
                    // propagate to the caller, and a null result is rejected below.
                    var testConfig = serializer.Deserialize<BellConfig>(jsonContent);
                    if (testConfig == null)
                    {
                        throw new InvalidOperationException("SchoolBellConfig.json inside the backup could not be parsed.");
                    }
                }

                // Step 2: Create safe backup of current configuration file before overwrite
                string activeConfigPath = BellConfig.GetConfigFilePath();
                if (File.Exists(activeConfigPath))
                {
                    // A single .bak copy is overwritten on each import; if the copy fails, the
                    // restore still proceeds.
                    try { File.Copy(activeConfigPath, activeConfigPath + ".bak", overwrite: true); } catch { }
                }

                // Step 3: Extract entries safely with strict path traversal zip-slip prevention
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries and have no file to
                    // extract.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    string safeEntryPath = entry.FullName.Replace('/', '\\').TrimStart('\\');

                    // Security Guard: Allow only SchoolBellConfig.json and the Audio folder
                    bool isConfig = string.Equals(safeEntryPath, "SchoolBellConfig.json", StringComparison.OrdinalIgnoreCase);
                    // A config file anywhere but the archive root matches neither test and is
                    // skipped.
                    bool isAudio = safeEntryPath.StartsWith("Audio\\", StringComparison.OrdinalIgnoreCase);

                    if (!isConfig && !isAudio)
                    {
                        continue;
                    }

                    // Never overwrite the portal SSL certificate
                    if (safeEntryPath.IndexOf("portal_ssl.pfx", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    // Zip-slip canonical path validation
                    string targetFullPath = Path.GetFullPath(Path.Combine(fullBase, safeEntryPath));
                    // GetFullPath collapses '..', so an entry such as Audio\..\..\x resolves
                    // outside the base folder, and Audio\..\x outside the Audio folder; both are
                    // dropped.
                    string allowedRoot = isAudio ? Path.Combine(fullBase, "Audio\\") : fullBase;
                    if (!targetFullPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue; // Drop suspicious entries pointing outside application root
                    }

                    string targetDir = Path.GetDirectoryName(targetFullPath);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);

                    // Existing files are overwritten; files already on disk but absent from the
                    // archive are left in place.
                    entry.ExtractToFile(targetFullPath, overwrite: true);
                    filesRestored++;
                }
            }
        }
    }
}
