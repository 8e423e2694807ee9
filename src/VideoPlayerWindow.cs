using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SchoolBellSystem
{
    /// <summary>
    /// Full-screen player for a list of video or audio files. At the end of a file the repeat
    /// mode decides what follows: "loop_one" plays it again, "loop_all" (and null) goes on to the
    /// next file with wrap-around, and "once" stops and closes the window. The (volume) form is
    /// an empty window that hosts the YouTube kiosk browser.
    /// </summary>
    public class VideoPlayerWindow : Window
    {
        private List<string> _files = new List<string>();
        private int _index;
        private double _volume;
        private string _repeatMode = "loop_all";
        private bool _isPlaying;
        private Process _youtubeProcess;

        private MediaElement _media;
        private TextBlock _txtTrackTitle;
        private TextBlock _txtOverlay;

        public event Action<string> LogMessage;

        public bool IsEmbeddedMode { get; set; }
        public bool IsTvRemote { get; set; }

        /// <summary>
        /// Text shown at the top of the window. Empty text hides the bar.
        /// </summary>
        public string OverlayText
        {
            get { return _txtOverlay.Text; }
            set
            {
                _txtOverlay.Text = value ?? "";
                _txtOverlay.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool IsMediaPlaying { get { return _isPlaying; } }

        /// <summary>
        /// The repeat mode wins over loop; loop only decides when the mode is null.
        /// </summary>
        public VideoPlayerWindow(List<string> files, int startIndex, double volume, bool loop = true, string repeatMode = null) : this(volume)
        {
            if (files != null) _files = new List<string>(files);
            _index = Math.Max(0, Math.Min(startIndex, _files.Count - 1));
            _repeatMode = repeatMode ?? (loop ? "loop_all" : "once");
            Topmost = true;
            Loaded += (s, e) => PlayCurrent();
        }

        public VideoPlayerWindow(double volume)
        {
            _volume = volume;

            Title = "School Bell Media Player";
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.Black;
            Foreground = Brushes.White;

            // Esc stops playback and leaves the full-screen window.
            KeyDown += (s, e) => { if (e.Key == Key.Escape) StopMedia(); };

            // The media and a kiosk browser started by this window end with it.
            Closed += (s, e) =>
            {
                try { _media.Stop(); _media.Close(); } catch { }
                _isPlaying = false;
                // A closed player reports no media, so the portal does not keep showing its last file.
                _files.Clear();
                try { if (_youtubeProcess != null && !_youtubeProcess.HasExited) _youtubeProcess.Kill(); } catch { }
            };

            BuildUI();
        }

        private void BuildUI()
        {
            var mainGrid = new Grid { Background = Brushes.Black };

            _media = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                Stretch = Stretch.Uniform,
                Volume = _volume
            };
            _media.MediaOpened += (s, e) =>
            {
                // Audio files have no picture, so their title is shown instead.
                _txtTrackTitle.Visibility = _media.HasVideo ? Visibility.Collapsed : Visibility.Visible;
            };
            _media.MediaEnded += (s, e) => OnMediaEnded();
            _media.MediaFailed += (s, e) =>
            {
                Log("⚠️ Media player could not play " + Path.GetFileName(CurrentFile) + ": " + e.ErrorException.Message);
                StopMedia();
            };
            mainGrid.Children.Add(_media);

            _txtTrackTitle = new TextBlock
            {
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(40),
                Visibility = Visibility.Collapsed
            };
            mainGrid.Children.Add(_txtTrackTitle);

            _txtOverlay = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                Background = new SolidColorBrush(Color.FromArgb(160, 15, 23, 42)),
                Padding = new Thickness(16, 8, 16, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 20, 0, 0),
                Visibility = Visibility.Collapsed
            };
            mainGrid.Children.Add(_txtOverlay);

            this.Content = mainGrid;
        }

        private string CurrentFile { get { return _files.Count > 0 ? _files[_index] : ""; } }

        private void Log(string msg)
        {
            if (LogMessage != null) LogMessage(msg);
        }

        private void PlayCurrent()
        {
            if (_files.Count == 0) return;
            string path = CurrentFile;
            _txtTrackTitle.Text = "🎵 " + Path.GetFileNameWithoutExtension(path);
            _media.Source = new Uri(Path.GetFullPath(path));
            _media.Volume = _volume;
            _media.Play();
            _isPlaying = true;
            Log("▶ Media player: " + Path.GetFileName(path));
        }

        private void OnMediaEnded()
        {
            string mode = (_repeatMode ?? "loop_all").ToLowerInvariant();
            if (mode == "loop_one") Replay();
            else if (mode == "loop_all") PlayNextTrack();
            else
            {
                Log("⏹ Media player finished: " + Path.GetFileName(CurrentFile));
                StopMedia();
            }
        }

        public void SetVolume(double volume)
        {
            _volume = volume;
            _media.Volume = volume;
        }

        /// <summary>
        /// Absolute position in seconds; a negative value seeks to the start.
        /// </summary>
        public void SeekTo(double seconds)
        {
            _media.Position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        }

        public void PauseMedia()
        {
            _media.Pause();
            _isPlaying = false;
        }

        public void ResumeMedia()
        {
            _media.Play();
            _isPlaying = true;
        }

        /// <summary>
        /// Stops playback and closes the window, so a stopped player never stays on screen.
        /// </summary>
        public void StopMedia()
        {
            try { _media.Stop(); } catch { }
            _isPlaying = false;
            Close();
        }

        public void StopAndClose()
        {
            StopMedia();
        }

        public void SetRepeatMode(string mode)
        {
            _repeatMode = mode;
        }

        /// <summary>
        /// Replaces the list without interrupting the current file; playback goes on from its place
        /// in the new list (or from the start when it is not there).
        /// </summary>
        public void UpdatePlaylist(List<string> files)
        {
            if (files == null || files.Count == 0) return;
            string current = CurrentFile;
            _files = new List<string>(files);
            _index = Math.Max(0, _files.FindIndex(f => string.Equals(f, current, StringComparison.OrdinalIgnoreCase)));
        }

        public void Replay()
        {
            _media.Position = TimeSpan.Zero;
            ResumeMedia();
        }

        public void PlayNextTrack()
        {
            if (_files.Count == 0) return;
            _index = (_index + 1) % _files.Count;
            PlayCurrent();
        }

        public void PlayPreviousTrack()
        {
            if (_files.Count == 0) return;
            _index = (_index - 1 + _files.Count) % _files.Count;
            PlayCurrent();
        }

        /// <summary>
        /// Safe to call from the portal's threads: the state is read on this window's thread.
        /// UpdatedAtMs is in Unix-epoch milliseconds, the portal's clock.
        /// </summary>
        public PlaybackSyncState GetPlaybackSyncSnapshot()
        {
            if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => GetPlaybackSyncSnapshot());

            string path = CurrentFile;
            bool isMorning = path.IndexOf(Path.Combine("Audio", "MorningSongs"), StringComparison.OrdinalIgnoreCase) >= 0;
            return new PlaybackSyncState
            {
                MediaType = "video",
                MediaId = Path.GetFileName(path),
                Title = Path.GetFileNameWithoutExtension(path),
                StreamSource = isMorning ? "morning" : "shared",
                IsPlaying = _isPlaying,
                PositionSeconds = _media.Position.TotalSeconds,
                DurationSeconds = _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan.TotalSeconds : 0,
                UpdatedAtMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
            };
        }

        /// <summary>
        /// Opens the URL full-screen in Edge or Chrome in kiosk mode (with its own profile folder,
        /// so a browser already open does not take the page), or with the default handler when
        /// neither is installed. A browser started earlier by this window is ended first.
        /// </summary>
        public Process PlayYouTubeKiosk(string url)
        {
            try { if (_youtubeProcess != null && !_youtubeProcess.HasExited) _youtubeProcess.Kill(); } catch { }
            _youtubeProcess = null;

            string browser = null;
            foreach (string candidate in new[] {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe" })
            {
                if (File.Exists(candidate)) { browser = candidate; break; }
            }

            string profile = Path.Combine(Path.GetTempPath(), "SchoolBellKiosk");
            ProcessStartInfo psi = browser != null
                ? new ProcessStartInfo(browser, $"--user-data-dir=\"{profile}\" --kiosk \"{url}\" --autoplay-policy=no-user-gesture-required --no-first-run --no-default-browser-check") { UseShellExecute = false }
                : new ProcessStartInfo(url) { UseShellExecute = true };
            _youtubeProcess = Process.Start(psi);
            Log("📺 YouTube kiosk opened: " + url);
            return _youtubeProcess;
        }

        public Process GetYoutubeProcess()
        {
            return _youtubeProcess;
        }
    }
}
