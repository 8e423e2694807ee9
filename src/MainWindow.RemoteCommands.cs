/*
 * Handles remote requests from the mobile portal and web console, running each one on the UI
 * thread. These cover starting the phone's live mic and the PC mic, repeating shared audio, master
 * volume, presentation sync, repeat mode, seeking, and a string-keyed command dispatcher. Both mic
 * starts can pause background video or YouTube and audio, recording in flags what they paused so
 * it can be resumed later, and then start the duck ramp timer and set the status banner. Playback
 * commands go to whichever player is active, checking the loaded local video player first, then
 * the YouTube browser player through queued portal commands, and finally the audio manager. Most
 * handlers swallow exceptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The three pause flags are reset before anything else, so values left over from an
        /// earlier session cannot make the later resume act on media this session never paused.
        /// </summary>
        private void BeginLivePaMic(int sampleRate, bool smoothMode, string bgMode, bool withChime)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // ---- PAUSE / RESUME LOGIC ----
                    _liveMicPausedVideo = false;
                    _liveMicPausedYouTube = false;
                    _liveMicPausedAudio = false;

                    // Only "pause" pauses background media; any other bgMode value leaves it
                    // running.
                    if (bgMode == "pause")
                    {
                        // The loaded local video takes priority, and YouTube is checked only when
                        // no video player is loaded. Audio is checked separately, so a video or
                        // YouTube pause and an audio pause can both happen in one call.
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            var snap = _activeVideoPlayer.GetPlaybackSyncSnapshot();
                            if (snap != null && snap.IsPlaying)
                            {
                                _liveMicPausedVideo = true;
                                _activeVideoPlayer.PauseMedia();
                            }
                        }
                        else if (_mobilePortal != null)
                        {
                            var ytSnap = _mobilePortal.GetCurrentPlaybackSyncState();
                            if (ytSnap != null && ytSnap.MediaType == "youtube" && ytSnap.IsPlaying)
                            {
                                _liveMicPausedYouTube = true;
                                _mobilePortal.QueueYouTubeCommand("pause");
                            }
                        }

                        // Audio is left alone while an emergency alert is active, so the alert
                        // keeps sounding under the live mic.
                        if (_audioManager != null && _audioManager.IsMediaPlaying && !_audioManager.IsEmergencyAlertActive)
                        {
                            _liveMicPausedAudio = true;
                            _audioManager.PauseAll();
                        }
                    }

                    // ---- SMOOTH DUCKING RAMP ENGINE ----
                    EnsureDuckRampTimerRunning();

                    SetStatus("🔴 LIVE PA MIC ON AIR", "Streaming real-time wireless voice to school PA speakers...", Color.FromRgb(220, 38, 38));

                    // With a chime, the mic player is started from the bell's completion callback,
                    // and only if the portal still reports the live mic active, so a session that
                    // ended during the chime does not start playback. Volume falls back to 0.95
                    // when there is no config.
                    if (withChime && _audioManager != null)
                    {
                        _audioManager.RingBellOnce(delegate
                        {
                            if (_mobilePortal != null && _mobilePortal.IsLiveMicActive)
                            {
                                _liveMicPlayer.Start(sampleRate, smoothMode, _config != null ? _config.MasterVolume : 0.95);
                                // The ramp timer stopped while the player was not running.
                                EnsureDuckRampTimerRunning();
                            }
                        }, 0.2);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Plays a shared file and, when it finishes, reads the portal's repeat mode. "loop_one"
        /// replays the same file by calling this method again from the callback, "loop_all" moves
        /// on to the next saved media item, and any other value stops. A null mode or missing
        /// portal counts as "once", and the comparison ignores case.
        /// </summary>
        private void PlaySharedAudioWithRepeat(string filePath)
        {
            _audioManager.PlayCustomTrack(filePath, Path.GetFileName(filePath), delegate
            {
                try
                {
                    string repeatMode = _mobilePortal != null ? (_mobilePortal.RepeatMode ?? "once").ToLowerInvariant() : "once";
                    if (repeatMode == "loop_one")
                    {
                        AddLog($"🔂 Repeating shared audio track (Loop One): {Path.GetFileName(filePath)}");
                        PlaySharedAudioWithRepeat(filePath);
                    }
                    else if (repeatMode == "loop_all" && _mobilePortal != null)
                    {
                        var savedMedia = _mobilePortal.GetSavedMediaFilePaths();
                        if (savedMedia != null && savedMedia.Count > 0)
                        {
                            // If the current file is not in the saved list, FindIndex returns -1
                            // and the next index is 0. With 3 items and the current one at index
                            // 2, (2 + 1) % 3 = 0 wraps back to the first.
                            int idx = savedMedia.FindIndex(f => string.Equals(f, filePath, StringComparison.OrdinalIgnoreCase));
                            string nextItem = savedMedia[(idx + 1) % savedMedia.Count];
                            // The extension check is case-insensitive, so "clip.MP4" is passed on
                            // as a video; anything else is passed on as audio.
                            bool isNextVideo = nextItem.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                                               nextItem.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ||
                                               nextItem.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ||
                                               nextItem.EndsWith(".mov", StringComparison.OrdinalIgnoreCase) ||
                                               nextItem.EndsWith(".wmv", StringComparison.OrdinalIgnoreCase) ||
                                               nextItem.EndsWith(".webm", StringComparison.OrdinalIgnoreCase) ||
                                               nextItem.EndsWith(".m4v", StringComparison.OrdinalIgnoreCase);
                            
                            AddLog($"🔁 Continuing to next saved media (Loop All): {Path.GetFileName(nextItem)}");
                            OnMobileMediaReceived(nextItem, isNextVideo);
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// The value is on a 0 to 1 scale: it is multiplied by 100 for the slider and label, so
        /// 0.456 sets the slider to 45.6 and shows "46%". It is applied to app audio, the Windows
        /// master volume, the live mic player, the PC mic and a loaded video. The null checks let
        /// this run before those parts exist.
        /// </summary>
        private void OnMobileVolumeSet(double vol)
        {
            Dispatcher.Invoke(() =>
            {
                _audioManager.SetVolume(vol);
                WindowsMasterVolume.SetVolume((float)vol);
                
                if (_liveMicPlayer != null) _liveMicPlayer.SetVolume(vol);
                if (_pcMic != null) _pcMic.SetMasterVolume(vol);
                
                if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                {
                    _activeVideoPlayer.SetVolume(vol);
                }
                
                if (_sliderVolume != null)
                {
                    _sliderVolume.Value = vol * 100;
                }
                if (_txtVolumePercent != null)
                {
                    _txtVolumePercent.Text = $"{(int)Math.Round(vol * 100)}%";
                }
                
                // The config is saved on every volume change from the portal, not only when the
                // app closes.
                _config.Save();
                AddLog($"🔊 Master Volume set to {(int)Math.Round(vol * 100)}% from Mobile Portal");
            });
        }

        /// <summary>
        /// Media paused by a previous PC mic session is restored first, then background media is
        /// paused again using the same rules as BeginLivePaMic, but recorded in the _pcMic flags.
        /// </summary>
        private void OnPcMicStarted(string mode, double vol, string receptionStrategy, string bgMode)
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // ---- IN TAB PAUSE/RESUME LOGIC ----
                    RestorePcMicPausedMediaLocked();

                    // Unlike BeginLivePaMic, the flags are not cleared to false in this method;
                    // the pause path below only ever sets them to true.
                    if (bgMode == "pause")
                    {
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            var snap = _activeVideoPlayer.GetPlaybackSyncSnapshot();
                            if (snap != null && snap.IsPlaying)
                            {
                                _pcMicPausedVideo = true;
                                _activeVideoPlayer.PauseMedia();
                            }
                        }
                        else if (_mobilePortal != null)
                        {
                            var ytSnap = _mobilePortal.GetCurrentPlaybackSyncState();
                            if (ytSnap != null && ytSnap.MediaType == "youtube" && ytSnap.IsPlaying)
                            {
                                _pcMicPausedYouTube = true;
                                _mobilePortal.QueueYouTubeCommand("pause");
                            }
                        }

                        if (_audioManager != null && _audioManager.IsMediaPlaying && !_audioManager.IsEmergencyAlertActive)
                        {
                            _pcMicPausedAudio = true;
                            _audioManager.PauseAll();
                        }
                    }

                    // ---- SMOOTH DUCKING RAMP ENGINE ----
                    EnsureDuckRampTimerRunning();

                    SetStatus("🎤 SERVER PC MIC ON AIR", "Routing plugged-in PC Microphone / Wireless Receiver to school PA speakers...", Color.FromRgb(16, 185, 129));
                }
                catch { }
            });
        }

        /// <summary>
        /// Presentation state from the portal is handed to the main PC display on the UI thread.
        /// </summary>
        private void OnPresentationStarted(PresentationState st)
        {
            Dispatcher.Invoke(delegate
            {
                SyncMainPcPresentationDisplay(st);
            });
        }

        /// <summary>
        /// The mode is applied only to a loaded video player. Shared audio does not use this call;
        /// it reads the portal's RepeatMode itself when each track ends.
        /// </summary>
        private void OnRepeatModeSet(string mode)
        {
            Dispatcher.Invoke(() =>
            {
                if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                {
                    _activeVideoPlayer.SetRepeatMode(mode);
                    // For loop_all, the player's playlist is replaced with the saved media only
                    // when there are at least two entries.
                    if (mode == "loop_all" && _mobilePortal != null)
                    {
                        var savedMedia = _mobilePortal.GetSavedMediaFilePaths();
                        if (savedMedia != null && savedMedia.Count > 1)
                        {
                            _activeVideoPlayer.UpdatePlaylist(savedMedia);
                        }
                    }
                }
                // Any mode other than loop_one or loop_all is logged as Play Once.
                string modeName = mode == "loop_one" ? "Loop One (Repeat Single)" : (mode == "loop_all" ? "Loop All (Continue Play All)" : "Play Once");
                AddLog($"🔁 Playback Repeat Mode changed from Web Console -> {modeName}");
            });
        }

        private void OnMobileVideoSeek(double seconds)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // A loaded local video wins, and the early return keeps a YouTube player from
                    // also being seeked.
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        _activeVideoPlayer.SeekTo(seconds);
                        AddLog($"⏩ Video synced to {seconds:F1}s from Mobile Portal");
                        return;
                    }

                    bool hasYouTubeProcess = false;
                    try
                    {
                        // YouTube counts as active if its process is running, the portal reports
                        // YouTube state, or a broadcast window is found. An exception during these
                        // checks leaves the result false.
                        hasYouTubeProcess = (_youtubeProcess != null && !_youtubeProcess.HasExited) ||
                                            (_mobilePortal != null && _mobilePortal.IsYouTubeStateActive()) ||
                                            KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess) != IntPtr.Zero;
                    }
                    catch { }

                    if (hasYouTubeProcess && _mobilePortal != null)
                    {
                        // Invariant culture with at most two decimals keeps the command readable
                        // whatever the PC locale, e.g. 12.345 → "seek:12.35" and 30 → "seek:30".
                        _mobilePortal.QueueYouTubeCommand("seek:" + seconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                        AddLog($"⏩ YouTube synced to {seconds:F1}s from Mobile Portal");
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Dispatches on the action string; actions that match no branch are ignored without
        /// logging.
        /// </summary>
        private void OnMobileCommand(string action)
        {
            try
            {
                Dispatcher.Invoke(delegate
                {
                    bool hasYouTubeProcess = false;
                    try
                    {
                        // Unlike the seek handler, a browser opened through the external-browser
                        // path also counts as YouTube being active here.
                        hasYouTubeProcess = (_youtubeProcess != null && !_youtubeProcess.HasExited) ||
                                            _isExternalBrowserPlaybackActive ||
                                            (_mobilePortal != null && _mobilePortal.IsYouTubeStateActive()) ||
                                            KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess) != IntPtr.Zero;
                    }
                    catch { }

                    // These four actions are forwarded to YouTube before the local handling below.
                    // So "stop" still reaches StopAllEverything, and with both a loaded video and
                    // YouTube active, pause, resume and replay go to both.
                    if (_mobilePortal != null && hasYouTubeProcess &&
                        (action == "pause" || action == "resume" || action == "replay" || action == "stop"))
                    {
                        _mobilePortal.QueueYouTubeCommand(action);
                    }

                    if (action == "bell_single")
                    {
                        AddLog("📱 Bell triggered remotely from phone (Single Bell)");
                        _audioManager.RingBellOnce(delegate { AddLog("Remote Single Bell finished."); }, -999); // remote bell always plays
                    }
                    else if (action == "bell_double")
                    {
                        AddLog("📱 Bell triggered remotely from phone (Double Bell)");
                        _audioManager.RingBellTwice(delegate { AddLog("Remote Double Bell finished."); }, -999); // remote bell always plays
                    }
                    else if (action == "stop")
                    {
                        AddLog("📱 Playback stopped remotely from phone");
                        StopAllEverything("Audio stopped remotely from phone.");
                    }
                    else if (action == "pause")
                    {
                        // The order is local video first, then YouTube, where the command was
                        // already queued above so only a log line is written, and otherwise the
                        // audio manager.
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            _activeVideoPlayer.PauseMedia();
                        }
                        else if (hasYouTubeProcess)
                        {
                            AddLog("📺 Pause command sent to YouTube player.");
                        }
                        else
                        {
                            _audioManager.PauseAll();
                        }
                    }
                    else if (action == "resume")
                    {
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            _activeVideoPlayer.ResumeMedia();
                        }
                        else if (hasYouTubeProcess)
                        {
                            AddLog("📺 Resume command sent to YouTube player.");
                        }
                        else
                        {
                            _audioManager.ResumeAll();
                        }
                    }
                    else if (action == "replay")
                    {
                        AddLog("📱 Replay triggered remotely from phone");
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            _activeVideoPlayer.Replay();
                        }
                        else if (hasYouTubeProcess)
                        {
                            AddLog("📺 Replay command sent to YouTube player.");
                        }
                        else
                        {
                            _audioManager.ReplayAll();
                        }
                    }
                    else if (action == "next_track")
                    {
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            _activeVideoPlayer.PlayNextTrack();
                            AddLog("⏭ Skipped to next video from Web Console.");
                        }
                        else if (hasYouTubeProcess && _mobilePortal != null)
                        {
                            // The portal's own YouTube queue is tried first. When it gives no URL,
                            // the player page is told to step through its loaded playlist instead.
                            string nextQueuedUrl = _mobilePortal.AdvanceYouTubeQueue(1);
                            if (!string.IsNullOrEmpty(nextQueuedUrl))
                            {
                                _mobilePortal.QueueYouTubeCommand("load:" + nextQueuedUrl);
                                AddLog("⏭ Switched to next queued YouTube video: " + nextQueuedUrl);
                            }
                            else
                            {
                                _mobilePortal.QueueYouTubeCommand("next_playlist");
                                AddLog("⏭ Sent Next Video command to active YouTube playlist.");
                            }
                        }
                    }
                    else if (action == "prev_track")
                    {
                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            _activeVideoPlayer.PlayPreviousTrack();
                            AddLog("⏮ Returned to previous video from Web Console.");
                        }
                        else if (hasYouTubeProcess && _mobilePortal != null)
                        {
                            // Same as next_track but steps the queue backwards, with prev_playlist
                            // as the fallback.
                            string prevQueuedUrl = _mobilePortal.AdvanceYouTubeQueue(-1);
                            if (!string.IsNullOrEmpty(prevQueuedUrl))
                            {
                                _mobilePortal.QueueYouTubeCommand("load:" + prevQueuedUrl);
                                AddLog("⏮ Returned to previous queued YouTube video: " + prevQueuedUrl);
                            }
                            else
                            {
                                _mobilePortal.QueueYouTubeCommand("prev_playlist");
                                AddLog("⏮ Sent Previous Video command to active YouTube playlist.");
                            }
                        }
                    }
                    else if (action == "clear_storage")
                    {
                        MainWindow.PurgeSharedMediaDirectory(true); // Manual Clear Button For Storage
                        TriggerManualSystemCleanup(false);
                        AddLog("🧹 Shared media storage and system RAM/Temp cleared remotely.");
                    }
                    else if (action == "mode_standard")
                    {
                        AddLog("📱 School Mode switched remotely from phone -> Standard School Mode");
                        SwitchSchoolMode("StandardSchool");
                    }
                    else if (action == "mode_preschool")
                    {
                        AddLog("📱 School Mode switched remotely from phone -> Pre-School Mode");
                        SwitchSchoolMode("PreSchool");
                    }
                    else if (action == "fix_screen")
                    {
                        // Clearing the flag means later pause and resume commands stop treating an
                        // externally opened browser as the YouTube player.
                        _isExternalBrowserPlaybackActive = false;
                        KioskAndSystemGuardManager.ForceCleanScreenAndFocusDashboard(this, _activeVideoPlayer, _youtubeProcess);
                        AddLog("📱 Remote Screen Fix: Dismissed background popups and brought School Screen / Video to front.");
                    }
                    else if (action == "holiday_toggle")
                    {
                        // A null argument toggles holiday mode and true forces it on; holiday_off
                        // goes through ResumeFromHolidayToday rather than ToggleHolidayMode.
                        ToggleHolidayMode(null, "Mobile Phone");
                    }
                    else if (action == "holiday_on")
                    {
                        ToggleHolidayMode(true, "Mobile Phone");
                    }
                    else if (action == "holiday_off")
                    {
                        ResumeFromHolidayToday();
                    }
                    else if (action == "emergency_start")
                    {
                        TriggerEmergencyAlert(false, "Mobile Phone");
                    }
                    else if (action == "emergency_stop")
                    {
                        // Silencing the alert uses the same full stop as the "stop" action, only
                        // with a different log message.
                        StopAllEverything("Emergency alert silenced remotely from phone.");
                    }
                    else if (action == "unmute_audio")
                    {
                        UnmuteAndFixAudio("Mobile Phone");
                    }
                    else if (action == "cancel_shutdown")
                    {
                        CancelScheduledShutdown("Mobile Phone");
                    }
                });
            }
            catch { }
        }
    }
}
