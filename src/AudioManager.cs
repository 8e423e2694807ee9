/*
 * Drives a school's audio through two WPF MediaPlayer instances: one for bell tones and one for
 * songs, prayers, announcements and the emergency siren. Bell rings, multi-bell sequences and
 * single tracks each take an onComplete callback that runs after the sound ends plus an optional
 * delay, carried on DispatcherTimers, so callers chain the steps of a schedule by nesting
 * callbacks. Audio files are found in folders under the application base directory, with the
 * current working directory as a fallback for bells and morning songs. Flags for playing, paused,
 * looping and emergency are shared by every control method, and StopAll resets all of them along
 * with pending callbacks and timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace SchoolBellSystem
{
    /// <summary>
    /// DispatcherTimer ticks run on the dispatcher of the thread that created the timer, so delayed
    /// callbacks come back on the thread that called in.
    /// </summary>
    public class AudioManager
    {
        /// <summary>
        /// Single pending continuation for _mediaPlayer: each new track overwrites it, and either
        /// the end handler or the failure handler takes it out and runs it once.
        /// </summary>
        private Action _onMediaEndedCallback;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;

        public event Action<string> TrackChanged;
        public event Action<string> LogMessage;

        /// <summary>
        /// Raised when a track on _mediaPlayer plays to its end (not on Stop/StopAll or while the
        /// siren loops). StopAll drops its handlers with the callback, so a stopped track's
        /// handler does not count a later track's end.
        /// </summary>
        public event EventHandler MediaEnded;

        /// <summary>
        /// Bells have their own player, so RingBellOnce does not stop a track on _mediaPlayer and a
        /// bell can sound over a song.
        /// </summary>
        private readonly MediaPlayer _bellPlayer = new MediaPlayer();
        private readonly MediaPlayer _mediaPlayer = new MediaPlayer();

        /// <summary>
        /// Master volume in the range 0 to 1, put on a player each time a track or bell starts.
        /// </summary>
        private double _volume = 0.9;

        // Looping automated playlist states
        private List<string> _playlist = new List<string>();
        /// <summary>
        /// Index into _playlist of the song now playing; PlayCurrentPlaylistItem wraps it to 0 once
        /// it passes the end.
        /// </summary>
        private int _playlistIndex = 0;
        /// <summary>
        /// While true, each song's end advances to the next; PlaySpecialTrack, StopMorningSongs and
        /// StopAll clear it.
        /// </summary>
        private bool _isPlaylistLooping = false;
        /// <summary>
        /// While true, _mediaPlayer's end rewinds the siren instead of running callbacks, and
        /// PauseAll, ResumeAll and ReplayAll return without acting.
        /// </summary>
        private bool _isEmergencyAlertActive = false;

        // Playback state for Morning Songs
        private bool _isMediaPlaying = false;
        /// <summary>
        /// Set only by PauseAll; ResumeAll acts only while it is true.
        /// </summary>
        private bool _isMediaPaused = false;
        /// <summary>
        /// Set when a song or a non-announcement track starts and left set when it ends, so
        /// ReplayAll can rewind a finished track; announcements, the emergency alert and both stop
        /// methods clear it.
        /// </summary>
        private bool _hasReplayableTrack = false;

        /// <summary>
        /// Wait used after a bell or track when the caller passes the -999 default delay together
        /// with a callback; the constructor sets 3.0.
        /// </summary>
        public double DelayAfterBellSeconds { get; set; }
        /// <summary>
        /// Gap between bells of a double or triple ring; a value of 0 or less falls back to 1.8.
        /// </summary>
        public double PauseBetweenBellsSeconds { get; set; }

        public bool IsPlaylistLooping { get { return _isPlaylistLooping; } }
        public bool IsEmergencyAlertActive { get { return _isEmergencyAlertActive; } }
        public bool IsMediaPaused { get { return _isMediaPaused; } }
        public bool IsMediaPlaying { get { return _isMediaPlaying; } }
        public bool HasReplayableTrack { get { return _hasReplayableTrack; } }

        public AudioManager(System.Windows.Threading.Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            DelayAfterBellSeconds = 3.0;
            PauseBetweenBellsSeconds = 1.8;

            _bellPlayer.MediaEnded += BellPlayer_MediaEnded;
            // Handlers run in subscription order, so the error is logged before the failure is
            // treated as the bell's end below.
            _bellPlayer.MediaFailed += (s, e) => Log("Bell playback error: " + e.ErrorException.Message);
            // A failed open or decode ends the bell as its end would, and the next ring opens the
            // file again instead of rewinding the failed media.
            _bellPlayer.MediaFailed += (s, e) => { _loadedBellPath = null; BellPlayer_MediaEnded(s, e); };

            _mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            // A failed track runs its pending callback at once, so a schedule chained on it goes
            // on; MediaEnded is not raised and the playing flags are left as they were.
            _mediaPlayer.MediaFailed += (s, e) =>
            {
                Log("Media playback error: " + e.ErrorException.Message);
                if (_onMediaEndedCallback != null)
                {
                    var fallback = _onMediaEndedCallback;
                    _onMediaEndedCallback = null;
                    fallback();
                }
            };
        }

        /// <summary>
        /// Clamps to 0..1, so 1.4 becomes 1.0 and -0.2 becomes 0, and applies the result to both
        /// players at once, including a track already playing.
        /// </summary>
        public void SetVolume(double vol)
        {
            _volume = Math.Max(0, Math.Min(1.0, vol));
            _bellPlayer.Volume = _volume;
            _mediaPlayer.Volume = _volume;
        }

        public double GetVolume() { return _volume; }

        private void Log(string msg)
        {
            // With no subscribers the message is dropped.
            if (LogMessage != null) LogMessage(msg);
        }

        // ==========================================
        // 1. Flexible Directory Resolution
        // ==========================================

        public string BellToneFilePath { get; set; }

        /// <summary>
        /// The Audio folder under the base directory, the root of every folder resolved below.
        /// </summary>
        public string BasePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio"); } }

        /// <summary>
        /// Reload the bell tone. Call after BellToneFilePath changes.
        /// </summary>
        public void ReloadBellTone(string newPath = null)
        {
            // A null argument keeps the current BellToneFilePath and only forces the reopen below.
            if (newPath != null)
                BellToneFilePath = newPath;
            // Forces MediaPlayer to open the new file on next RingBellOnce call
            try { _bellPlayer.Close(); } catch { }
            // RingBellOnce compares the resolved path against this field to choose between Open
            // and a rewind.
            _loadedBellPath = null;
        }

        /// <summary>
        /// Immediately stops the bell tone if it is currently playing.
        /// </summary>
        public void StopBell()
        {
            try
            {
                _bellPlayer.Stop();
                // Clearing the callback and stopping the pending timer keep a stopped bell from
                // running its onComplete chain.
                _bellCompletedCallback = null;
                // Only the latest timer is held here, as each step of a sequence stores its own
                // timer in _bellTimer before starting it.
                if (_bellTimer != null) _bellTimer.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Resolution order, for BellToneFilePath "Tones\ring.mp3": base dir plus Tones\ring.mp3,
        /// then cwd plus Tones\ring.mp3, then Audio\Bell under the base dir (Bell1.wav, else the
        /// first audio file by sorted full path), then Audio\Bell under the cwd; null when all
        /// miss. Called on every ring, so a file dropped into the folder is used at the next bell.
        /// </summary>
        public string GetBellAudioPath()
        {
            // 1. Prioritize the custom bell tone file path if set
            if (!string.IsNullOrEmpty(BellToneFilePath))
            {
                var p = BellToneFilePath;
                if (!Path.IsPathRooted(p))
                {
                    // Relative paths are tried against the base directory first.
                    p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p);
                }
                if (File.Exists(p)) return p;

                // Fallback: try the current working directory
                string alt = Path.Combine(Directory.GetCurrentDirectory(), BellToneFilePath);
                // Path.Combine returns a rooted second argument unchanged, so this retry only
                // tries a new place for relative paths.
                if (File.Exists(alt)) return alt;
            }

            // 2. Default directory search
            string defaultDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Bell");
            if (Directory.Exists(defaultDir))
            {
                // Bell1.wav wins over any other file in the folder.
                string bellWav = Path.Combine(defaultDir, "Bell1.wav");
                if (File.Exists(bellWav)) return bellWav;

                // Every file is listed and filtered by extension ignoring case; OrderBy uses the
                // default string comparison on full paths, so a.mp3 comes before b.wav.
                var files = Directory.GetFiles(defaultDir, "*.*")
                    .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();

                if (files.Count > 0) return files[0];
            }

            // Fallback: Check current working directory
            string altDir = Path.Combine(Directory.GetCurrentDirectory(), "Audio", "Bell");
            // Skipped when the working directory gives the same folder, so it is not scanned
            // twice.
            if (Directory.Exists(altDir) && !string.Equals(altDir, defaultDir, StringComparison.OrdinalIgnoreCase))
            {
                string bellWav = Path.Combine(altDir, "Bell1.wav");
                if (File.Exists(bellWav)) return bellWav;

                var files = Directory.GetFiles(altDir, "*.*")
                    .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();

                if (files.Count > 0) return files[0];
            }

            // Null sends RingBellOnce to its system-beep fallback.
            return null;
        }

        // =================================================
        // 2. School Tone & Siren Controls
        // =================================================

        public void RingBellOnce(Action onComplete = null, double postBellDelaySeconds = -999)
        {
            string bellPath = GetBellAudioPath();
            // -999 means no value given: the wait is then DelayAfterBellSeconds when there is a
            // callback and 0 otherwise; a given value is used when positive and becomes 0
            // otherwise. With defaults and a callback this gives 3.0, -1.0 gives 0, and 0.4 gives
            // 0.4.
            double delayToUse = (postBellDelaySeconds == -999) ? (onComplete != null ? DelayAfterBellSeconds : 0.0) : (postBellDelaySeconds > 0 ? postBellDelaySeconds : 0.0);

            if (bellPath == null || !File.Exists(bellPath))
            {
                Log("WARNING: No bell audio file found in Audio/Bell! Playing system beep.");
                System.Media.SystemSounds.Beep.Play();

                // Fallback simulated timer if no physical file exists (represents 2s chime duration)
                double simulatedDur = 2.0 + delayToUse;
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(simulatedDur) };
                // Stored so StopBell and StopAll can stop it, in which case onComplete does not
                // run.
                _bellTimer = timer;
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    if (onComplete != null) onComplete();
                };
                timer.Start();
                return;
            }

            Log("Ringing Bell: " + Path.GetFileName(bellPath));
            // Stored in a field rather than passed along because the player's MediaEnded and
            // MediaFailed handlers and the catch below reach the bell's end only through it. A
            // later ring replaces it, so only the latest ring's callback runs.
            _bellCompletedCallback = () =>
            {
                if (delayToUse > 0)
                {
                    Log(string.Format("Bell chime finished. Pausing {0:F1}s before next audio...", delayToUse));
                    // Delay after bell tone ends
                    var delayTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(delayToUse) };
                    _bellTimer = delayTimer;
                    delayTimer.Tick += (s, e) =>
                    {
                        delayTimer.Stop();
                        if (onComplete != null) onComplete();
                    };
                    delayTimer.Start();
                }
                else
                {
                    if (onComplete != null) onComplete();
                }
            };

            try
            {
                // Open is called only when the resolved file differs from the loaded one; the same
                // file is rewound and replayed without reloading.
                if (_loadedBellPath != bellPath)
                {
                    // Set before Open so a MediaFailed raised for this file can clear it again.
                    _loadedBellPath = bellPath;
                    _bellPlayer.Open(new Uri(bellPath, UriKind.Absolute));
                }
                else
                {
                    _bellPlayer.Position = TimeSpan.Zero;
                }
                // Reapplied so the bell follows the current master volume.
                _bellPlayer.Volume = _volume;
                _bellPlayer.Play();
            }
            catch (Exception ex)
            {
                Log("Error playing bell chime: " + ex.Message);
                // A synchronous error runs the completion at once, still followed by its delay, so
                // the sequence goes on without the chime.
                if (_bellCompletedCallback != null)
                {
                    var fallback = _bellCompletedCallback;
                    _bellCompletedCallback = null;
                    fallback();
                }
            }
        }

        // Set by RingBellOnce, invoked when the bell tone finishes.
        private Action _bellCompletedCallback;
        // The running simulated chime, post-bell delay or pause between bells; StopBell and
        // StopAll stop it so a stopped sequence goes no further.
        private System.Windows.Threading.DispatcherTimer _bellTimer;
        private string _loadedBellPath = null; // tracks whether player has the right file

        /// <summary>
        /// The slot is emptied before the call, so a callback that rings again, as RingBellTwice's
        /// does, can store its own completion without having it erased afterward.
        /// </summary>
        private void BellPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (_bellCompletedCallback != null)
            {
                var cb = _bellCompletedCallback;
                _bellCompletedCallback = null;
                cb();
            }
        }

        /// <summary>
        /// With default settings and a callback: bell, no wait (-1.0 gives 0), 1.8 s pause, bell,
        /// 3.0 s, then onComplete. Only the second bell receives the caller's delay and callback.
        /// </summary>
        public void RingBellTwice(Action onComplete = null, double postBellDelaySeconds = -999)
        {
            Log("Ringing Double Bell: Bell 1/2");
            double pauseSec = (PauseBetweenBellsSeconds > 0) ? PauseBetweenBellsSeconds : 1.8;
            RingBellOnce(() =>
            {
                Log(string.Format("Bell 1/2 finished. Waiting {0:F1}s pause before Bell 2/2...", pauseSec));
                var pauseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(pauseSec) };
                // Held in _bellTimer so StopBell or StopAll during the pause keeps the second bell
                // from ringing.
                _bellTimer = pauseTimer;
                pauseTimer.Tick += (s, e) =>
                {
                    pauseTimer.Stop();
                    Log("Ringing Double Bell: Bell 2/2");
                    RingBellOnce(onComplete, postBellDelaySeconds);
                };
                pauseTimer.Start();
            }, -1.0);
        }

        /// <summary>
        /// Same chaining as RingBellTwice with one more stage: bell, pause, bell, pause, bell, then
        /// the caller's delay; with defaults and a callback that is 1.8 s between bells and 3.0 s
        /// after the last.
        /// </summary>
        public void RingBellTriple(Action onComplete = null, double postBellDelaySeconds = -999)
        {
            Log("Ringing Triple Bell: Bell 1/3");
            double pauseSec = (PauseBetweenBellsSeconds > 0) ? PauseBetweenBellsSeconds : 1.8;
            RingBellOnce(() =>
            {
                Log(string.Format("Bell 1/3 finished. Waiting {0:F1}s pause before Bell 2/3...", pauseSec));
                var pauseTimer1 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(pauseSec) };
                _bellTimer = pauseTimer1;
                pauseTimer1.Tick += (s, e) =>
                {
                    pauseTimer1.Stop();
                    Log("Ringing Triple Bell: Bell 2/3");
                    RingBellOnce(() =>
                    {
                        Log(string.Format("Bell 2/3 finished. Waiting {0:F1}s pause before Bell 3/3...", pauseSec));
                        var pauseTimer2 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(pauseSec) };
                        _bellTimer = pauseTimer2;
                        pauseTimer2.Tick += (s2, e2) =>
                        {
                            pauseTimer2.Stop();
                            Log("Ringing Triple Bell: Bell 3/3");
                            RingBellOnce(onComplete, postBellDelaySeconds);
                        };
                        pauseTimer2.Start();
                    }, -1.0);
                };
                pauseTimer1.Start();
            }, -1.0);
        }

        // =================================================
        // 3. Morning Songs Playlist Resolution
        // =================================================

        public List<string> GetMorningSongs()
        {
            // Uses the base directory's folder when it exists, otherwise the working directory's;
            // returns an empty list, never null, when neither exists.
            string songsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "MorningSongs");
            if (!Directory.Exists(songsDir))
            {
                songsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audio", "MorningSongs");
            }

            var songs = new List<string>();
            if (Directory.Exists(songsDir))
            {
                var audioFiles = Directory.GetFiles(songsDir, "*.*")
                    .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();
                songs.AddRange(audioFiles);
            }
            return songs;
        }

        /// <summary>
        /// Same folder choice as GetMorningSongs but keeps video extensions; here the list is only
        /// counted, by HasMorningVideos.
        /// </summary>
        public List<string> GetMorningVideos()
        {
            string songsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "MorningSongs");
            if (!Directory.Exists(songsDir))
            {
                songsDir = Path.Combine(Directory.GetCurrentDirectory(), "Audio", "MorningSongs");
            }

            var videos = new List<string>();
            if (Directory.Exists(songsDir))
            {
                var videoFiles = Directory.GetFiles(songsDir, "*.*")
                    .Where(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();
                videos.AddRange(videoFiles);
            }
            return videos;
        }

        public bool HasMorningVideos()
        {
            return GetMorningVideos().Count > 0;
        }

        public void StartMorningSongs()
        {
            // The list is taken once, so files added later are not seen until this is called
            // again. With no songs it reports through TrackChanged and leaves looping off.
            _playlist = GetMorningSongs();
            if (_playlist.Count == 0)
            {
                Log("NOTICE: No children song files found in Audio/MorningSongs folder.");
                if (TrackChanged != null) TrackChanged("No songs in Audio/MorningSongs");
                return;
            }

            _isPlaylistLooping = true;
            // A restart begins at the first song.
            _playlistIndex = 0;
            PlayCurrentPlaylistItem();
        }

        private void PlayCurrentPlaylistItem()
        {
            // After StopMorningSongs or a special track has cleared the flag, a late call plays
            // nothing.
            if (!_isPlaylistLooping || _playlist.Count == 0) return;
            // With three songs, the end of song three raises the index to 3, which becomes 0, so
            // the list repeats until stopped.
            if (_playlistIndex >= _playlist.Count) _playlistIndex = 0;

            string path = _playlist[_playlistIndex];
            Log(string.Format("Playing Morning Song ({0}/{1}): {2}", _playlistIndex + 1, _playlist.Count, Path.GetFileName(path)));
            if (TrackChanged != null) TrackChanged(Path.GetFileName(path));

            // The flag is checked again when the song ends, so a stop between start and end ends
            // the loop.
            _onMediaEndedCallback = () =>
            {
                if (_isPlaylistLooping)
                {
                    _playlistIndex++;
                    PlayCurrentPlaylistItem();
                }
            };

            _mediaPlayer.Open(new Uri(path, UriKind.Absolute));
            _mediaPlayer.Volume = _volume;
            _mediaPlayer.Play();

            _isMediaPlaying = true;
            _isMediaPaused = false;
            _hasReplayableTrack = true;
        }

        /// <summary>
        /// Unlike StopAll, it leaves the bell player, its timers and MediaEnded subscribers alone.
        /// </summary>
        public void StopMorningSongs()
        {
            _isPlaylistLooping = false;
            _isMediaPlaying = false;
            _isMediaPaused = false;
            _hasReplayableTrack = false;
            _mediaPlayer.Stop();
            try { _mediaPlayer.Close(); } catch { }
            // Dropping the callback after Close leaves no song continuation pending after the
            // stop.
            _onMediaEndedCallback = null;
            Log("Morning Songs stopped.");
            if (TrackChanged != null) TrackChanged("Stopped");
        }

        // =================================================
        // 3.5. Special Formal Gathas & Prayers Resolver
        // =================================================

        public string GetMorningGathaPath()
        {
            // Searches only under the base directory, with no working-directory fallback; the
            // first audio file by sorted full path is used, and null leads PlaySpecialTrack into
            // its missing-file wait.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "MorningGatha");
            if (Directory.Exists(dir))
            {
                var files = Directory.GetFiles(dir, "*.*")
                    .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();
                if (files.Count > 0) return files[0];
            }
            return null;
        }

        public string GetEndGathaPath()
        {
            // Same rule as GetMorningGathaPath, applied to the EndGatha folder.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "EndGatha");
            if (Directory.Exists(dir))
            {
                var files = Directory.GetFiles(dir, "*.*")
                    .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f).ToList();
                if (files.Count > 0) return files[0];
            }
            return null;
        }

        public void PlayMorningGatha(Action onComplete, double postDelaySeconds = 0.0)
        {
            // The default of 0.0, not -999, means no wait follows unless the caller passes one;
            // DelayAfterBellSeconds is not applied here.
            string path = GetMorningGathaPath();
            PlaySpecialTrack(path, "Morning Buddha Gatha", onComplete, postDelaySeconds);
        }

        public void PlayEndGatha(Action onComplete, double postDelaySeconds = 0.0)
        {
            string path = GetEndGathaPath();
            PlaySpecialTrack(path, "End-of-School Buddha Gatha", onComplete, postDelaySeconds);
        }

        /// <summary>
        /// Plays one track in place of any song loop and runs onComplete after its end or failure,
        /// plus a delay worked out by the same -999 rule as RingBellOnce.
        /// </summary>
        private void PlaySpecialTrack(string path, string title, Action onComplete, double postDelaySeconds = -999)
        {
            _isPlaylistLooping = false; // disable normal playlist
            _mediaPlayer.Stop();

            double delayToUse = (postDelaySeconds == -999) ? (onComplete != null ? DelayAfterBellSeconds : 0.0) : (postDelaySeconds > 0 ? postDelaySeconds : 0.0);

            if (path == null || !File.Exists(path))
            {
                Log(string.Format("WARNING: No audio file found for {0}! Skipping in 3s...", title));
                if (TrackChanged != null) TrackChanged(title + " (Missing File)");

                // Return callback after fallback 3s + delay
                double total = 3.0 + delayToUse;
                var fallbackTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(total) };
                fallbackTimer.Tick += (s, e) =>
                {
                    fallbackTimer.Stop();
                    if (onComplete != null) onComplete();
                };
                fallbackTimer.Start();
                return;
            }

            Log(string.Format("Playing {0}: {1}", title, Path.GetFileName(path)));
            if (TrackChanged != null) TrackChanged(title + ": " + Path.GetFileName(path));

            // Runs once from MediaPlayer_MediaEnded or the MediaFailed handler, which clear the
            // slot first.
            _onMediaEndedCallback = () =>
            {
                Log(string.Format("{0} finished playback.", title));
                if (TrackChanged != null) TrackChanged("Finished " + title);

                if (delayToUse > 0)
                {
                    Log(string.Format("Waiting {0:F1}s pause after {1} before next action...", delayToUse, title));
                    // Delay after song ends
                    var delayTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(delayToUse) };
                    delayTimer.Tick += (s, e) =>
                    {
                        delayTimer.Stop();
                        if (onComplete != null) onComplete();
                    };
                    delayTimer.Start();
                }
                else
                {
                    if (onComplete != null) onComplete();
                }
            };

            _mediaPlayer.Open(new Uri(path, UriKind.Absolute));
            _mediaPlayer.Volume = _volume;
            _mediaPlayer.Play();

            _isMediaPlaying = true;
            _isMediaPaused = false;
            
            // Titles containing "PA Announcement" in any case mark a one-off track: ReplayAll
            // refuses it and its end closes the player.
            bool isAnnouncement = (title != null && title.IndexOf("PA Announcement", StringComparison.OrdinalIgnoreCase) >= 0);
            _hasReplayableTrack = !isAnnouncement;
        }

        /// <summary>
        /// Public entry to PlaySpecialTrack; the title goes to TrackChanged and the log and decides
        /// replayability as above.
        /// </summary>
        public void PlayCustomTrack(string path, string title, Action onComplete = null, double postDelaySeconds = -999)
        {
            PlaySpecialTrack(path, title, onComplete, postDelaySeconds);
        }

        /// <summary>
        /// Plays a custom action's audio with no wait after it. volume is a fraction of the master
        /// volume; the next track or StopAll puts _volume back on the player.
        /// </summary>
        public void PlayCustomAudio(string path, double volume, Action onComplete)
        {
            PlayCustomTrack(path, Path.GetFileName(path), onComplete, 0);
            // Set after playback starts, with the argument clamped to 0..1 first: master 0.9 and
            // volume 0.5 give 0.45.
            _mediaPlayer.Volume = _volume * Math.Max(0, Math.Min(1.0, volume));
        }

        // =================================================
        // 4. Continuous Emergency Siren (LOOPED)
        // =================================================

        public void StartEmergencyAlert()
        {
            // StopAll clears every pending callback, timer and MediaEnded subscriber and resets
            // the flag, which is why the flag is raised only after it.
            StopAll();
            _isEmergencyAlertActive = true;
            _hasReplayableTrack = false;

            // Force system maximum volume for emergency
            try { WindowsMasterVolume.SetVolume(1.0f); } catch { }

            string audioPath = EmergencySirenGenerator.ResolveEmergencyAudioPath();

            // With a siren file, MediaPlayer_MediaEnded keeps it looping while the flag holds.
            if (!string.IsNullOrEmpty(audioPath) && File.Exists(audioPath))
            {
                Log("🚨 EMERGENCY ALERT STARTED: Broadcasting continuous siren (" + Path.GetFileName(audioPath) + ")");
                if (TrackChanged != null) TrackChanged("🚨 EMERGENCY SIREN ACTIVE");

                _mediaPlayer.Open(new Uri(audioPath, UriKind.Absolute));
                // Full player volume rather than the master volume; StopAll puts _volume back.
                _mediaPlayer.Volume = 1.0;
                _mediaPlayer.Play();

                _isMediaPlaying = true;
                _isMediaPaused = false;
            }
            else
            {
                Log("🚨 EMERGENCY ALERT STARTED: Ringing continuous emergency alarm bell.");
                if (TrackChanged != null) TrackChanged("🚨 EMERGENCY BELL ACTIVE");
                
                // Loop the bell with a delay between
                Action loopBell = null;
                // Each triple ring ends 0.4 s later by restarting the whole alert, which runs
                // StopAll and rings again, so the bell repeats until something clears the flag.
                loopBell = () =>
                {
                    if (_isEmergencyAlertActive) StartEmergencyAlert(); // continuous
                };
                RingBellTriple(loopBell, 0.4);
            }
        }

        /// <summary>
        /// Handles a natural end of _mediaPlayer; stops do not pass through here.
        /// </summary>
        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (_isEmergencyAlertActive)
            {
                // Loop continuous emergency siren
                try
                {
                    // Rewinding keeps the siren going without reopening the file; MediaEnded
                    // subscribers and the pending callback are not run.
                    _mediaPlayer.Position = TimeSpan.Zero;
                    _mediaPlayer.Volume = 1.0;
                    _mediaPlayer.Play();
                }
                catch { }
            }
            else
            {
                _isMediaPlaying = false;
                _isMediaPaused = false;

                // Tracks that cannot be replayed and are not part of the song loop, such as
                // announcements, are closed at their end; others stay open so ReplayAll can rewind
                // them.
                if (!_hasReplayableTrack && !_isPlaylistLooping)
                {
                    try
                    {
                        _mediaPlayer.Stop();
                        _mediaPlayer.Close();
                    }
                    catch { }
                }

                // The slot is cleared before MediaEnded and the call because either may start the
                // next track and store a new callback in this same slot, which must not run for
                // this track.
                var cb = _onMediaEndedCallback;
                _onMediaEndedCallback = null;
                // Subscribers are told of the end before the track's own continuation runs.
                if (MediaEnded != null) MediaEnded(this, EventArgs.Empty);
                if (cb != null) cb();
            }
        }

        // =================================================
        // 5. Manual Controls (Pause / Resume / Stop)
        // =================================================

        public void PauseAll()
        {
            // Acts only while something on _mediaPlayer plays; bells are not paused and the siren
            // cannot be.
            if (!_isMediaPlaying || _isEmergencyAlertActive) return;
            try
            {
                _mediaPlayer.Pause();
                _isMediaPlaying = false;
                _isMediaPaused = true;
                Log("Audio paused remotely.");
            }
            catch { }
        }

        public void ResumeAll()
        {
            // Only a track paused by PauseAll is resumed; a track that ended is left for
            // ReplayAll.
            if (!_isMediaPaused || _isEmergencyAlertActive) return;
            try
            {
                _mediaPlayer.Play();
                _isMediaPlaying = true;
                _isMediaPaused = false;
                Log("Audio resumed remotely.");
            }
            catch { }
        }

        public void ReplayAll()
        {
            // Also works after a track has ended, as its end leaves the media open and the flag
            // set.
            if (!_hasReplayableTrack || _isEmergencyAlertActive) return;
            try
            {
                _mediaPlayer.Position = TimeSpan.Zero;
                _mediaPlayer.Play();
                _isMediaPlaying = true;
                _isMediaPaused = false;
                Log("Audio replayed remotely.");
            }
            catch { }
        }

        public void SetMute(bool muted)
        {
            // Only _mediaPlayer is muted; bells still sound.
            try { _mediaPlayer.IsMuted = muted; } catch { }
        }

        /// <summary>
        /// Position of the current track in seconds; 0 when nothing is open.
        /// </summary>
        public double GetCurrentPosition()
        {
            // Errors from the player are reported as position 0.
            try { return _mediaPlayer.Position.TotalSeconds; } catch { return 0; }
        }

        /// <summary>
        /// Moves the current track to an absolute position; below 0 means the start.
        /// </summary>
        public void Seek(double seconds)
        {
            // A negative value such as -5 becomes 0.
            try { _mediaPlayer.Position = TimeSpan.FromSeconds(Math.Max(0, seconds)); } catch { }
        }

        public void StopAll()
        {
            // Clearing the emergency flag first ends both the siren loop and the bell loop, whose
            // restart checks it.
            _isEmergencyAlertActive = false;
            _isPlaylistLooping = false;
            _isMediaPlaying = false;
            _isMediaPaused = false;
            _hasReplayableTrack = false;
            
            _onMediaEndedCallback = null;
            MediaEnded = null;
            _bellCompletedCallback = null;
            // Stopping the held timer ends a bell sequence or the emergency bell loop at its
            // current step.
            if (_bellTimer != null) _bellTimer.Stop();
            
            // Errors from stopping are ignored so the volume reset and the bell stop below still
            // run.
            try { _mediaPlayer.Stop(); _mediaPlayer.Close(); } catch { }
            // Undoes the 1.0 set for the siren or the scaled volume from PlayCustomAudio.
            _mediaPlayer.Volume = _volume; // restore volume limit
            try { _bellPlayer.Stop(); } catch { }
            
            Log("All audio stopped manually.");
            if (TrackChanged != null) TrackChanged("None (Stopped)");
        }
    }
}
