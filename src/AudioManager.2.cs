using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media;
using System.Media;

namespace SchoolBellSystem
{
    public class AudioManager
    {
        private readonly MediaPlayer _bellPlayer = new MediaPlayer();
        private readonly MediaPlayer _mediaPlayer = new MediaPlayer();
        private double _volume = 0.9;
        private List<string> _playlist = new List<string>();
        private int _playlistIndex = 0;
        private bool _isPlaylistLooping = false;

        private Action _onMediaEndedCallback;
        private readonly Dispatcher _dispatcher;

        public event Action<string> TrackChanged;
        public event Action<string> LogMessage;

        public double DelayAfterBellSeconds { get; set; }
        public double PauseBetweenBellsSeconds { get; set; }

        /// <summary>
        /// All timers are DispatcherTimers and all callbacks run through MediaPlayer events, so
        /// this class is meant to be used from the dispatcher thread that owns the players.
        /// </summary>
        public AudioManager(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            this.DelayAfterBellSeconds = 3.0;
            this.PauseBetweenBellsSeconds = 1.8;
            this._bellPlayer.MediaEnded += new EventHandler(this.BellPlayer_MediaEnded);
            // Bell failures are only logged and _bellCompletedCallback stays pending, so
            // onComplete for that chime is not called here.
            this._bellPlayer.MediaFailed += (sender, e) => this.Log("Bell playback error: " + e.ErrorException.Message);
            this._mediaPlayer.MediaEnded += new EventHandler(this.MediaPlayer_MediaEnded);
            // A failed track would never raise MediaEnded. Running the pending callback here lets
            // the playlist or special-track sequence move on instead of stalling. A failing
            // playlist track therefore skips to the next one.
            this._mediaPlayer.MediaFailed += (sender, e) => {
                this.Log("Media playback error: " + e.ErrorException.Message);
                if (this._onMediaEndedCallback != null)
                {
                    Action cb = this._onMediaEndedCallback;
                    this._onMediaEndedCallback = null;
                    cb();
                }
            };
        }

        public void SetVolume(double vol)
        {
            // The volume is clamped to [0, 1] and stored, so players opened later also get it when
            // they start.
            this._volume = Math.Max(0.0, Math.Min(1.0, vol));
            this._bellPlayer.Volume = this._volume;
            this._mediaPlayer.Volume = this._volume;
        }

        public double GetVolume()
        {
            return this._volume;
        }

        private void Log(string msg)
        {
            if (LogMessage != null) LogMessage(msg);
        }

        public string BellToneFilePath { get; set; }

        public void ReloadBellTone(string newPath = null)
        {
            if (newPath != null)
            {
                this.BellToneFilePath = newPath;
            }
            // Force reload by closing player
            try { this._bellPlayer.Close(); } catch { }
            // Only clearing the cache makes the next RingBellOnce call Open again; Close alone
            // leaves _loadedBellPath matching.
            this._loadedBellPath = null; // clear cached path so next play reloads
        }

        public void StopBell() {
            try {
                _bellPlayer.Stop();
                // Clearing the callback means a stopped chime never calls its onComplete. Timers
                // already started still fire.
                _bellCompletedCallback = null;
            } catch { }
        }

        public string GetBellAudioPath()
        {
            // 1. Check if user has selected a specific bell tone
            if (!string.IsNullOrEmpty(this.BellToneFilePath))
            {
                // Check if it is an absolute path or just a filename
                string absolutePath = this.BellToneFilePath;
                // A relative tone path is tried first against the application folder, then below
                // against the working directory.
                if (!Path.IsPathRooted(absolutePath))
                {
                    // Try combining with BaseDirectory
                    absolutePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, absolutePath);
                }
                if (File.Exists(absolutePath))
                {
                    return absolutePath;
                }
                // Fallback: check in working directory
                string workDirPath = Path.Combine(Directory.GetCurrentDirectory(), this.BellToneFilePath);
                if (File.Exists(workDirPath))
                {
                    return workDirPath;
                }
            }

            // 2. Look for first supported audio file in Audio/Bell folder relative to base & working directory
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string audioBellDir = Path.Combine(baseDir, "Audio", "Bell");

