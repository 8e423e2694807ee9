/*
 * Handles two kinds of broadcast pushed from the phone, running each on the UI thread through
 * Dispatcher.Invoke. A recorded voice clip plays over the PA, either straight away or after a
 * single chime, and the shared file is deleted once playback completes. A YouTube link first
 * clears the screen of standby, presentation, local video and audio. The link then goes one of
 * three ways: it is handed to the default browser, or it is switched in place on an already-open
 * player page through queued portal commands, or a new Edge or Chrome kiosk window is launched on
 * the local player page using one of two alternating temp profiles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Everything runs inside Dispatcher.Invoke because the log and the audio manager are
        /// touched from what may be a non-UI caller.
        /// </summary>
        private void OnMobileVoiceBroadcast(string filePath, bool withChime)
        {
            Dispatcher.Invoke(() =>
            {
                AddLog($"🎙️ Received LIVE PA Voice Announcement from phone: {Path.GetFileName(filePath)}{(withChime ? " (with Chime)" : " (Direct)")}");
                
                // With a chime, the voice playback is started from the bell's completion callback,
                // so the announcement begins only after the chime has finished; 0.5 is passed
                // through to RingBellOnce.
                if (withChime)
                {
                    _audioManager.RingBellOnce(delegate
                    {
                        // Play the voice message from phone through our synced PA speakers
                        _audioManager.PlayCustomTrack(filePath, "🎙️ Live PA Announcement", delegate
                        {
                            AddLog("PA voice announcement finished.");
                            // The received file is deleted only in the completion callback, so it
                            // stays on disk for the whole playback.
                            DeleteSharedFile(filePath);
                        }, -999); // remote always plays
                    }, 0.5);
                }
                else
                {
                    // Same completion handling as the chime branch, just without the bell in
                    // front.
                    _audioManager.PlayCustomTrack(filePath, "🎙️ Live PA Announcement", delegate
                    {
                        AddLog("PA voice announcement finished.");
                        DeleteSharedFile(filePath);
                    }, -999); // remote always plays
                }
            });
        }

        private void OnMobileYouTubeBroadcast(string url, bool openInBrowser)
        {
            // Dispatcher.Invoke rethrows exceptions from the delegate, so this catch also logs
            // failures raised inside the lambda below.
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // FORCELY CLEAN SCREEN START: Instantly hide standby and close media modals
                    HideMainPcStandbyDisplay();
                    HideMainPcPresentationDisplay();
                    // The field is cleared before StopMedia is called, so the rest of the window
                    // no longer sees an active player even if StopMedia throws; that exception is
                    // swallowed.
                    if (_activeVideoPlayer != null) { var oldPlayer = _activeVideoPlayer; _activeVideoPlayer = null; try { oldPlayer.StopMedia(); } catch { } }
                    _audioManager.StopAll();
                    KioskAndSystemGuardManager.LowerWindowTopmost(this);
                    KioskAndSystemGuardManager.DismissIntrusivePopupProcesses();

                    AddLog($"📺 Received YouTube Broadcast from phone: {url}");
                    string videoId = ExtractYouTubeId(url);
                    string playlistId = MobilePortalServer.ExtractYouTubePlaylistIdFromUrl(url);

                    // The external browser is used when the caller asks for it, or when neither a
                    // video id nor a playlist id can be parsed from the URL, such as a non-YouTube
                    // link.
                    if (openInBrowser || (string.IsNullOrEmpty(videoId) && string.IsNullOrEmpty(playlistId)))
                    {
                        KillYouTubeProcess();
                        // OnMobileCommand counts this flag as YouTube being active, and the
                        // fix_screen command clears it. The flag is set even when the URL below
                        // turns out not to be an absolute http or https address, in which case
                        // nothing is opened.
                        _isExternalBrowserPlaybackActive = true;
                        Uri webUri;
                        if (Uri.TryCreate(url, UriKind.Absolute, out webUri) && (webUri.Scheme == Uri.UriSchemeHttp || webUri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        }
                    }
                    else
                    {
                        _isExternalBrowserPlaybackActive = false;
                        
                        // When both ids are present, the video id is the one reported to the
                        // portal as playback started.
                        string resolvedId = !string.IsNullOrEmpty(videoId) ? videoId : playlistId;
                        IntPtr browserHwnd = KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess);
                        
                        // If an Edge/Chrome app window is already open for YouTube, switch video directly in-place instantly (0 ms lag!)
                        if (browserHwnd != IntPtr.Zero && _mobilePortal != null && _mobilePortal.IsYouTubeHeartbeatFresh())
                        {
                            _mobilePortal.SetYouTubePlaybackStarted(resolvedId);
                            if (!string.IsNullOrEmpty(playlistId))
                            {
                                // Command format is "loadlist:<playlist>|<video>", with an empty
                                // video part when none was parsed, e.g. "loadlist:PL1|".
                                _mobilePortal.QueueYouTubeCommand("loadlist:" + playlistId + "|" + (videoId ?? ""));
                                AddLog($"📺 Switched YouTube playlist in-place (instant): {playlistId}");
                            }
                            else
                            {
                                _mobilePortal.QueueYouTubeCommand("load:" + videoId);
                                AddLog($"📺 Switched YouTube video in-place (instant): {videoId}");
                            }
                            
                            // Raise to top instantly without tearing down the browser session
                            KioskAndSystemGuardManager.LowerWindowTopmost(this);
                            KioskAndSystemGuardManager.EnforceHeadlessForegroundGuard(this, _activeVideoPlayer, _youtubeProcess, true, true);
                        }
                        else
                        {
                            // This is measured before KillYouTubeProcess runs, because afterwards
                            // the old window and process no longer reflect whether something was
                            // running.
                            bool needsKillDelay = browserHwnd != IntPtr.Zero || (_youtubeProcess != null && !_youtubeProcess.HasExited);
                            
                            KillYouTubeProcess();
                            if (_mobilePortal != null)
                            {
                                _mobilePortal.SetYouTubePlaybackStarted(resolvedId);
                            }
                            
                            // The slot alternates 0, 1, 0, …, so the new browser gets a different
                            // profile directory from the one just killed, which may not have been
                            // released yet.
                            _ytEdgeProfileSlot = (_ytEdgeProfileSlot + 1) % 2;
                            string tempProfile = Path.Combine(Path.GetTempPath(), "SchoolBellEdge_" + _ytEdgeProfileSlot);
                            string playerUrl = string.Format("http://127.0.0.1:{0}/youtube_player?v={1}", _mobilePortal.Port, Uri.EscapeDataString(videoId ?? ""));
                            if (!string.IsNullOrEmpty(playlistId))
                            {
                                playerUrl += "&list=" + Uri.EscapeDataString(playlistId);
                            }

                            // The launch is wrapped in a delegate so it can run either at once or
                            // after the kill delay below.
                            Action launchBrowser = delegate
                            {
                                try
                                {
                                    // Edge is preferred from either Program Files folder, then
                                    // Chrome, then the system's default handler. Only the Edge and
                                    // Chrome paths record the process in _youtubeProcess.
                                    string edgePath = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
                                    if (!File.Exists(edgePath)) edgePath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
                                    string chromePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
                                    if (!File.Exists(chromePath)) chromePath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";

                                    if (File.Exists(edgePath))
                                    {
                                        // Fullscreen kiosk mode with autoplay allowed without a
                                        // user gesture, so the video starts playing with nobody
                                        // touching the PC.
                                        string args = $"--user-data-dir=\"{tempProfile}\" --kiosk \"{playerUrl}\" --edge-kiosk-type=fullscreen --start-fullscreen --autoplay-policy=no-user-gesture-required --no-first-run --no-default-browser-check --disable-popup-blocking --disable-infobars --noerrdialogs";
                                        ProcessStartInfo psi = new ProcessStartInfo(edgePath, args) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Maximized };
                                        _youtubeProcess = Process.Start(psi);
                                    }
                                    else if (File.Exists(chromePath))
                                    {
                                        string args = $"--user-data-dir=\"{tempProfile}\" --kiosk \"{playerUrl}\" --start-fullscreen --autoplay-policy=no-user-gesture-required --no-first-run --no-default-browser-check --disable-popup-blocking --disable-infobars --noerrdialogs";
                                        ProcessStartInfo psi = new ProcessStartInfo(chromePath, args) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Maximized };
                                        _youtubeProcess = Process.Start(psi);
                                    }
                                    else
                                    {
                                        Process.Start(new ProcessStartInfo(playerUrl) { UseShellExecute = true });
                                    }
                                    
                                    // YOUTUBE FOCUS OVERRIDE: Force window to steal foreground focus and bring on top of dashboard quickly
                                    int ytFocusTries = 0;
                                    // The foreground is re-asserted every 700 ms until a broadcast
                                    // window handle is found or 8 ticks have passed, which is
                                    // about 5.6 seconds.
                                    DispatcherTimer ytFocusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                                    ytFocusTimer.Tick += (sw, ew) =>
                                    {
                                        ytFocusTries++;
                                        KioskAndSystemGuardManager.LowerWindowTopmost(this);
                                        KioskAndSystemGuardManager.EnforceHeadlessForegroundGuard(this, _activeVideoPlayer, _youtubeProcess, true, true);
                                        
                                        IntPtr ytHwnd = KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess);
                                        if (ytHwnd != IntPtr.Zero || ytFocusTries >= 8)
                                        {
                                            ytFocusTimer.Stop();
                                        }
                                    };
                                    ytFocusTimer.Start();
                                }
                                catch (Exception exStart) { AddLog("Error starting browser for YouTube: " + exStart.Message); }
                            };

                            // When an old browser was running, the relaunch waits 300 ms so the
                            // killed process has time to exit before the new one starts.
                            if (needsKillDelay)
                            {
                                DispatcherTimer delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
                                delayTimer.Tick += (sd, ed) =>
                                {
                                    delayTimer.Stop();
                                    launchBrowser();
                                };
                                delayTimer.Start();
                            }
                            else
                            {
                                launchBrowser();
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                AddLog($"Error launching YouTube: {ex.Message}");
            }
        }
    }
}
