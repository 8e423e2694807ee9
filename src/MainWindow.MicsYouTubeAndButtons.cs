using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each tick picks a target scale (1.0, or 0.18 when a mic asks for ducking) and moves
        /// _currentBgDuckScale toward it by at most 0.22 down or 0.06 up, so ducking is fast and
        /// recovery slow. For example, from 1.0 the scale goes 0.78, 0.56, 0.34 and then 0.18 in
        /// four ticks, but climbing from 0.18 back to 1.0 takes fourteen ticks (0.82 / 0.06 is
        /// about 13.7).
        /// </summary>
        private void DuckRampTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The live mic counts only when the portal reports it active and the player is
                // also running, so a stopped player cannot keep media ducked.
                bool isLiveActive = _mobilePortal != null && _mobilePortal.IsLiveMicActive && _liveMicPlayer != null && _liveMicPlayer.IsRunning;
                bool isPcMicActive = _pcMic != null && _pcMic.IsRunning;

                // 1.0 means no ducking. Each mic can only lower the target through Math.Min, so
                // two ducking mics give 0.18, not 0.18 squared.
                double targetDuckScale = 1.0;

                if (isLiveActive)
                {
                    // "pause" and "keep" leave the target at 1.0 here. Pausing is done by separate
                    // code, not by this timer.
                    string bgModeStr = _liveMicBgMode;
                    if (bgModeStr == "duck") targetDuckScale = Math.Min(targetDuckScale, 0.18);
                    else if (bgModeStr == "voice_duck")
                    {
                        // In voice_duck mode the media is lowered only while IsSpeechActive(1500)
                        // reports speech. Once it reports none, the target returns to 1.0 and the
                        // slow upward ramp begins.
                        if (_liveMicPlayer.IsSpeechActive(1500))
                            targetDuckScale = Math.Min(targetDuckScale, 0.18);
                    }
                }

                if (isPcMicActive)
                {
                    string pcBgMode;
                    // The mode is read under the same lock that OnMobilePcMicControl uses when it
                    // writes it.
                    lock (_pcMicStateLock)
                    {
                        pcBgMode = _pcMicBgMode;
                    }
                    if (pcBgMode == "duck") targetDuckScale = Math.Min(targetDuckScale, 0.18);
                    else if (pcBgMode == "voice_duck")
                    {
                        if (_pcMic.IsSpeechActive(1500))
                            targetDuckScale = Math.Min(targetDuckScale, 0.18);
                    }
                }

                if (targetDuckScale < _currentBgDuckScale)
                {
                    // Math.Max keeps the step from overshooting: at 0.30 with a target of 0.18,
                    // one step of 0.22 would reach 0.08, so the scale stops at 0.18.
                    _currentBgDuckScale = Math.Max(targetDuckScale, _currentBgDuckScale - 0.22);
                }
                else if (targetDuckScale > _currentBgDuckScale)
                {
                    // Math.Min caps recovery at the target. From 0.97 the next step gives 1.0, not
                    // 1.03.
                    _currentBgDuckScale = Math.Min(targetDuckScale, _currentBgDuckScale + 0.06);
                }

                // The scale counts as ducked until it climbs past 0.85. On the way up from 0.18,
                // the flag clears on the twelfth tick, at about 0.90.
                _isCurrentlyBgDucked = (_currentBgDuckScale < 0.85);

                // Only update volume if it has visibly changed or reached endpoints
                if (Math.Abs(_currentBgDuckScale - _lastAppliedBgDuckScale) >= 0.015 || (_currentBgDuckScale >= 0.999 && _lastAppliedBgDuckScale < 0.999))
                {
                    // Storing the applied value makes the 0.015 threshold compare against what was
                    // last sent, not against the previous tick. The endpoint clause makes sure
                    // that the final 1.0 is sent even when the last step was small, for example
                    // from 0.99.
                    _lastAppliedBgDuckScale = _currentBgDuckScale;

                    // Without a config the master volume falls back to 0.90. A master of 0.90
                    // ducked to 0.18 gives 0.162.
                    double masterVol = _config != null ? _config.MasterVolume : 0.90;
                    // The floor of 0.03 keeps media faintly audible. A master of 0.10 times 0.18
                    // would be 0.018, so 0.03 is sent instead.
                    double targetVol = Math.Max(0.03, masterVol * _currentBgDuckScale);

                    // Apply to Video Player
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        _activeVideoPlayer.SetVolume(targetVol);
                    }

                    // Apply to Native Audio Manager
                    if (_audioManager != null && !_audioManager.IsEmergencyAlertActive)
                    {
                        // The audio manager is left alone during an emergency alert, so ducking
                        // never lowers the alert's volume.
                        _audioManager.SetVolume(targetVol);
                    }

                    // Apply to Mobile YouTube
                    if (_mobilePortal != null)
                    {
                        // The portal YouTube player receives the bare scale, not a volume
                        // multiplied by the master volume.
                        _mobilePortal.SetYouTubeDuckScale(_currentBgDuckScale);
                    }
                }

                // The timer stops only when no mic is active and the scale has fully recovered.
                // EnsureDuckRampTimerRunning starts it again on the next mic change.
                if (!isLiveActive && !isPcMicActive && _currentBgDuckScale >= 0.999)
                {
                    // Stop timer once fully recovered to conserve resources
                    if (_duckRampTimer != null) _duckRampTimer.Stop();
                }
            }
            catch { }
        }

        /// <summary>
        /// "pause" acts here. Duck and voice_duck are handled by the ramp timer, started here, and
        /// keep does nothing. This runs on the dispatcher because it touches the video window.
        /// </summary>
        private void ApplyPcMicBackgroundMode(string bgMode)
        {
            // The timer is started whatever the mode, so that duck and voice_duck take effect on
            // its next tick and a scale left low by earlier use can recover.
            EnsureDuckRampTimerRunning();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // For each source, pausing happens only if the source is playing and has not
                    // already been paused by the PC mic. The matching flag records it, so that
                    // RestorePcMicPausedMediaLocked resumes only what this code paused.
                    if (bgMode == "pause")
                    {
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded && _activeVideoPlayer.IsMediaPlaying && !_pcMicPausedVideo)
                        {
                            _activeVideoPlayer.PauseMedia();
                            _pcMicPausedVideo = true;
                        }
                        if (_mobilePortal != null && _mobilePortal.IsYouTubeStateActive() && !_pcMicPausedYouTube)
                        {
                            _mobilePortal.QueueYouTubeCommand("pause");
                            _pcMicPausedYouTube = true;
                        }
                        // Audio is paused only while a playlist is looping. A single bell or
                        // announcement is not interrupted.
                        if (_audioManager != null && _audioManager.IsPlaylistLooping && !_pcMicPausedAudio)
                        {
                            _audioManager.PauseAll();
                            _pcMicPausedAudio = true;
                        }
                    }
                }
                catch { }
            }));
        }

        /// <summary>
        /// Resumes each source whose flag is set, provided it still exists and is still paused.
        /// Then all three flags are cleared unconditionally, so a source that disappeared is not
        /// resumed by a later call. The caller runs it on the dispatcher.
        /// </summary>
        private void RestorePcMicPausedMediaLocked()
        {
            if (_pcMicPausedVideo && _activeVideoPlayer != null && _activeVideoPlayer.IsLoaded) _activeVideoPlayer.ResumeMedia();
            if (_pcMicPausedYouTube && _mobilePortal != null && _mobilePortal.IsYouTubeStateActive()) _mobilePortal.QueueYouTubeCommand("resume");
            if (_pcMicPausedAudio && _audioManager != null && _audioManager.IsMediaPaused) _audioManager.ResumeAll();
            _pcMicPausedVideo = false;
            _pcMicPausedYouTube = false;
            _pcMicPausedAudio = false;
        }

        /// <summary>
        /// Null or empty arguments mean "leave unchanged". Changes are applied and copied under
        /// _pcMicStateLock. The mic is then configured and started or stopped outside the lock, and
        /// the status JSON is returned on every path, including a failed start.
        /// </summary>
        private string OnMobilePcMicControl(bool? reqActive, int? reqDevice, int? reqGain, bool? reqGate, string reqBgMode, string reqSens)
        {
            bool deviceIndexChanged = false;
            bool bgModeChanged = false;

            int targetDevice;
            int targetGain;
            bool targetGate;
            string targetBgMode;
            string targetSens;

            lock (_pcMicStateLock)
            {
                // A device change is flagged only when the index really differs. The flag later
                // forces a restart of a running mic on the new device.
                if (reqDevice.HasValue && reqDevice.Value != _pcMicSelectedDevice)
                {
                    _pcMicSelectedDevice = reqDevice.Value;
                    deviceIndexChanged = true;
                }
                if (reqGain.HasValue)
                {
                    // Gain is clamped to 0 through 250 percent: a request of 300 becomes 250, and
                    // -5 becomes 0.
                    _pcMicGainPercent = Math.Max(0, Math.Min(250, reqGain.Value));
                }
                if (reqGate.HasValue)
                {
                    _pcMicNoiseGate = reqGate.Value;
                }
                if (!string.IsNullOrEmpty(reqBgMode))
                {
                    string normalizedBg = reqBgMode.Trim().ToLowerInvariant();
                    // The mode is trimmed and lowercased, so " Duck " is accepted as "duck".
                    // Unknown values are ignored, and bgModeChanged is set only for a real change.
                    if ((normalizedBg == "voice_duck" || normalizedBg == "duck" || normalizedBg == "pause" || normalizedBg == "keep") && normalizedBg != _pcMicBgMode)
                    {
                        _pcMicBgMode = normalizedBg;
                        bgModeChanged = true;
                    }
                }
                if (!string.IsNullOrEmpty(reqSens))
                {
                    string normalizedSens = reqSens.Trim().ToLowerInvariant();
                    // Sensitivity is validated the same way but needs no change flag, because it
                    // is pushed to the mic on every call.
                    if (normalizedSens == "low" || normalizedSens == "medium" || normalizedSens == "high")
                        _pcMicSens = normalizedSens;
                }

                // The copies let the rest of the method use one consistent set of values without
                // holding the lock during device calls.
                targetDevice = _pcMicSelectedDevice;
                targetGain = _pcMicGainPercent;
                targetGate = _pcMicNoiseGate;
                targetBgMode = _pcMicBgMode;
                targetSens = _pcMicSens;
            }

            // Gain, gate and sensitivity are applied on every call, even when the mic stays off.
            _pcMic.SetGainPercent(targetGain);
            _pcMic.SetNoiseGate(targetGate);
            _pcMic.SetSpeechSensitivity(targetSens);

            // With no active flag in the request, the current running state is kept, so a
            // settings-only request neither starts nor stops the mic.
            bool wantsActive = reqActive.HasValue ? reqActive.Value : _pcMic.IsRunning;

            if (wantsActive)
            {
                // A new start happens when the mic is off or the device changed. Here the master
                // volume falls back to 0.95 when there is no config.
                if (!_pcMic.IsRunning || deviceIndexChanged)
                {
                    double masterVol = _config != null ? _config.MasterVolume : 0.95;
                    bool started = _pcMic.Start(targetDevice, targetGain, targetGate, masterVol);
                    if (started)
                    {
                        AddLog("🎤 Server PC Mic / Wireless Receiver ON AIR (Device=" + targetDevice + ", Gain=" + targetGain + "%, BG=" + targetBgMode + ", Sens=" + targetSens + ")");
                        // The background mode is applied only after a successful start. On
                        // failure, media is neither paused nor ducked.
                        ApplyPcMicBackgroundMode(targetBgMode);
                    }
                    else
                    {
                        AddLog("⚠️ Could not start Server PC Mic: " + _pcMic.LastError);
                    }
                }
                else if (bgModeChanged)
                {
                    // With the mic already running on the same device, the mode is applied again
                    // only when it changed. ApplyPcMicBackgroundMode pauses media but never
                    // resumes it, so media paused earlier stays paused until the mic turns off.
                    ApplyPcMicBackgroundMode(targetBgMode);
                }
            }
            else
            {
                if (_pcMic.IsRunning)
                {
                    _pcMic.Stop();
                    // Stopping the mic removes its ducking target, and the timer is restarted to
                    // ramp the scale back to 1.0.
                    EnsureDuckRampTimerRunning();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            RestorePcMicPausedMediaLocked();
                            SetStatus("SYSTEM READY", "Server PC Mic turned OFF.", Color.FromRgb(16, 185, 129));
                        }
                        catch { }
                    }));
                    AddLog("⏹ Server PC Mic / Wireless Receiver turned OFF.");
                }
            }

            return BuildPcMicStatusJson();
        }

        /// <summary>
        /// Each setting is ignored if it is empty or not one of the known values. Unlike the PC mic
        /// path, no lock is taken. A new background mode only restarts the ramp timer; it does not
        /// pause or resume media itself.
        /// </summary>
        private void OnLiveMicSettingsUpdated(string newBgMode, string newSens)
        {
            if (!string.IsNullOrEmpty(newSens))
            {
                string normalizedSens = newSens.Trim().ToLowerInvariant();
                if (normalizedSens == "low" || normalizedSens == "medium" || normalizedSens == "high")
                {
                    _liveMicSens = normalizedSens;
                    if (_liveMicPlayer != null) _liveMicPlayer.SetSpeechSensitivity(normalizedSens);
                }
            }
            if (!string.IsNullOrEmpty(newBgMode))
            {
                string normalizedBg = newBgMode.Trim().ToLowerInvariant();
                if (normalizedBg == "voice_duck" || normalizedBg == "duck" || normalizedBg == "pause" || normalizedBg == "keep")
                {
                    _liveMicBgMode = normalizedBg;
                    EnsureDuckRampTimerRunning();
                }
            }
        }

        private void OnLiveMicStarted(int sampleRate, bool smoothMode, bool withChime, string bgMode, string sensitivity)
        {
            // Null arguments default to voice_duck and medium. Values are trimmed and lowercased
            // but not checked against the known lists, and an unrecognised mode leaves the tick's
            // target at 1.0.
            bgMode = (bgMode ?? "voice_duck").Trim().ToLowerInvariant();
            sensitivity = (sensitivity ?? "medium").Trim().ToLowerInvariant();

            _liveMicBgMode = bgMode;
            _liveMicSens = sensitivity;

            // Sensitivity is set before Start, so speech detection uses it from the first samples.
            _liveMicPlayer.SetSpeechSensitivity(sensitivity);

            // With a chime, BeginLivePaMic starts streaming after the bell.
            if (!withChime)
            {
                // Direct live speech: start continuous PCM streaming imm.
                _liveMicPlayer.Start(sampleRate, smoothMode, _config != null ? _config.MasterVolume : 0.95);
            }

            // Pauses or ducks background media, shows the on-air status and, with a chime, rings
            // the bell before starting the player.
            BeginLivePaMic(sampleRate, smoothMode, bgMode, withChime);
        }

        /// <summary>
        /// PCM chunks that arrive before the player starts, or after it stops, are dropped rather
        /// than queued.
        /// </summary>
        private void OnLiveMicPcmReceived(byte[] pcmBytes)
        {
            if (_liveMicPlayer != null && _liveMicPlayer.IsRunning)
            {
                _liveMicPlayer.EnqueuePcm16(pcmBytes);
            }
        }

        /// <summary>
        /// The mode is forwarded whenever the player exists, even while it is stopped.
        /// </summary>
        private void OnLiveMicModeChanged(bool smoothMode)
        {
            if (_liveMicPlayer != null)
            {
                _liveMicPlayer.SetMode(smoothMode);
            }
        }

        /// <summary>
        /// Stops the player, restarts the ramp timer so volume recovers, and then, on the
        /// dispatcher, resumes media recorded in the _liveMicPaused* flags and resets the status
        /// line.
        /// </summary>
        private void OnLiveMicStopped()
        {
            if (_liveMicPlayer != null)
            {
                _liveMicPlayer.Stop();
            }

            EnsureDuckRampTimerRunning();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Restore media for pause mode only
                    if (_liveMicPausedVideo && _activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        _activeVideoPlayer.ResumeMedia();
                    }
                    if (_liveMicPausedYouTube && _mobilePortal != null && _mobilePortal.IsYouTubeStateActive())
                    {
                        _mobilePortal.QueueYouTubeCommand("resume");
                    }
                    if (_liveMicPausedAudio && _audioManager != null && _audioManager.IsMediaPaused)
                    {
                        _audioManager.ResumeAll();
                    }

                    // The flags are cleared even when a source could not be resumed, so a later
                    // stop does not resume media that was paused for another reason.
                    _liveMicPausedVideo = false;
                    _liveMicPausedYouTube = false;
                    _liveMicPausedAudio = false;

                    SetStatus("SYSTEM READY", "Live PA microphone finished.", Color.FromRgb(16, 185, 129));
                }
                catch { }
            }));
        }

        private void OnMobileMicAnnouncement(string filePath, bool withChime)
        {
        }

        /// <summary>
        /// Everything runs on the dispatcher. Browser-style requests (openInBrowser, a non-YouTube
        /// URL, or one that looks like streaming audio) open in a browser tab. Otherwise the
        /// portal's player page is used when a portal exists, and the kiosk video window only when
        /// there is none. Any exception is logged, and the raw url is then opened through the shell
        /// if it is an absolute http or https address.
        /// </summary>
        private void OnMobileYouTubeReceived(string url, bool openInBrowser)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Kill any earlier YouTube Kiosk window to avoid duplicate tabs/windows
                    KillYouTubeProcess();

                    // A blank or whitespace-only url falls back to the configured default YouTube
                    // URL.
                    string normalizedUrl = url.Trim();
                    if (string.IsNullOrWhiteSpace(normalizedUrl))
                    {
                        normalizedUrl = _config.DefaultYouTubeUrl;
                    }

                    string lower = normalizedUrl.ToLower();
                    // These are plain substring tests, so "stream" anywhere in the address also
                    // sends a YouTube link down the browser path.
                    bool isYouTube = lower.Contains("youtube.com") || lower.Contains("youtu.be");
                    bool isStreamingAudio = lower.EndsWith(".mp3") || lower.EndsWith(".aac") || lower.EndsWith(".m3u") || lower.EndsWith(".m3u8") || lower.Contains("stream");

                    // AUTO-OPEN BEHAVIOR (openInBrowser = 1) or non-YouTube direct URLs: Launch in modern browser Tab (hide Music/Video window)
                    if (openInBrowser || !isYouTube || isStreamingAudio)
                    {
                        // The main window is restored from minimized only when no video window is
                        // loaded. Loaded priority queues this behind the current work.
                        if (_activeVideoPlayer == null || !_activeVideoPlayer.IsLoaded)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    if (WindowState == WindowState.Minimized)
                                    {
                                        WindowState = WindowState.Normal;
                                        Show();
                                        Activate();
                                    }
                                }
                                catch { }
                            }), System.Windows.Threading.DispatcherPriority.Loaded);
                        }

                        bool directLaunchStarted = false;
                        // The extracted ID serves only to choose and log this launch; the full URL
                        // is what gets opened. If this launch throws, the generic launch below
                        // opens the same URL again.
                        if (isYouTube && _mobilePortal != null)
                        {
                            string vid = ExtractYouTubeId(normalizedUrl);
                            if (!string.IsNullOrEmpty(vid))
                            {
                                AddLog("🚀 Automated Direct Tab Launch: Opening modern browser standard URL with YouTube ID: " + vid);
                                try
                                {
                                    SetStatus("LAUNCHING", "Launching dynamic YouTube URL in modern browser tab...", Color.FromRgb(245, 158, 11));

                                    // Open the Dynamic URL directly in a modern browser tab, 
                                    // hide Morning Music player, WPF Window, and all VLC players/controls properly!
                                    OpenRemoteYouTubeOrUrl(normalizedUrl);

                                    SetStatus("SYSTEM READY", "Modern browser tab is securely playing YouTube URL and is fully synchronized with phone remote Play/Pause/Stop.", Color.FromRgb(16, 185, 129));
                                    directLaunchStarted = true;
                                }
                                catch (Exception directEx)
                                {
                                    AddLog("⚠️ Standard direct browser URL launch failed: " + directEx.Message);
                                }
                            }
                        }

                        // This also covers non-YouTube URLs and YouTube URLs from which no ID
                        // could be extracted.
                        if (!directLaunchStarted)
                        {
                            AddLog("📢 Opening requested URL in modern browser tab: " + normalizedUrl);
                            OpenRemoteYouTubeOrUrl(normalizedUrl);
                        }
                        return;
                    }

                    // Fullscreen, queue and playlist playback runs on the portal's player page,
                    // which the phone's remote reaches through /youtube_poll.
                    if (_mobilePortal != null)
                    {
                        // When a portal exists, the kiosk path below is never reached.
                        OnMobileYouTubeBroadcast(normalizedUrl, false);
                        return;
                    }

                    // MANUAL OVERRIDE BEHAVIOR (openInBrowser = 0): Play inside Kiosk Window
                    if (_activeVideoPlayer == null || !_activeVideoPlayer.IsLoaded)
                    {
                        // A new window is created only when none is loaded; a loaded window is
                        // reused for the new URL.
                        _activeVideoPlayer = new VideoPlayerWindow(_config.MasterVolume);
                        _activeVideoPlayer.IsEmbeddedMode = false;
                        _activeVideoPlayer.Owner = this;
                        _activeVideoPlayer.WindowState = WindowState.Maximized;
                    }

                    _activeVideoPlayer.IsTvRemote = true;
                    _activeVideoPlayer.OverlayText = "📡 Phone Remote: YouTube Music Playing";

                    _youtubeProcess = _activeVideoPlayer.PlayYouTubeKiosk(normalizedUrl);
                    if (!_activeVideoPlayer.IsVisible && !_activeVideoPlayer.IsActive)
                    {
                        _activeVideoPlayer.Show();
                        _activeVideoPlayer.Activate();
                    }

                    // If PlayYouTubeKiosk returns no process, the window is asked for the process
                    // it holds.
                    if (_youtubeProcess == null)
                    {
                        _youtubeProcess = _activeVideoPlayer.GetYoutubeProcess();
                    }
                    if (_youtubeProcess != null)
                    {
                        // Exited fires only with EnableRaisingEvents set. On exit,
                        // KillYouTubeProcess runs on the dispatcher and clears the playback state.
                        _youtubeProcess.EnableRaisingEvents = true;
                        _youtubeProcess.Exited += (s, e) =>
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    KillYouTubeProcess();
                                }
                                catch { }
                            }));
                        };
                    }

                    AddLog("Mobile YouTube kiosk playback started successfully: " + normalizedUrl);
                    SetStatus("SYSTEM READY", "Phone/PC YouTube kiosk playback is open.", Color.FromRgb(16, 185, 129));
                }
                catch (Exception ex)
                {
                    AddLog("Error launching mobile YouTube kiosk: " + ex.Message);
                    try
                    {
                        Uri fallbackUri;
                        // The fallback uses the original url, not the trimmed or defaulted one,
                        // and opens only absolute http or https addresses.
                        if (Uri.TryCreate(url, UriKind.Absolute, out fallbackUri) && (fallbackUri.Scheme == Uri.UriSchemeHttp || fallbackUri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(new ProcessStartInfo(fallbackUri.AbsoluteUri) { UseShellExecute = true });
                        }
                    }
                    catch { }
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Clears the browser-playback flag and the portal's YouTube state, then asks the guard
        /// manager to close YouTube windows. The finally block always drops the process reference,
        /// even if closing throws. If the headless guard is on and no video window is loaded, the
        /// main window is made topmost again.
        /// </summary>
        private void KillYouTubeProcess()
        {
            _isExternalBrowserPlaybackActive = false;
            if (_mobilePortal != null)
            {
                _mobilePortal.ClearYouTubePlaybackState();
            }
            try
            {
                KioskAndSystemGuardManager.CloseAnyYouTubeBroadcastWindows(_youtubeProcess);
            }
            catch { }
            finally
            {
                _youtubeProcess = null;
                if (_config != null && _config.HeadlessKioskWindowGuard && (_activeVideoPlayer == null || !_activeVideoPlayer.IsLoaded))
                {
                    this.Topmost = true;
                }
            }
        }

        /// <summary>
        /// Markers are checked in a fixed order, and the first one found wins: a bare 11-character
        /// token, then youtu.be/, v=, shorts/, live/ and embed/. The ID is the text after the
        /// marker, up to the first '?', '&amp;', '/' or '#'. For example,
        /// "youtu.be/ABCDEFGHIJK?t=5" gives "ABCDEFGHIJK". Because v= is checked early, an embed
        /// URL that also carries v= returns the v= value. With no marker the result is null, and a
        /// marker at the very end gives an empty string.
        /// </summary>
        private static string ExtractYouTubeId(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return null;
                url = url.Trim();
                // A bare ID is accepted only if it has exactly 11 characters and contains no '/',
                // '?' or '.', so short URLs such as "youtu.be/x" fall through to the marker
                // checks.
                if (url.Length == 11 && !url.Contains("/") && !url.Contains("?") && !url.Contains("."))
                {
                    return url;
                }
                int youtuBeIdx = url.IndexOf("youtu.be/", StringComparison.OrdinalIgnoreCase);
                if (youtuBeIdx != -1)
                {
                    // 9 is the length of "youtu.be/"; the offsets below likewise skip "v=" (2),
                    // "shorts/" (7), "live/" (5) and "embed/" (6).
                    string after = url.Substring(youtuBeIdx + 9);
                    int endIdx = after.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return endIdx != -1 ? after.Substring(0, endIdx) : after;
                }
                int vIdx = url.IndexOf("v=", StringComparison.OrdinalIgnoreCase);
                if (vIdx != -1)
                {
                    string after = url.Substring(vIdx + 2);
                    int endIdx = after.IndexOfAny(new char[] { '&', '?', '#', '/' });
                    return endIdx != -1 ? after.Substring(0, endIdx) : after;
                }
                int shortsIdx = url.IndexOf("shorts/", StringComparison.OrdinalIgnoreCase);
                if (shortsIdx != -1)
                {
                    string after = url.Substring(shortsIdx + 7);
                    int endIdx = after.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return endIdx != -1 ? after.Substring(0, endIdx) : after;
                }
                int liveIdx = url.IndexOf("live/", StringComparison.OrdinalIgnoreCase);
                if (liveIdx != -1)
                {
                    string after = url.Substring(liveIdx + 5);
                    int endIdx = after.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return endIdx != -1 ? after.Substring(0, endIdx) : after;
                }
                int embedIdx = url.IndexOf("embed/", StringComparison.OrdinalIgnoreCase);
                if (embedIdx != -1)
                {
                    string after = url.Substring(embedIdx + 6);
                    int endIdx = after.IndexOfAny(new char[] { '?', '&', '/', '#' });
                    return endIdx != -1 ? after.Substring(0, endIdx) : after;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only paths containing "SharedMedia" anywhere, in any case, are deleted. Deletion waits
        /// 800 ms on a one-shot DispatcherTimer that stops itself on its first tick. The log line
        /// is written only when a file was actually removed, and failures are ignored.
        /// </summary>
        private void DeleteSharedFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && filePath.IndexOf("SharedMedia", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = TimeSpan.FromMilliseconds(800);
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        try
                        {
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                                AddLog("Cleaned up shared mobile announcement file: " + Path.GetFileName(filePath));
                            }
                        }
                        catch { }
                    };
                    timer.Start();
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes files in Audio\SharedMedia under the application folder: all of them when
        /// forceAll is true, otherwise those whose local last-write time is more than 24 hours old.
        /// Subfolders are not touched. Each file has its own try, so one undeletable file does not
        /// stop the rest.
        /// </summary>
        public static void PurgeSharedMediaDirectory(bool forceAll = false)
        {
            try
            {
                string sharedFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "SharedMedia");
                if (Directory.Exists(sharedFolder))
                {
                    DateTime cutoff = DateTime.Now.AddHours(-24);
                    string[] allFiles = Directory.GetFiles(sharedFolder);
                    foreach (string f in allFiles)
                    {
                        try
                        {
                            if (forceAll || File.GetLastWriteTime(f) < cutoff)
                            {
                                File.Delete(f);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws the matrix at an integer scale of at least 2 pixels per module, about twice the
        /// display size, and shows it at displaySize. With the default of 78 and a 33-module
        /// matrix, the scale is 156 / 33 = 4, giving a 132-pixel bitmap. On any exception, a red
        /// "QR Error" text is returned, so callers always receive an element.
        /// </summary>
        private FrameworkElement RenderQrCodeVisual(string url, int displaySize = 78)
        {
            try
            {
                bool[,] matrix = SimpleQrCode.GenerateMatrix(url, 4);
                int size = matrix.GetLength(0);
                int scale = Math.Max(2, displaySize * 2 / size);
                int imgSize = size * scale;

                System.Windows.Media.Imaging.WriteableBitmap wb = new System.Windows.Media.Imaging.WriteableBitmap(
                    imgSize, imgSize, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
                int[] pixels = new int[imgSize * imgSize];
                int black = 0;
                // All 32 bits set make white in Bgr32. The value exceeds int.MaxValue, hence the
                // unchecked cast.
                int white = unchecked((int)0xFFFFFFFF);

                for (int r = 0; r < size; r++)
                {
                    for (int c = 0; c < size; c++)
                    {
                        int color = matrix[r, c] ? black : white;
                        for (int yy = 0; yy < scale; yy++)
                        {
                            int py = r * scale + yy;
                            for (int xx = 0; xx < scale; xx++)
                            {
                                int px = c * scale + xx;
                                // Each module fills a scale-by-scale block, and pixels are stored
                                // row by row at py * imgSize + px.
                                pixels[py * imgSize + px] = color;
                            }
                        }
                    }
                }

                // The stride is imgSize * 4 because every Bgr32 pixel takes four bytes.
                wb.WritePixels(new System.Windows.Int32Rect(0, 0, imgSize, imgSize), pixels, imgSize * 4, 0);
                Image img = new Image
                {
                    Source = wb,
                    Width = displaySize,
                    Height = displaySize,
                    Stretch = Stretch.Uniform
                };
                // Nearest-neighbour scaling keeps the module edges sharp when the bitmap is shrunk
                // to displaySize.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
                return img;
            }
            catch
            {
                return new TextBlock { Text = "QR Error", FontSize = 9, Foreground = Brushes.Red, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            }
        }

        private void FooterCompany_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the website through the shell's default browser and logs it. Any failure
                // is ignored.
                Process.Start(new ProcessStartInfo("https://www.syrolia.example") { UseShellExecute = true });
                AddLog("🌐 Opened company website: https://www.syrolia.example");
            }
            catch { }
        }

        private void FooterCompanyLink_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.syrolia.example") { UseShellExecute = true });
                AddLog("🌐 Opened company website: https://www.syrolia.example");
            }
            catch { }
        }

        /// <summary>
        /// Static, so it cannot call AddLog; it opens the same site without logging.
        /// </summary>
        private static void OpenWebsite_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.syrolia.example") { UseShellExecute = true });
            }
            catch { }
        }

        private void BtnOpenPortal_Click(object sender, RoutedEventArgs e)
        {
            OpenMobilePortalDialog();
        }

        private void BtnOpenBellTones_Click(object sender, RoutedEventArgs e)
        {
            OpenBellToneManagerDialog();
        }

        private void BtnOpenBackup_Click(object sender, RoutedEventArgs e)
        {
            OpenBackupRestoreDialog();
        }

        private void BtnOpenHelp_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally with this window as owner, so the dashboard waits until help is
            // closed.
            HelpGuideWindow help = new HelpGuideWindow();
            help.Owner = this;
            help.ShowDialog();
        }
        private void QuickOpenPortal_Click(object sender, MouseButtonEventArgs e) { OpenMobilePortalDialog(); }
        private void BtnStopEmergency_Click(object sender, RoutedEventArgs e) { StopAllEverything("Emergency alert silenced by user."); }
        private void BtnFixSystemAudio_Click(object sender, RoutedEventArgs e) { UnmuteAndFixAudio("Desktop"); }
        private void BtnOpenHoliday_Click(object sender, RoutedEventArgs e) { OpenHolidayCalendarDialog(); }
        private void BtnResumeScheduled_Click(object sender, RoutedEventArgs e) { ResumeFromHolidayToday(); }
        private void BtnCancelShutdown_Click(object sender, RoutedEventArgs e) { CancelScheduledShutdown("Desktop"); }
        private void BtnOpenModeAudioFolder_Click(object sender, RoutedEventArgs e) {
            string modeFolder = _config.GetActiveModeAudioFolderName();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", modeFolder);
            // The folder is created first, so that Explorer always opens an existing folder.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            Process.Start("explorer.exe", folder);
        }
        private void BtnModeStandard_Click(object sender, RoutedEventArgs e) { SwitchSchoolMode("StandardSchool"); }
        private void BtnModePreSchool_Click(object sender, RoutedEventArgs e) { SwitchSchoolMode("PreSchool"); }
        private void BtnCustomActions_Click(object sender, RoutedEventArgs e) {
            CustomActionsManagerDialog dlg = new CustomActionsManagerDialog(_config, _audioManager) { Owner = this };
            dlg.ShowDialog();
            // The schedule is refreshed after the dialog closes, whatever the dialog's result.
            RefreshScheduleUI();
        }
        private void BtnResetDefaults_Click(object sender, RoutedEventArgs e) {
            string modeName = _config.GetActiveModeDisplayName();
            MessageBoxResult result = MessageBox.Show(string.Format("Are you sure you want to reset '{0}' back to its default timetable and voice announcements?", modeName),
                "Reset Mode Schedule", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Reset, then sort, then save, so that the saved timetable is already in order before
            // the display is refreshed.
            if (result == MessageBoxResult.Yes) {
                _config.ResetActiveModeToDefault();
                SortScheduleEvents();
                _config.Save();
                RefreshScheduleUI();
                AddLog(string.Format("Schedule reset to default for {0}.", modeName));
            }
        }
        private void BtnAddNewEvent_Click(object sender, RoutedEventArgs e) {
            EventEditorDialog dlg = new EventEditorDialog(null, _config);
            dlg.Owner = this;
            // The event is added only when the dialog returns true with a result. The null
            // argument opens the editor for a new event.
            if (dlg.ShowDialog() == true && dlg.ResultEvent != null) {
                _config.Events.Add(dlg.ResultEvent);
                SortScheduleEvents();
                _config.Save();
                RefreshScheduleUI();
                AddLog(string.Format("Added new event: '{0}' at {1}", dlg.ResultEvent.Title, dlg.ResultEvent.GetFormattedTime()));
            }
        }
        private void BtnSingleBell_Click(object sender, RoutedEventArgs e) {
            _audioManager.RingBellOnce(new Action(() => {
                AddLog("Manual Single Bell finished.");
            }), -999);
        }
        private void BtnDoubleBell_Click(object sender, RoutedEventArgs e) {
            _audioManager.RingBellTwice(new Action(() => {
                AddLog("Manual Double Bell finished.");
            }), -999);
        }
        private void BtnMorningSongs_Click(object sender, RoutedEventArgs e) {
            // Acts as a toggle: it stops playback if a playlist is looping or any video window
            // object exists, even an unloaded one, and otherwise starts a manual morning routine.
            if ((_audioManager != null && _audioManager.IsPlaylistLooping) || _activeVideoPlayer != null) {
                StopMorningRoutine();
                _isManualMorningPlayback = false;
                _isScheduledMorningRoutineActive = false;
                SetStatus("STOPPED", "Morning music playlist stopped.", Color.FromRgb(239, 68, 68));
                AddLog("⏹ Manual Morning Songs / Video playback stopped.");
            } else {
                _isManualMorningPlayback = true;
                _isScheduledMorningRoutineActive = false;
                StartMorningRoutine(null);
            }
        }
        private void BtnMorningGatha_Click(object sender, RoutedEventArgs e) {
            _audioManager.PlayMorningGatha(new Action(() => {
                AddLog("Manual Morning Gatha finished.");
            }), 0);
        }
        private void BtnStopAll_Click(object sender, RoutedEventArgs e) { StopAllEverything("All audio and queued sequences stopped by user."); }
        private void BtnTestSequence_Click(object sender, RoutedEventArgs e) { RunFullSimulationTest(); }
        private void BtnHolidayToggle_Click(object sender, RoutedEventArgs e) { ToggleHolidayMode(null, "Desktop"); }
        private void BtnPanic_Click(object sender, RoutedEventArgs e) { TriggerEmergencyAlert(true, "Desktop"); }
        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The slider runs from 0 to 100 and is turned into a fraction, so 75 becomes 0.75. The
            // value goes to the config, the audio manager, the Windows master volume and the video
            // window, and is saved on every change. The duck timer reads MasterVolume from this
            // config.
            double vol = _sliderVolume.Value / 100.0;
            _config.MasterVolume = vol;
            _audioManager.SetVolume(vol);
            WindowsMasterVolume.SetVolume((float)vol);
            if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded) {
                _activeVideoPlayer.SetVolume(vol);
            }
            // The label truncates, so 74.6 shows as "74%".
            _txtVolumePercent.Text = string.Format("{0}%", (int)_sliderVolume.Value);
            _config.Save();
        }
        private void DelaySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Rounded to one decimal, so 2.46 becomes 2.5 and shows as "2.5s".
            double val = Math.Round(_sliderDelay.Value, 1);
            _config.DelayAfterBellSeconds = val;
            _audioManager.DelayAfterBellSeconds = val;
            _txtDelayValue.Text = string.Format("{0:F1}s", val);
            _config.Save();
        }
        private void PauseSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Same rounding as the delay slider, applied to the gap between the two rings of a
            // double bell.
            double val = Math.Round(_sliderPause.Value, 1);
            _config.PauseBetweenDoubleBellsSeconds = val;
            _audioManager.PauseBetweenBellsSeconds = val;
            _txtPauseValue.Text = string.Format("{0:F1}s", val);
            _config.Save();
        }
        private void BtnManageBellTones_Click(object sender, RoutedEventArgs e) {
            OpenBellToneManagerDialog();
        }

        private void BtnManageCustomActions_Click(object sender, RoutedEventArgs e) {
            CustomActionsManagerDialog dialog = new CustomActionsManagerDialog(_config, _audioManager);
            dialog.Owner = this;
            dialog.ShowDialog();
            RefreshScheduleUI();
        }

        private void BtnHolidayCalendar_Click(object sender, RoutedEventArgs e) {
            OpenHolidayCalendarDialog();
        }

        private void BtnBackupRestore_Click(object sender, RoutedEventArgs e) {
            OpenBackupRestoreDialog();
        }

        private void AutorunCheckbox_Check(object sender, RoutedEventArgs e) {
            // The startup registration and the config flag change together, so the saved setting
            // matches what Windows will do.
            StartupManager.SetStartup(true);
            _config.AutoStartWithWindows = true;
            _config.Save();
            AddLog("Autorun enabled: System will launch automatically on Windows boot.");
        }
        private void AutorunCheckbox_Uncheck(object sender, RoutedEventArgs e) {
            StartupManager.SetStartup(false);
            _config.AutoStartWithWindows = false;
            _config.Save();
            AddLog("Autorun disabled.");
        }

        private void SleepCheckbox_Check(object sender, RoutedEventArgs e) {
            _config.PreventSleep = true;
            // Keep-awake takes effect immediately, and the flag is saved for later runs.
            NativePowerManagement.EnableKeepAwake();
            _config.Save();
            AddLog("Sleep prevention enabled: PC will not sleep during school hours.");
        }
        private void SleepCheckbox_Uncheck(object sender, RoutedEventArgs e) {
            _config.PreventSleep = false;
            NativePowerManagement.DisableKeepAwake();
            _config.Save();
            AddLog("Sleep prevention disabled.");
        }

        private void AutoCleanCheckbox_Check(object sender, RoutedEventArgs e) {
            // Only the flag is stored; the cleanup itself runs in code outside these handlers.
            _config.AutoCleanStorageAndRam = true;
            _config.Save();
            AddLog("Auto Storage & RAM Cleaner enabled (runs every 30 mins and after video playback).");
        }
        private void AutoCleanCheckbox_Uncheck(object sender, RoutedEventArgs e) {
            _config.AutoCleanStorageAndRam = false;
            _config.Save();
            AddLog("Auto Storage & RAM Cleaner disabled.");
        }

        private void BtnCleanScreen_Click(object sender, RoutedEventArgs e) {
            // The flag is cleared before the guard brings the dashboard to the front.
            _isExternalBrowserPlaybackActive = false;
            KioskAndSystemGuardManager.ForceCleanScreenAndFocusDashboard(this, _activeVideoPlayer, _youtubeProcess);
            AddLog("🖥️ Headless Screen Guard: Dismissed stray background popups and brought School Screen to front.");
        }

        private void BtnOptimizeStorage_Click(object sender, RoutedEventArgs e) {
            TriggerManualSystemCleanup(false);
        }

        private void BtnHardenSystem_Click(object sender, RoutedEventArgs e) {
            // The flag is saved before the update block is applied, the guard's messages go to the
            // log, and a storage cleanup follows.
            _config.DisableWindowsUpdatesAndCache = true;
            _config.Save();
            KioskAndSystemGuardManager.ApplyWindowsUpdateBlock(true, msg => AddLog(msg));
            TriggerManualSystemCleanup(false);
        }

        private void BtnAllowWindowsUpdates_Click(object sender, RoutedEventArgs e) {
            _config.DisableWindowsUpdatesAndCache = false;
            _config.Save();
            // Reverses the block, but unlike hardening, runs no cleanup.
            KioskAndSystemGuardManager.ApplyWindowsUpdateBlock(false, msg => AddLog(msg));
        }

        private void BtnBlockPopup_Click(object sender, RoutedEventArgs e) {
            _config.SuppressPopupsAndNotifications = true;
            _config.Save();
            KioskAndSystemGuardManager.ApplyPopupAndNotificationBlock(true, msg => AddLog(msg));
        }

        private void BtnAllowPopup_Click(object sender, RoutedEventArgs e) {
            _config.SuppressPopupsAndNotifications = false;
            _config.Save();
            KioskAndSystemGuardManager.ApplyPopupAndNotificationBlock(false, msg => AddLog(msg));
        }

        private void BtnEnableHeadless_Click(object sender, RoutedEventArgs e) {
            _config.HeadlessKioskWindowGuard = true;
            // Topmost is set at once, and the guard is enforced immediately with the current popup
            // setting.
            this.Topmost = true;
            _config.Save();
            KioskAndSystemGuardManager.EnforceHeadlessForegroundGuard(this, _activeVideoPlayer, _youtubeProcess, _config.SuppressPopupsAndNotifications, false);
            AddLog("🖥️ Headless Monitor Guard ENABLED: App, Video Player, and YouTube will automatically stay on top of any other windows.");
        }

        private void BtnDisableHeadless_Click(object sender, RoutedEventArgs e) {
            _config.HeadlessKioskWindowGuard = false;
            // Turning the guard off also drops Topmost, so other windows can cover the dashboard
            // again.
            this.Topmost = false;
            _config.Save();
            AddLog("Headless Monitor Guard disabled.");
        }

        private void BtnEnableAutoShutdown_Click(object sender, RoutedEventArgs e) {
            // Only the flag is set here. The log reports the delay currently held in the config.
            _config.AutoShutdownAfterDismissal = true;
            _config.Save();
            AddLog(string.Format("⚡ Scheduled Auto-Shutdown ENABLED ({0} mins after final dismissal bell).", _config.AutoShutdownDelayMinutes));
        }
    }
}