            if (Directory.Exists(audioBellDir))
            {
                // Bell1.wav takes priority, then the first supported file in ordinal-sorted order.
                string bell1 = Path.Combine(audioBellDir, "Bell1.wav");
                if (File.Exists(bell1)) return bell1;
                
                var files = Directory.GetFiles(audioBellDir, "*.*")
                    .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f)
                    .ToList();
                    
                if (files.Count > 0)
                {
                    return files[0];
                }
            }

            string workDir = Directory.GetCurrentDirectory();
            string audioBellDirWork = Path.Combine(workDir, "Audio", "Bell");

            // The working-directory folder is skipped when it is the same as the base folder, so
            // the same folder is not scanned twice.
            if (Directory.Exists(audioBellDirWork) && !string.Equals(audioBellDirWork, audioBellDir, StringComparison.OrdinalIgnoreCase))
            {
                string bell1Work = Path.Combine(audioBellDirWork, "Bell1.wav");
                if (File.Exists(bell1Work)) return bell1Work;
                
                var files = Directory.GetFiles(audioBellDirWork, "*.*")
                    .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f)
                    .ToList();
                    
                if (files.Count > 0)
                {
                    return files[0];
                }
            }

            // Null makes RingBellOnce fall back to the system beep.
            return null;
        }

        private string _loadedBellPath = null;

        /// <summary>
        /// Plays a single bell chime quickly and calls onComplete when finished.
        /// </summary>
        /// <param name="onComplete">Callback called after chime completes</param>
        /// <param name="postBellDelaySeconds">Custom pause after completion. If -999, uses default config based on onComplete.</param>
        public void RingBellOnce(Action onComplete = null, double postBellDelaySeconds = -999.0)
        {
            string bellPath = GetBellAudioPath();
            // -999.0 is the "not given" sentinel: a chime with a callback then waits
            // DelayAfterBellSeconds, and one without waits nothing. Any other value is used as
            // given, with zero or negatives clamped to 0, so -1.0 from the multi-bell methods
            // means "no pause".
            double delayToUse = postBellDelaySeconds == -999.0 ? (onComplete != null ? this.DelayAfterBellSeconds : 0.0) : (postBellDelaySeconds > 0 ? postBellDelaySeconds : 0.0);

            if (bellPath == null || !File.Exists(bellPath))
            {
                // Fallback: System beep
                Log("WARNING: No bell audio file found in Audio/Bell! Playing system beep.");
                SystemSounds.Beep.Play();
                
                // Wait 2s to simulate the chime finishing + delay
                double fallbackTotalDelay = 2.0 + delayToUse;
                var fallbackTimer = new DispatcherTimer() {
                    Interval = TimeSpan.FromSeconds(fallbackTotalDelay)
                };
                fallbackTimer.Tick += (s, e) => {
                    fallbackTimer.Stop();
                    if (onComplete != null) onComplete();
                };
                fallbackTimer.Start();
                return;
            }

            Log("Ringing Bell: " + Path.GetFileName(bellPath));

            // Callback run by BellPlayer_MediaEnded, applying the pause after the chime
            this._bellCompletedCallback = () => {
                if (delayToUse > 0)
                {
                    Log(string.Format("Bell chime finished. Pausing {0:F1}s before next audio...", delayToUse));
                    var delayTimer = new System.Windows.Threading.DispatcherTimer() {
                        Interval = TimeSpan.FromSeconds(delayToUse)
                    };
                    delayTimer.Tick += (s, e) => {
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
                // The path is opened only when it differs from the cached one; otherwise the
                // loaded media is rewound. ReloadBellTone clears the cache so a changed tone file
                // is reopened.
                if (this._loadedBellPath != bellPath)
                {
                    this._loadedBellPath = bellPath;
                    this._bellPlayer.Open(new Uri(bellPath, UriKind.Absolute));
                }
                else
                {
                    this._bellPlayer.Position = TimeSpan.Zero;
                }
                this._bellPlayer.Volume = this._volume;
                this._bellPlayer.Play();
            }
            catch (Exception ex)
            {
                Log("Error playing bell chime: " + ex.Message);
                // Fallback
                if (this._bellCompletedCallback != null)
                {
                    // The callback is cleared before it is invoked, so a later MediaEnded cannot
                    // run the same completion twice.
                    var cb = this._bellCompletedCallback;
                    this._bellCompletedCallback = null;
                    cb();
                }
            }
        }

        private Action _bellCompletedCallback;

        private void BellPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (this._bellCompletedCallback != null)
            {
                Action cb = this._bellCompletedCallback;
                this._bellCompletedCallback = null;
                cb();
            }
        }

        /// <summary>
        /// Plays two successive bell chimes with a configurable pause between them.
        /// </summary>
        public void RingBellTwice(Action onComplete = null, double postBellDelaySeconds = -999.0)
        {
            Log("Ringing Double Bell: Bell 1/2");
            // A zero or negative PauseBetweenBellsSeconds falls back to 1.8s instead of ringing
            // the chimes back to back.
            double pauseSec = this.PauseBetweenBellsSeconds > 0 ? this.PauseBetweenBellsSeconds : 1.8; // time between the two chimes
            RingBellOnce(() => {
                Log(string.Format("Bell 1/2 finished. Waiting {0:F1}s pause before Bell 2/2...", pauseSec));
                var pauseTimer = new System.Windows.Threading.DispatcherTimer() {
                    Interval = TimeSpan.FromSeconds(pauseSec)
                };
                pauseTimer.Tick += (s, e) => {
                    pauseTimer.Stop();
                    Log("Ringing Double Bell: Bell 2/2");
                    RingBellOnce(onComplete, postBellDelaySeconds);
                };
                pauseTimer.Start();
            }, postBellDelaySeconds: -1.0); // Delay 0 inside first chime
        }

        /// <summary>
        /// Plays three successive bell chimes with a configurable pause between each of them.
        /// </summary>
        public void RingBellTriple(Action onComplete = null, double postBellDelaySeconds = -999.0)
        {
            Log("Ringing Triple Bell: Bell 1/3");
            double pauseSec = this.PauseBetweenBellsSeconds > 0 ? this.PauseBetweenBellsSeconds : 1.8;
            RingBellOnce(() => {
                Log(string.Format("Bell 1/3 finished. Waiting {0:F1}s pause before Bell 2/3...", pauseSec));
                var pauseTimer1 = new System.Windows.Threading.DispatcherTimer() {
                    Interval = TimeSpan.FromSeconds(pauseSec)
                };
                pauseTimer1.Tick += (s, e1) => {
                    pauseTimer1.Stop();
                    Log("Ringing Triple Bell: Bell 2/3");
                    RingBellOnce(() => {
                        Log(string.Format("Bell 2/3 finished. Waiting {0:F1}s pause before Bell 3/3...", pauseSec));
                        var pauseTimer2 = new System.Windows.Threading.DispatcherTimer() {
                            Interval = TimeSpan.FromSeconds(pauseSec)
                        };
                        pauseTimer2.Tick += (s, e2) => {
                            pauseTimer2.Stop();
                            Log("Ringing Triple Bell: Bell 3/3");
                            RingBellOnce(onComplete, postBellDelaySeconds);
                        };
                        pauseTimer2.Start();
                    }, postBellDelaySeconds: -1.0);
                };
                pauseTimer1.Start();
            }, postBellDelaySeconds: -1.0);
        }

        public List<string> GetMorningSongs()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(baseDir, "Audio", "MorningSongs");
            // The working directory is used only when the base-directory folder is absent, not
            // when it is empty.
            if (!Directory.Exists(folder))
            {
                // fallback to current directory
                folder = Path.Combine(Directory.GetCurrentDirectory(), "Audio", "MorningSongs");
            }

            List<string> songs = new List<string>();
            if (Directory.Exists(folder))
            {
                var audioFiles = Directory.GetFiles(folder, "*.*")
                    .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f)
                    .ToList();
                // An empty list is returned when neither folder exists, never null.
                songs.AddRange(audioFiles);
            }
            return songs;
        }

        public List<string> GetMorningVideos()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(baseDir, "Audio", "MorningSongs");
            if (!Directory.Exists(folder))
            {
                folder = Path.Combine(Directory.GetCurrentDirectory(), "Audio", "MorningSongs");
            }

            List<string> videos = new List<string>();
            if (Directory.Exists(folder))
            {
                var videoFiles = Directory.GetFiles(folder, "*.*")
                    .Where(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f)
                    .ToList();
                videos.AddRange(videoFiles);
            }
            return videos;
        }

        public bool HasMorningVideos()
        {
            return GetMorningVideos().Count > 0;
        }

        /// <summary>
        /// Starts playing the morning songs in the background, one after another, looping the playlist.
        /// </summary>
        public void StartMorningSongs()
        {
            this._playlist = GetMorningSongs();
            if (this._playlist.Count == 0)
            {
                Log("NOTICE: No children song files found in Audio/MorningSongs folder.");
                if (this.TrackChanged != null) this.TrackChanged("No songs in Audio/MorningSongs");
                return;
            }

            // Start from the first track; the playlist wraps around at the end
            this._isPlaylistLooping = true;
            this._playlistIndex = 0;
            PlayCurrentPlaylistItem();
        }

        private void PlayCurrentPlaylistItem()
        {
            // Returns silently when looping was turned off, which stops the chain after the
            // current track.
            if (!this._isPlaylistLooping || this._playlist.Count == 0)
            {
                return;
            }

            // The index wraps to 0 when it passes the end, which is what makes the playlist loop.
            if (this._playlistIndex >= this._playlist.Count)
            {
                this._playlistIndex = 0;
            }

            string track = this._playlist[this._playlistIndex];
            Log(string.Format("Playing Morning Song ({0}/{1}): {2}", this._playlistIndex + 1, this._playlist.Count, Path.GetFileName(track)));
            if (this.TrackChanged != null) this.TrackChanged(Path.GetFileName(track));

            // The callback is replaced for each track. It advances the index only while looping is
            // still on, so StopMorningSongs or a special track ends the chain.
            _onMediaEndedCallback = () => {
                if (this._isPlaylistLooping)
                {
                    this._playlistIndex++;
                    PlayCurrentPlaylistItem();
                }
            };
            
            this._mediaPlayer.Open(new Uri(track, UriKind.Absolute));
            this._mediaPlayer.Volume = this._volume;
            this._mediaPlayer.Play();
        }

        public void StopMorningSongs()
        {
            this._isPlaylistLooping = false;
            this._mediaPlayer.Stop();
            this._onMediaEndedCallback = null;
            Log("Morning Songs stopped.");
            if (this.TrackChanged != null) this.TrackChanged("Stopped");
        }

        public string GetMorningGathaPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(baseDir, "Audio", "MorningGatha");
            // Unlike bells and songs, prayer files are searched only under the base directory.
            if (Directory.Exists(folder))
            {
                var audioFiles = Directory.GetFiles(folder, "*.*")
                    .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f)
                    .ToList();
                if (audioFiles.Count > 0)
                {
                    return audioFiles[0];
                }
            }
            return null;
        }

        public string GetEndGathaPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(baseDir, "Audio", "EndGatha");
            if (Directory.Exists(folder))
            {
                var audioFiles = Directory.GetFiles(folder, "*.*")
                    .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) || 
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f)
                    .ToList();
                if (audioFiles.Count > 0)
                {
                    return audioFiles[0];
                }
            }
            return null;
        }

        public void PlayMorningGatha(Action onComplete, double postDelaySeconds = 0)
        {
            string path = GetMorningGathaPath();
            PlaySpecialTrack(path, "Morning Buddha Gatha", onComplete, postDelaySeconds);
        }

        public void PlayEndGatha(Action onComplete, double postDelaySeconds = 0)
        {
            string path = GetEndGathaPath();
            PlaySpecialTrack(path, "End-of-School Buddha Gatha", onComplete, postDelaySeconds);
        }

        private void PlaySpecialTrack(string path, string title, Action onComplete, double postDelaySeconds = -999.0)
        {
            // Turning looping off and stopping first keeps the playlist's callback from advancing
            // once this track replaces it on the shared _mediaPlayer. The background songs do not
            // resume by themselves; StartMorningSongs must be called again.
            this._isPlaylistLooping = false; // pause background songs
            this._mediaPlayer.Stop();

            // This uses the same -999.0 sentinel rule as RingBellOnce. PlayMorningGatha and
            // PlayEndGatha pass 0 by default, so they call onComplete with no pause.
            double delayToUse = postDelaySeconds == -999.0 ? (onComplete != null ? this.DelayAfterBellSeconds : 0.0) : (postDelaySeconds > 0 ? postDelaySeconds : 0.0);

            if (path == null || !File.Exists(path))
            {
                Log(string.Format("WARNING: No audio file found for {0}! Skipping in 3s...", title));
                if (TrackChanged != null) TrackChanged(title + " (Missing File)");

                // A missing file is skipped after a fixed 3s plus any post-delay, so the sequence
                // still continues. Example: postDelaySeconds 2 gives 5s.
                double fallbackTotalDelay = 3.0 + delayToUse;
                var fallbackTimer = new System.Windows.Threading.DispatcherTimer() {
                    Interval = TimeSpan.FromSeconds(fallbackTotalDelay)
                };
                fallbackTimer.Tick += (s, e) => {
                    fallbackTimer.Stop();
                    if (onComplete != null) onComplete();
                };
                fallbackTimer.Start();
                return;
            }

            Log(string.Format("Playing {0}: {1}", title, Path.GetFileName(path)));
            if (TrackChanged != null) TrackChanged(title + ": " + Path.GetFileName(path));

            this._onMediaEndedCallback = () => {
                Log(string.Format("{0} finished playback.", title));
                if (TrackChanged != null) TrackChanged("Finished " + title);
                if (delayToUse > 0)
                {
                    Log(string.Format("Waiting {0:F1}s pause after {1} before next action...", delayToUse, title));
                    var delayTimer = new System.Windows.Threading.DispatcherTimer() {
                        Interval = TimeSpan.FromSeconds(delayToUse)
                    };
                    delayTimer.Tick += (s, e) => {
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

            this._mediaPlayer.Open(new Uri(path, UriKind.Absolute));
            this._mediaPlayer.Volume = this._volume;
            this._mediaPlayer.Play();
        }

        public void PlayCustomTrack(string path, string title, Action onComplete = null, double postDelaySeconds = -999.0)
        {
            PlaySpecialTrack(path, title, onComplete, postDelaySeconds);
        }

        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (this._onMediaEndedCallback != null)
            {
                Action cb = this._onMediaEndedCallback;
                this._onMediaEndedCallback = null;
                cb();
            }
        }

        /// <summary>
        /// Pause, resume and replay act only on _mediaPlayer; a ringing bell is unaffected.
        /// </summary>
        public void PauseAll()
        {
            try { this._mediaPlayer.Pause(); } catch { }
            Log("Audio paused remotely.");
        }

        public void ResumeAll()
        {
            try { this._mediaPlayer.Play(); } catch { }
            Log("Audio resumed remotely.");
        }

        public void ReplayAll()
        {
            try {
                this._mediaPlayer.Position = TimeSpan.Zero;
                this._mediaPlayer.Play();
                Log("Audio replayed remotely.");
            } catch { }
        }

        /// <summary>
        /// Clearing both callbacks drops any pending onComplete for playing media. Already-running
        /// DispatcherTimers for pauses or fallbacks are not stopped and will still invoke their
        /// callbacks.
        /// </summary>
        public void StopAll()
        {
            this._isPlaylistLooping = false;
            this._onMediaEndedCallback = null;
            this._bellCompletedCallback = null;
            this._mediaPlayer.Stop();
            this._bellPlayer.Stop();
            Log("All audio stopped manually.");
            if (TrackChanged != null) TrackChanged("None (Stopped)");
        }

        public bool IsPlaylistLooping { get { return _isPlaylistLooping; } }
    }
}
