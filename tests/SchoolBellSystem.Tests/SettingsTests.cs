/*
 * Exercises BellConfig saving, loading and mode handling, and the backup manager, against the real
 * config file beside the test binaries. The constructor and Dispose each delete that file, so
 * every test starts from BellConfig.Load creating defaults and leaves nothing behind. Because the
 * tests share that path, they run one after another. They cover round trips through Save and Load,
 * recovery from missing, corrupt or older files, and the per-mode lists kept by SwitchMode. They
 * also cover holiday checks and zip export and import of the config plus audio.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SchoolBellSystem.Tests
{
    /// <summary>
    /// BellConfig lives beside the exe (here the test bin folder), so these tests share one class
    /// and run one after another; each removes the file it made.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Resolved once per test instance; every file check below compares against this path,
        /// including the .bak copy the restore leaves.
        /// </summary>
        private readonly string _configPath = BellConfig.GetConfigFilePath();

        public SettingsTests()
        {
            // Deleting first makes the test's first Load take the missing-file path and write
            // defaults.
            if (File.Exists(_configPath)) File.Delete(_configPath);
        }

        public void Dispose()
        {
            if (File.Exists(_configPath)) File.Delete(_configPath);
        }

        [Fact]
        public void SaveThenLoad_KeepsEventsActionsHolidaysAndSettings()
        {
            var cfg = BellConfig.Load();
            // The title mixes quotes and non-ASCII characters, so the round trip proves the saved
            // text is escaped and read back unchanged.
            cfg.Events.Add(new ScheduleEvent { Time = "14:15", Title = "Sports \"Day\" ⚽", ActionType = "TripleBell", Days = "Sat" });
            cfg.CustomActions.Add(new CustomAction { Name = "Anthem", AudioFilePath = @"C:\x\anthem.mp3", ActionRepeatCount = 2, Volume = 0.5, Icon = "🎺" });
            cfg.HolidayDates.Add("2026-12-25");
            cfg.MasterVolume = 0.42;
            cfg.AutoShutdownAfterDismissal = true;
            cfg.AutoShutdownDelayMinutes = 45;
            cfg.WebPortalPort = 9000;
            cfg.PreferredIpAddress = "192.168.5.5";
            cfg.Save();

            // A second Load reads the file afresh, so every assert below checks what Save wrote,
            // not the in-memory object.
            var loaded = BellConfig.Load();

            // Last is used because Load starts from the default events and actions, so the added
            // entries sit after them.
            var ev = loaded.Events.Last();
            Assert.Equal("14:15", ev.Time);
            Assert.Equal("Sports \"Day\" ⚽", ev.Title);
            Assert.Equal("TripleBell", ev.ActionType);
            Assert.Equal("Sat", ev.Days);
            var act = loaded.CustomActions.Last();
            Assert.Equal("Anthem", act.Name);
            Assert.Equal(@"C:\x\anthem.mp3", act.AudioFilePath);
            Assert.Equal(2, act.ActionRepeatCount);
            Assert.Equal(0.5, act.Volume);
            Assert.Equal("🎺", act.Icon);
            Assert.Contains("2026-12-25", loaded.HolidayDates);
            Assert.Equal(0.42, loaded.MasterVolume);
            Assert.True(loaded.AutoShutdownAfterDismissal);
            Assert.Equal(45, loaded.AutoShutdownDelayMinutes);
            Assert.Equal(9000, loaded.WebPortalPort);
            Assert.Equal("192.168.5.5", loaded.PreferredIpAddress);
        }

        [Fact]
        public void Load_MissingFileGivesDefaultsAndWritesThem_CorruptFileGivesDefaults()
        {
            var cfg = BellConfig.Load();
            // Load on a missing file both returns defaults and writes them to disk.
            Assert.True(File.Exists(_configPath));
            Assert.True(cfg.IsStandardSchoolMode());
            // The standard defaults hold 11 events from 07:30 to 13:30, and every Std_ action id
            // used by an event resolves to an entry in CustomActions.
            Assert.Equal(11, cfg.Events.Count);
            Assert.Equal("07:30", cfg.Events.First().Time);
            Assert.Equal("13:30", cfg.Events.Last().Time);
            Assert.All(cfg.Events.Where(e => e.ActionType.StartsWith("Std_")), e => Assert.Contains(cfg.CustomActions, a => a.Id == e.ActionType));
            Assert.Equal(0.9, cfg.MasterVolume);
            Assert.Equal(8088, cfg.WebPortalPort);

            // Truncated JSON makes Load fall back to the full defaults, and the 0.3 volume written
            // before the break is not kept.
            File.WriteAllText(_configPath, "{ \"MasterVolume\": 0.3, \"Events\": [ oops");
            var corrupt = BellConfig.Load();
            Assert.Equal(0.9, corrupt.MasterVolume);
            Assert.Equal(11, corrupt.Events.Count);

            // A file holding the JSON literal null still yields a config whose Events list is not
            // null.
            File.WriteAllText(_configPath, "null");
            Assert.NotNull(BellConfig.Load().Events);
        }

        [Fact]
        public void Load_OlderFileKeepsDefaultsForMissingKeys()
        {
            // Only three keys are present: HolidayDates is explicitly null, and the one stored
            // standard action lacks Volume and ActionRepeatCount.
            File.WriteAllText(_configPath, "{\"ActiveSchoolMode\":\"PreSchool\",\"StandardSchoolActions\":[{\"Id\":\"Old\",\"Name\":\"Old\"}],\"HolidayDates\":null}");

            var cfg = BellConfig.Load();

            Assert.False(cfg.IsStandardSchoolMode());
            // With no stored events, the active pre-school mode takes its default events, which
            // end at 11:40.
            Assert.Equal("11:40", cfg.Events.Last().Time);
            Assert.Empty(cfg.HolidayDates);
            // After the switch, CustomActions is the stored standard list with its single Old
            // entry, and its missing fields take the defaults Volume 1.0 and ActionRepeatCount 0.
            cfg.SwitchMode("StandardSchool");
            Assert.Equal(1.0, cfg.CustomActions.Single().Volume);
            Assert.Equal(0, cfg.CustomActions.Single().ActionRepeatCount);
        }

        [Fact]
        public void SwitchMode_KeepsEachModesEdits_AndResetTouchesOnlyTheActiveMode()
        {
            var cfg = BellConfig.Load();
            // Removing one standard event gives this mode an edit whose survival across switches
            // the later counts check.
            cfg.Events.RemoveAt(0);
            int standardCount = cfg.Events.Count;

            // Mode names match regardless of case, so preschool selects PreSchool.
            cfg.SwitchMode("preschool");
            Assert.False(cfg.IsStandardSchoolMode());
            Assert.Equal("Pre-School Mode", cfg.GetActiveModeDisplayName());
            Assert.Equal("PreSchool", cfg.GetActiveModeAudioFolderName());
            Assert.Equal("07:00", cfg.Events.First().Time);
            // Clearing both pre-school lists lets the later asserts show these edits stay with
            // pre-school and do not reach standard mode.
            cfg.Events.Clear();
            cfg.CustomActions.Clear();

            cfg.SwitchMode("StandardSchool");
            Assert.Equal(standardCount, cfg.Events.Count);
            // Reset restores only the active mode's defaults, bringing back the removed event; for
            // example, 10 edited events become 11 again.
            cfg.ResetActiveModeToDefault();
            Assert.Equal(standardCount + 1, cfg.Events.Count);

            cfg.SwitchMode("PreSchool");
            Assert.Empty(cfg.Events);
            Assert.Empty(cfg.CustomActions);
            cfg.ResetActiveModeToDefault();
            Assert.Equal(5, cfg.Events.Count);
            // Assert.Same shows CustomActions is the active mode's own list object, so edits made
            // through CustomActions land in PreSchoolActions.
            Assert.Same(cfg.PreSchoolActions, cfg.CustomActions);
            // Pre_Gatha is a default pre-school action whose BellSequence is None.
            Assert.Contains(cfg.CustomActions, a => a.Id == "Pre_Gatha" && a.BellSequence == "None");
        }

        [Fact]
        public void Holidays_CoverTheManualPauseAndCalendarDates()
        {
            // Built directly so that no file is read and the holiday list starts empty.
            var cfg = new BellConfig();
            Assert.False(cfg.IsHolidayToday());

            cfg.HolidayDates.Add(DateTime.Today.ToString("yyyy-MM-dd"));
            Assert.True(cfg.IsHolidayToday());
            Assert.True(cfg.IsDateHoliday(DateTime.Today));
            Assert.False(cfg.IsDateHoliday(DateTime.Today.AddDays(1)));

            cfg.HolidayDates.Clear();
            // HolidayModeActive is a manual pause that makes today count as a holiday, yet
            // IsDateHoliday looks only at the date list and still answers false.
            cfg.HolidayModeActive = true;
            Assert.True(cfg.IsHolidayToday());
            Assert.False(cfg.IsDateHoliday(DateTime.Today));
        }

        [Fact]
        public void Backup_ExportThenImportRestoresConfigAndAudio()
        {
            // The audio file goes in the standard mode's audio folder under the exe so that the
            // export picks it up.
            string audioDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "StandardSchool");
            Directory.CreateDirectory(audioDir);
            string audioFile = Path.Combine(audioDir, "backup_test_period.mp3");
            File.WriteAllBytes(audioFile, new byte[] { 1, 2, 3 });
            // The restore writes Windows paths; on Linux that is one file name with backslashes.
            string restoredFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Audio\StandardSchool\backup_test_period.mp3");
            string zip = Path.Combine(Scratch.NewFolder(), "backup.zip");
            try
            {
                var cfg = BellConfig.Load();
                cfg.MasterVolume = 0.33;
                cfg.Save();

                int exported;
                BackupRestoreManager.ExportBackup(zip, true, out exported);
                // The count covers at least the config and the one audio file.
                Assert.True(exported >= 2);

                // Changing and saving after the export gives the import something to overwrite, so
                // reading 0.33 afterwards proves the config came from the zip.
                cfg.MasterVolume = 0.8;
                cfg.Save();
                File.Delete(audioFile);

                int restored;
                BackupRestoreManager.ImportBackup(zip, out restored);

                Assert.Equal(exported, restored);
                Assert.Equal(0.33, BellConfig.Load().MasterVolume);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(restoredFile));
                // Import keeps the replaced config as a .bak file beside it; the finally block
                // removes that file along with both audio paths.
                Assert.True(File.Exists(_configPath + ".bak"));
            }
            finally
            {
                File.Delete(audioFile);
                File.Delete(restoredFile);
                File.Delete(_configPath + ".bak");
            }
        }

        [Fact]
        public void Backup_ImportRefusesAZipWithoutConfig()
        {
            string zip = Path.Combine(Scratch.NewFolder(), "other.zip");
            // The zip holds only an audio entry and no config.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("Audio/Bell/x.wav").Open())) w.Write("x");
            }
            BellConfig.Load().Save();
            string before = File.ReadAllText(_configPath);

            int restored;
            Assert.Throws<InvalidOperationException>(() => BackupRestoreManager.ImportBackup(zip, out restored));
            // The refused import leaves the config file's text exactly as it was.
            Assert.Equal(before, File.ReadAllText(_configPath));
        }
    }
}
