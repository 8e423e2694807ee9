/*
 * Defines plain data holders for media playback sync, standby display settings, presentation decks
 * and the live presentation state, each exposing only public get/set properties. Two of them,
 * DisplayStandbyConfig and PresentationState, add a Clone method that copies every property while
 * replacing nulls and non-positive numbers with fixed defaults. A caller can therefore clone a
 * freshly constructed or partly filled instance to get a fully populated copy. The other two types
 * apply no defaults, so their strings and list can be null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Web.Script.Serialization;

namespace SchoolBellSystem
{
    public class PlaybackSyncState
    {
        public string MediaType { get; set; }
        public string MediaId { get; set; }
        public string Title { get; set; }
        public string StreamSource { get; set; }
        public bool IsPlaying { get; set; }
        public double PositionSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public long UpdatedAtMs { get; set; }
    }

    public class DisplayStandbyConfig
    {
        public string Mode { get; set; }
        public string ActiveFile { get; set; }
        public string Fit { get; set; }
        public int SlideSeconds { get; set; }
        public string OverlayTitle { get; set; }
        public string OverlaySubtitle { get; set; }
        public bool ShowOnMainPc { get; set; }
        public long Version { get; set; }

        /// <summary>
        /// Returns a normalized copy: null strings become "default", "cover" or empty, and a
        /// SlideSeconds of 0 or -3 becomes 8, while ShowOnMainPc and Version are copied unchanged.
        /// </summary>
        public DisplayStandbyConfig Clone()
        {
            return new DisplayStandbyConfig
            {
                Mode = Mode ?? "default",
                ActiveFile = ActiveFile ?? string.Empty,
                Fit = Fit ?? "cover",
                SlideSeconds = SlideSeconds > 0 ? SlideSeconds : 8,
                OverlayTitle = OverlayTitle ?? string.Empty,
                OverlaySubtitle = OverlaySubtitle ?? string.Empty,
                ShowOnMainPc = ShowOnMainPc,
                Version = Version
            };
        }
    }

    /// <summary>
    /// Unlike PresentationState, this type has no Clone, so Slides stays null unless assigned.
    /// </summary>
    public class PresentationDeckInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public int SlideCount { get; set; }
        public List<string> Slides { get; set; }
        public string PdfFile { get; set; }
        public long CreatedUtcMs { get; set; }
    }

    public class PresentationState
    {
        public bool Active { get; set; }
        public string DeckId { get; set; }
        public string DeckName { get; set; }
        public string Kind { get; set; }
        public int CurrentSlide { get; set; }
        public int SlideCount { get; set; }
        public List<string> Slides { get; set; }
        public string PdfFile { get; set; }
        public bool Blackout { get; set; }
        public bool AutoPlay { get; set; }
        public int AutoPlaySeconds { get; set; }
        public bool Loop { get; set; }
        public bool ShowOnMainPc { get; set; }
        public long Version { get; set; }

        /// <summary>
        /// Builds a normalized copy. Null strings get defaults, and a CurrentSlide, SlideCount or
        /// AutoPlaySeconds of zero or less becomes 1, 1 or 8. Each value is checked on its own, so
        /// CurrentSlide 5 with SlideCount 3 stays 5.
        /// </summary>
        public PresentationState Clone()
        {
            return new PresentationState
            {
                Active = Active,
                DeckId = DeckId ?? string.Empty,
                DeckName = DeckName ?? string.Empty,
                Kind = Kind ?? "slides",
                CurrentSlide = CurrentSlide > 0 ? CurrentSlide : 1,
                SlideCount = SlideCount > 0 ? SlideCount : 1,
                Slides = Slides != null ? new List<string>(Slides) : new List<string>(),
                PdfFile = PdfFile ?? string.Empty,
                Blackout = Blackout,
                AutoPlay = AutoPlay,
                AutoPlaySeconds = AutoPlaySeconds > 0 ? AutoPlaySeconds : 8,
                Loop = Loop,
                ShowOnMainPc = ShowOnMainPc,
                Version = Version
            };
        }
    }
}
