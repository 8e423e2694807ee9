/*
 * Holds two parallel sets of timetable and action lists, one per school mode. The Events and
 * CustomActions properties route to whichever set ActiveSchoolMode selects. Load and Save move the
 * whole object to and from a JSON file through JavaScriptSerializer. The two routing properties
 * are marked ScriptIgnore, so only the per-mode lists are written. Default actions are derived
 * from the default events, so their Ids match the events' action types. Holiday checks combine the
 * manual switch with a lookup of date strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SchoolBellSystem
{
    /// <summary>
    /// All settings, both school modes' timetables and actions, and the holidays, stored as
    /// SchoolBellConfig.json beside the exe. Every property has its default set in the
    /// constructor, so keys missing from an older file keep their defaults.
    /// </summary>
    public class BellConfig
    {
        /// <summary>
        /// These two strings are the values ActiveSchoolMode stores. They are also the audio
        /// subfolder names used in default action paths and returned by
        /// GetActiveModeAudioFolderName.
        /// </summary>
        private const string StandardSchoolModeKey = "StandardSchool";
        private const string PreSchoolModeKey = "PreSchool";

        /// <summary>
        /// Any value other than PreSchoolModeKey (compared case-insensitively), including null,
        /// counts as standard mode.
        /// </summary>
        public string ActiveSchoolMode { get; set; }
        public List<ScheduleEvent> StandardSchoolEvents { get; set; }
        public List<ScheduleEvent> PreSchoolEvents { get; set; }
        public List<CustomAction> StandardSchoolActions { get; set; }
        public List<CustomAction> PreSchoolActions { get; set; }

        public double MasterVolume { get; set; }
        public double DelayAfterBellSeconds { get; set; }
        public double PauseBetweenDoubleBellsSeconds { get; set; }
        public string BellToneFilePath { get; set; }
        public bool AutoStartWithWindows { get; set; }
        public bool PreventSleep { get; set; }
        public bool AutoCleanStorageAndRam { get; set; }
        public bool DisableWindowsUpdatesAndCache { get; set; }
        public bool SuppressPopupsAndNotifications { get; set; }
        public bool HeadlessKioskWindowGuard { get; set; }
        public bool AutoShutdownAfterDismissal { get; set; }
        public int AutoShutdownDelayMinutes { get; set; }
        public int WebPortalPort { get; set; }
        public string PreferredIpAddress { get; set; }
        public string DefaultYouTubeUrl { get; set; }

        // Manual pause: stays on across days until it is turned off.
        public bool HolidayModeActive { get; set; }
        // Calendar holidays as "yyyy-MM-dd".
        public List<string> HolidayDates { get; set; }

        /// <summary>
        /// The active mode's timetable. Not stored itself: it reads and writes the mode's list.
        /// </summary>
        [ScriptIgnore]
        public List<ScheduleEvent> Events
        {
            // ActiveSchoolMode is read on every access, so after SwitchMode the same property
            // returns the other mode's list. The setter replaces the stored list object rather
            // than copying into it.
            get { return IsStandardSchoolMode() ? StandardSchoolEvents : PreSchoolEvents; }
            set { if (IsStandardSchoolMode()) StandardSchoolEvents = value; else PreSchoolEvents = value; }
        }

        /// <summary>
        /// The active mode's custom actions, the same list object the mode stores.
        /// </summary>
        [ScriptIgnore]
        public List<CustomAction> CustomActions
        {
            // Callers that add or remove through this getter change the active mode's stored list
            // directly. The dialogs rely on this when they save straight after editing.
            get { return IsStandardSchoolMode() ? StandardSchoolActions : PreSchoolActions; }
            set { if (IsStandardSchoolMode()) StandardSchoolActions = value; else PreSchoolActions = value; }
        }

        /// <summary>
        /// Booleans not set here, such as HolidayModeActive, AutoShutdownAfterDismissal and
        /// HeadlessKioskWindowGuard, start as false.
        /// </summary>
        public BellConfig()
        {
            ActiveSchoolMode = StandardSchoolModeKey;
            StandardSchoolEvents = CreateDefaultEvents(true);
            PreSchoolEvents = CreateDefaultEvents(false);
            StandardSchoolActions = CreateDefaultActions(true);
            PreSchoolActions = CreateDefaultActions(false);

            MasterVolume = 0.9;
            DelayAfterBellSeconds = 3.0;
            PauseBetweenDoubleBellsSeconds = 1.8;
            // A relative path, stored exactly as written and not resolved against any folder here.
            BellToneFilePath = @"Audio\Bell\Bell1.wav";
            AutoStartWithWindows = true;
            PreventSleep = true;
            AutoShutdownDelayMinutes = 30;
            WebPortalPort = 8088;
            PreferredIpAddress = "";
            DefaultYouTubeUrl = "https://www.youtube.com/";
            HolidayDates = new List<string>();
        }

        /// <summary>
        /// BaseDirectory is the program's own folder, so the settings file sits beside the
        /// executable rather than in a user profile.
        /// </summary>
        public static string GetConfigFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SchoolBellConfig.json");
        }

        /// <summary>
        /// Never throws and never returns null. A missing file gives the defaults, written once so
        /// that a backup has a config to export; an unreadable file gives the defaults and is left
        /// as it is.
        /// </summary>
        public static BellConfig Load()
        {
            string path = GetConfigFilePath();
            // Save swallows its own errors, so even when the folder cannot be written this still
            // returns usable defaults.
            if (!File.Exists(path))
            {
                var fresh = new BellConfig();
                fresh.Save();
                return fresh;
            }

            try
            {
                // The serializer builds through the constructor and then sets only the keys
                // present, so only keys stored as explicit null need the repairs below.
                var cfg = new JavaScriptSerializer().Deserialize<BellConfig>(File.ReadAllText(path, Encoding.UTF8));
                // A null result gives fresh defaults. Unlike the missing-file case, nothing is
                // written back.
                if (cfg == null) return new BellConfig();

                // A list stored as null falls back to that mode's defaults; an empty list is kept.
                if (cfg.StandardSchoolEvents == null) cfg.StandardSchoolEvents = CreateDefaultEvents(true);
                if (cfg.PreSchoolEvents == null) cfg.PreSchoolEvents = CreateDefaultEvents(false);
                if (cfg.StandardSchoolActions == null) cfg.StandardSchoolActions = CreateDefaultActions(true);
                if (cfg.PreSchoolActions == null) cfg.PreSchoolActions = CreateDefaultActions(false);
                if (cfg.HolidayDates == null) cfg.HolidayDates = new List<string>();
                if (cfg.DefaultYouTubeUrl == null) cfg.DefaultYouTubeUrl = "https://www.youtube.com/";
                return cfg;
            }
            catch
            {
                return new BellConfig();
            }
        }

        /// <summary>
        /// Serializes every public property except the ScriptIgnore ones and replaces the whole
        /// file in one call. Errors are swallowed, so callers get no signal that the write failed.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllText(GetConfigFilePath(), new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
            }
            catch { }
        }

        public bool IsStandardSchoolMode()
        {
            // Null or unrecognised values fall to standard mode, so this test never throws.
            return !string.Equals(ActiveSchoolMode, PreSchoolModeKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes the target mode active. Each mode keeps its own edited timetable and actions;
        /// the caller sorts and saves.
        /// </summary>
        public void SwitchMode(string targetMode)
        {
            // Normalises the input to one of the two keys. For example, "preschool" becomes
            // "PreSchool" and any other text, including null, becomes "StandardSchool".
            ActiveSchoolMode = string.Equals(targetMode, PreSchoolModeKey, StringComparison.OrdinalIgnoreCase)
                ? PreSchoolModeKey
                : StandardSchoolModeKey;
        }

        public string GetActiveModeDisplayName()
        {
            return IsStandardSchoolMode() ? "Standard School Mode" : "Pre-School Mode";
        }

        public string GetActiveModeAudioFolderName()
        {
            return IsStandardSchoolMode() ? StandardSchoolModeKey : PreSchoolModeKey;
        }

        /// <summary>
        /// Restores the default timetable and announcements of the active mode only.
        /// </summary>
        public void ResetActiveModeToDefault()
        {
            // The mode is read once before both setters, which each route to that mode's own
            // lists. The other mode's timetable and actions stay as they were.
            bool isStandard = IsStandardSchoolMode();
            Events = CreateDefaultEvents(isStandard);
            CustomActions = CreateDefaultActions(isStandard);
        }

        public bool IsHolidayToday()
        {
            // The manual switch wins regardless of the date. Otherwise today's date is looked up
            // in HolidayDates.
            return HolidayModeActive || IsDateHoliday(DateTime.Today);
        }

        public bool IsDateHoliday(DateTime date)
        {
            // Matching is an exact, case-sensitive string lookup, so stored entries must use the
            // same zero-padded yyyy-MM-dd form. A null list means no calendar holidays.
            return HolidayDates != null && HolidayDates.Contains(date.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Returns new objects on every call, so each mode and each reset gets its own instances.
        /// The third value of each entry is the action type, which CreateDefaultActions reuses as
        /// the action Id.
        /// </summary>
        private static List<ScheduleEvent> CreateDefaultEvents(bool isStandard)
        {
            if (isStandard)
            {
                return new List<ScheduleEvent>
                {
                    NewEvent("07:30", "School Start", "Std_SchoolStart"),
                    NewEvent("07:50", "Period 1", "Std_Period1"),
                    NewEvent("08:30", "Period 2", "Std_Period2"),
                    NewEvent("09:10", "Period 3", "Std_Period3"),
                    NewEvent("09:50", "Period 4", "Std_Period4"),
                    NewEvent("10:30", "Interval", "Std_Interval"),
                    NewEvent("10:50", "Period 5", "Std_Period5"),
                    NewEvent("11:30", "Period 6", "Std_Period6"),
                    NewEvent("12:10", "Period 7", "Std_Period7"),
                    NewEvent("12:50", "Period 8", "Std_Period8"),
                    NewEvent("13:30", "School End", "Std_SchoolEnd")
                };
            }
            return new List<ScheduleEvent>
            {
                NewEvent("07:00", "Morning Songs", "StartMorningSongs"),
                NewEvent("07:30", "School Start", "Pre_SchoolStart"),
                NewEvent("09:30", "Interval", "Pre_Interval"),
                NewEvent("11:30", "Gatha", "Pre_Gatha"),
                NewEvent("11:40", "School End", "Pre_SchoolEnd")
            };
        }

        private static List<CustomAction> CreateDefaultActions(bool isStandard)
        {
            var actions = new List<CustomAction>();
            // Every default event except StartMorningSongs gets an action with the same Id and
            // Name. Its audio path is Audio\<mode folder>\<action type>.mp3, e.g.
            // Audio\StandardSchool\Std_Period1.mp3.
            foreach (var ev in CreateDefaultEvents(isStandard))
            {
                if (ev.ActionType == "StartMorningSongs") continue;
                // The bell sequence is chosen from the action type's text. A type ending in Gatha
                // gets None, and one containing Period gets BellBefore. Anything else gets
                // DoubleBellBefore. For example, Pre_Gatha gives None, Std_Period3 gives
                // BellBefore, and Std_Interval or Pre_SchoolEnd give DoubleBellBefore.
                string bells = ev.ActionType.EndsWith("Gatha") ? "None"
                    : ev.ActionType.Contains("Period") ? "BellBefore"
                    : "DoubleBellBefore";
                actions.Add(new CustomAction
                {
                    Id = ev.ActionType,
                    Name = ev.Title,
                    AudioFilePath = @"Audio\" + (isStandard ? StandardSchoolModeKey : PreSchoolModeKey) + @"\" + ev.ActionType + ".mp3",
                    BellSequence = bells
                });
            }
            return actions;
        }

        private static ScheduleEvent NewEvent(string time, string title, string actionType)
        {
            return new ScheduleEvent { Time = time, Title = title, ActionType = actionType };
        }
    }
}
