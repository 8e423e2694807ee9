/*
 * Models bell schedule entries and user-defined custom actions, along with the text, emoji and
 * accent color the UI shows for each action. ScheduleEvent.ActionType holds either one of the
 * built-in keys or the Id of a CustomAction. The display-name and icon methods check the built-ins
 * first and then search a caller-supplied custom action list by Id. Time and Days are stored as
 * strings and are interpreted only on demand, when parsed or searched.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace SchoolBellSystem
{
    /// <summary>
    /// One scheduled entry that fires ActionType at Time on the weekdays listed in Days.
    /// </summary>
    public class ScheduleEvent
    {
        public string Id { get; set; }
        public string Time { get; set; } // 24-hour HH:mm format
        public string Title { get; set; }
        /// <summary>
        /// Either a built-in key matched by the switches below or a CustomAction.Id such as
        /// "Custom_1a2b3c4d".
        /// </summary>
        public string ActionType { get; set; }
        public bool Enabled { get; set; }
        public string Days { get; set; } // Comma separated: "Mon,Tue,Wed,Thu,Fri"

        public ScheduleEvent()
        {
            // The "N" format gives 32 hex digits without hyphens.
            Id = Guid.NewGuid().ToString("N");
            Time = "08:00";
            Title = "New Bell Event";
            ActionType = "SingleBell";
            Enabled = true;
            Days = "Mon,Tue,Wed,Thu,Fri";
        }

        /// <summary>
        /// An unparsable or null Time returns TimeSpan.Zero, meaning midnight, instead of throwing.
        /// </summary>
        public TimeSpan GetTimeSpan()
        {
            TimeSpan result;
            if (TimeSpan.TryParse(Time, out result))
                return result;
            return TimeSpan.Zero;
        }

        public string GetFormattedTime()
        {
            var ts = GetTimeSpan();
            var dt = DateTime.Today.Add(ts);
            // Example: "13:05" gives "01:05 PM", with the AM/PM designator taken from the current
            // culture; an invalid Time shows as "12:00 AM".
            return dt.ToString("hh:mm tt");
        }

        /// <summary>
        /// For unknown keys, the first custom action with an equal Id supplies the name plus its
        /// bell sequence, e.g. "Assembly Song (2 Bells Before Audio)"; with no match the raw
        /// ActionType is returned, or "Custom Action" if it is null.
        /// </summary>
        public string GetActionDisplayName(List<CustomAction> customActions = null)
        {
            switch (ActionType)
            {
                case "StartMorningSongs": return "Start Children Songs Playlist";
                case "StopSongs": return "Stop Music Playlist";
                case "MorningAssembly": return "School Start (Double Bell + Morning Gatha + Double Bell)";
                case "SingleBell": return "Ring Bell Once (Single)";
                case "DoubleBell": return "Ring Bell Twice (Double)";
                case "TripleBell": return "Ring Bell Three Times (Triple)";
                case "SchoolDismissal": return "School End (End Bell + End Gatha + Double Bell)";
                case "PlayMorningGatha": return "Play Morning Buddha Gatha";
                case "PlayEndGatha": return "Play End-of-School Buddha Gatha";
                default:
                    if (customActions != null)
                    {
                        foreach (var c in customActions)
                        {
                            if (c.Id == ActionType)
                                return c.Name + " (" + c.GetBellSequenceDisplayName() + ")";
                        }
                    }
                    return ActionType ?? "Custom Action";
            }
        }

        public string GetIcon(List<CustomAction> customActions = null)
        {
            switch (ActionType)
            {
                case "StartMorningSongs": return "🎵";
                case "StopSongs": return "⏹";
                case "MorningAssembly": return "🔔";
                case "SingleBell": return "🔔";
                case "DoubleBell": return "🔔";
                case "TripleBell": return "🔔";
                case "SchoolDismissal": return "🌟";
                case "PlayMorningGatha": return "🧘";
                case "PlayEndGatha": return "🧘";
                default:
                    if (customActions != null)
                    {
                        foreach (var c in customActions)
                        {
                            // A matching action with an empty Icon is skipped, so the loop keeps
                            // looking and then falls back to the clock emoji.
                            if (c.Id == ActionType && !string.IsNullOrEmpty(c.Icon))
                                return SanitizeIcon(c.Icon);
                        }
                    }
                    return "⏰";
            }
        }

        /// <summary>
        /// Scans UTF-16 units so that surrogate pairs, which most emoji use, pass while any lone
        /// surrogate, U+FFFD, '?' or '"' anywhere replaces the whole string with the music note.
        /// Example: "🔔" passes as one pair, and "a?b" gives the note.
        /// </summary>
        public static string SanitizeIcon(string ic)
        {
            if (string.IsNullOrEmpty(ic)) return "🎵";
            for (int i = 0; i < ic.Length; i++)
            {
                char c = ic[i];
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 < ic.Length && char.IsLowSurrogate(ic[i + 1]))
                    {
                        i++; // Skip the valid low surrogate
                    }
                    else
                    {
                        return "🎵"; // Fallback unpaired high surrogate
                    }
                }
                else if (char.IsLowSurrogate(c))
                {
                    return "🎵"; // Unpaired low surrogate
                }
                else
                {
                    // Reject replacement characters and placeholder symbols
                    if (c == '\uFFFD' || c == '?' || c == '"')
                    {
                        return "🎵";
                    }
                }
            }
            // A whitespace-only icon passes every check and trims to an empty string.
            return ic.Trim();
        }

        /// <summary>
        /// Built-in keys get fixed colors; for other keys, keywords are tested in the order shown
        /// and the first hit wins, so "SchoolStart_Gatha" is amber, not purple.
        /// </summary>
        public Color GetAccentColor()
        {
            switch (ActionType)
            {
                case "StartMorningSongs": return Color.FromRgb(14, 165, 233); // Sky Blue
                case "MorningAssembly": return Color.FromRgb(245, 158, 11); // Amber
                case "SingleBell": return Color.FromRgb(16, 185, 129); // Emerald
                case "DoubleBell": return Color.FromRgb(234, 88, 12); // Deep Orange
                case "TripleBell": return Color.FromRgb(239, 68, 68); // Red
                case "SchoolDismissal": return Color.FromRgb(244, 63, 94); // Rose
                case "PlayMorningGatha": return Color.FromRgb(168, 85, 247); // Purple
                case "PlayEndGatha": return Color.FromRgb(168, 85, 247); // Purple
                case "StopSongs": return Color.FromRgb(100, 116, 139); // Slate Muted
                default:
                    if (ActionType != null)
                    {
                        if (ActionType.IndexOf("SchoolStart", StringComparison.OrdinalIgnoreCase) >= 0)
                            return Color.FromRgb(245, 158, 11); // Amber
                        if (ActionType.IndexOf("Gatha", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            ActionType.IndexOf("Vandana", StringComparison.OrdinalIgnoreCase) >= 0)
                            return Color.FromRgb(168, 85, 247); // Purple
                        if (ActionType.IndexOf("Interval", StringComparison.OrdinalIgnoreCase) >= 0)
                            return Color.FromRgb(234, 88, 12); // Orange
                        if (ActionType.IndexOf("SchoolEnd", StringComparison.OrdinalIgnoreCase) >= 0)
                            return Color.FromRgb(244, 63, 94); // Rose
                        if (ActionType.IndexOf("Period", StringComparison.OrdinalIgnoreCase) >= 0)
                            return Color.FromRgb(16, 185, 129); // Green
                    }
                    return Color.FromRgb(59, 130, 246); // Default Blue
            }
        }

        /// <summary>
        /// Null, empty or "All" means every day; otherwise the three-letter abbreviation is
        /// searched case-insensitively as a substring, so "mon,wed" and "Monday" both match Monday.
        /// </summary>
        public bool IsDayActive(DayOfWeek dow)
        {
            if (string.IsNullOrEmpty(Days) || Days.Equals("All", StringComparison.OrdinalIgnoreCase))
                return true;

            string dayStr;
            switch (dow)
            {
                case DayOfWeek.Monday: dayStr = "Mon"; break;
                case DayOfWeek.Tuesday: dayStr = "Tue"; break;
                case DayOfWeek.Wednesday: dayStr = "Wed"; break;
                case DayOfWeek.Thursday: dayStr = "Thu"; break;
                case DayOfWeek.Friday: dayStr = "Fri"; break;
                case DayOfWeek.Saturday: dayStr = "Sat"; break;
                case DayOfWeek.Sunday: dayStr = "Sun"; break;
                // Only reached for DayOfWeek values outside the seven defined ones.
                default: return false;
            }

            return Days.IndexOf(dayStr, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// A user-defined action: an audio file played with optional bells, a delay, repeats and a
    /// relative volume.
    /// </summary>
    public class CustomAction
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AudioFilePath { get; set; }
        public string BellSequence { get; set; } // e.g. "None" (No bell), "DoubleBellBefore" (2 bells before), "DoubleBellAfter" (2 bells after), "DoubleBeforeAndAfter" (2 bells before & after)
        public double DelaySeconds { get; set; } // Delay between bell and audio (e.g. 3.0 seconds)
        public string Icon { get; set; } // Emoji symbol
        /// <summary>
        /// Not set in the constructor, so it defaults to 0.
        /// </summary>
        public int ActionRepeatCount { get; set; } // Number of repeats after the first play; 0 plays it once
        public double Volume { get; set; } // Fraction of the master volume (1.0 = master)

        public CustomAction()
        {
            // Only 8 of the 32 hex digits are kept; this Id is the value a ScheduleEvent stores in
            // ActionType to refer to this action.
            Id = "Custom_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Name = "New Custom Action";
            AudioFilePath = "";
            BellSequence = "DoubleBellBefore";
            DelaySeconds = 3.0;
            Icon = "🎵";
            Volume = 1.0;
        }

        /// <summary>
        /// Unknown sequence keys are shown as they are, and a null one shows as an empty string.
        /// </summary>
        public string GetBellSequenceDisplayName()
        {
            switch (BellSequence)
            {
                case "None": return "Audio Only (No Bell)";
                case "BellBefore": return "1 Bell Before Audio";
                case "DoubleBellBefore": return "2 Bells Before Audio";
                case "TripleBellBefore": return "3 Bells Before Audio";
                case "BellAfter": return "1 Bell After Audio";
                case "DoubleBellAfter": return "2 Bells After Audio";
                case "DoubleBeforeAndAfter": return "2 Bells Before & 2 Bells After Audio";
                default: return BellSequence ?? "";
            }
        }
    }
}
