/*
 * Runs a fast, audible preview of the day's timetable and answers remote commands from the mobile
 * portal on the main PC. The simulation walks the enabled events in time order. Each step passes a
 * continuation to a bell, the audio manager or a one-shot DispatcherTimer, and that continuation
 * starts the next step, so steps run one after another in time rather than in a loop.
 * _isSimulationActive is checked at every hop, so clearing it ends the chain. The portal handlers
 * queue their work onto the window's dispatcher. They share _activeVideoPlayer, the YouTube
 * process, _presentationWindow, _presentationPdfProcess and _standbyWindow, and each handler
 * closes whichever of these conflict before opening its own. The standby and presentation displays
 * are re-synced against each other and against any active video or YouTube playback.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        // ─── Full Simulation Test (Timetable Visualizer) ───
        private void ScheduleSimulationPause(double seconds, Action onComplete)
        {
            // Uses a single shared one-shot timer as the simulation's clock. When the simulation
            // is no longer active, nothing is scheduled, so a late callback cannot restart the
            // preview.
            if (!_isSimulationActive) return;
            // Only one pause can be pending. An earlier timer is stopped and discarded, and its
            // callback will never run, so the newest pause always wins.
            if (_simulationTimer != null)
            {
                _simulationTimer.Stop();
                _simulationTimer = null;
            }
            _simulationTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(seconds)
            };
            // The timer stops and clears itself before onComplete runs. onComplete often schedules
            // the next pause and assigns a new timer to _simulationTimer, and clearing the field
            // afterwards would drop that new timer.
            _simulationTimer.Tick += (s, ev) =>
            {
                if (_simulationTimer != null)
                {
                    _simulationTimer.Stop();
                    _simulationTimer = null;
                }
                // The flag is checked again at fire time because the simulation may have been
                // stopped during the wait.
                if (_isSimulationActive)
                {
                    onComplete();
                }
            };
            _simulationTimer.Start();
        }

        private void RunFullSimulationTest()
        {
            // Only one preview may run at a time. The user is told how to cancel it instead of a
            // second chain starting alongside the first.
            if (_isSimulationActive)
            {
                MessageBox.Show("A schedule simulation preview is already running.\n\nClick 'STOP ALL AUDIO' if you wish to cancel it.", "Simulation In Progress", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A real bell or audio sequence has priority. The preview refuses to start rather than
            // overlap it.
            if (_isSequenceInProgress)
            {
                MessageBox.Show("An audio sequence or bell is currently in progress. Please wait until it completes or click 'STOP ALL AUDIO'.", "Simulation", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Both a null list and an empty list count as "no timetable", so the LINQ below always
            // has events to work on.
            if (_config.Events == null || _config.Events.Count == 0)
            {
                MessageBox.Show("No scheduled events found in the timetable to simulate.\n\nPlease add events using 'Add New Event' first.", "No Events", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Collect all enabled events sorted chronologically
            List<ScheduleEvent> events = _config.Events
                .Where(e => e.Enabled)
                .OrderBy(e => e.GetTimeSpan())
                .ToList();

            // If every event is disabled, the preview falls back to the whole timetable, still
            // sorted by time. For example, three disabled events give a three-step preview instead
            // of an empty run.
            if (events.Count == 0)
            {
                // Fallback: run all events if none are enabled, or just run all sorted events
                events = _config.Events
                    .OrderBy(e => e.GetTimeSpan())
                    .ToList();
            }

            // Safe log notification
            AddLog("--------------------------------------------------");
            // The count logged is the length of the list actually simulated, which may be the
            // fallback list.
            AddLog($"⚡ STARTING QUICK SCHEDULE SIMULATION ({events.Count} event(s))");
            AddLog("Simulating your configured daily timetable and custom actions with concise audio previews.");
            AddLog("--------------------------------------------------");

            // Both flags are set before the first step. _isSimulationActive is what every later
            // step, continuation and timer tick checks, and _isSequenceInProgress keeps a real
            // sequence from starting while the preview runs.
            _isSimulationActive = true;
            _isSequenceInProgress = true;

            // Kick off step-by-step simulation
            SimulateEventStep(events, 0);
        }

        /// <summary>
        /// Runs one timetable event and hands advanceToNext to whatever finishes that event (a
        /// bell, a gatha, or a timer). That callback invokes this method again with index + 1, so
        /// the list is walked asynchronously, one event at a time.
        /// </summary>
        private void SimulateEventStep(List<ScheduleEvent> events, int index)
        {
            // If the simulation was stopped between steps, the chain ends here without touching
            // the flags or the status.
            if (!_isSimulationActive) return;

            // This is the terminal step. Both flags are cleared together so that real-time
            // scheduling and a new preview are allowed again.
            if (index >= events.Count)
            {
                // All events have completed in simulation!
                _isSequenceInProgress = false;
                _isSimulationActive = false;

                AddLog("--------------------------------------------------");
                AddLog($"⚡ QUICK SIMULATION COMPLETED SUCCESSFULLY ({events.Count} event(s) previewed)!");
                AddLog("System is now back in regular real-time operation.");
                AddLog("--------------------------------------------------");

                // A green standby status replaces whatever the last simulated event displayed.
                SetStatus("STANDBY — READY FOR NEXT SCHEDULE", 
                        "Quick simulation finished. Real-time clock scheduler is active.", 
                        Color.FromRgb(16, 185, 129));
                return;
            }

            ScheduleEvent ev = events[index];
            // The step number is 1-based for display. For example, index 0 of 5 events is shown as
            // [1/5].
            int currentStep = index + 1;
            int totalSteps = events.Count;

            // The next index is captured here. The flag check means a bell or audio completion
            // that arrives after a stop does not start another step.
            Action advanceToNext = () =>
            {
                if (!_isSimulationActive) return;
                SimulateEventStep(events, index + 1);
            };

            // The log line and the status line both use GetActionDisplayName with the configured
            // custom actions, so custom events show their configured name rather than a raw id.
            AddLog($"SIMULATION [{currentStep}/{totalSteps}]: {ev.GetFormattedTime()} - '{ev.Title}' ({ev.GetActionDisplayName(_config.CustomActions)})");

            SetStatus($"SIMULATION ({currentStep}/{totalSteps}): {ev.Title.ToUpper()}", 
                      $"{ev.GetFormattedTime()} — {ev.GetActionDisplayName(_config.CustomActions)}", 
                      ev.GetAccentColor());

            // Check if it is a Custom Action
            if (ev.ActionType != null && (ev.ActionType.StartsWith("Custom_") || (_config.CustomActions != null && _config.CustomActions.Any(c => c.Id == ev.ActionType))))
            {
                // An event counts as custom when its type starts with "Custom_" or equals the Id
                // of a configured custom action. A "Custom_" type with no matching definition
                // lands in the else branch below.
                CustomAction? ca = _config.CustomActions?.FirstOrDefault(c => c.Id == ev.ActionType);
                if (ca != null)
                {
                    SimulateCustomAction(ca, ev, advanceToNext);
                }
                else
                {
                    // A missing definition is logged and replaced by a single bell. That bell's
                    // completion still advances the timeline, so one bad reference does not stall
                    // the preview.
                    AddLog($"SIMULATION: Custom action definition '{ev.ActionType}' not found in configuration.");
                    _audioManager.RingBellOnce(advanceToNext);
                }
                // This return keeps a custom action from also falling into the standard switch and
                // its default branch.
                return;
            }

            // Standard / Pre-configured Actions Simulation
            switch (ev.ActionType)
            {
                // The real morning routine is started, stopped after 3.5 s, and followed by a 1 s
                // gap. The step therefore lasts about 4.5 s, however long the playlist is.
                case "StartMorningSongs":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): MORNING MEDIA PREVIEW", 
                              "Playing morning songs / video preview for 3.5s...", 
                              ev.GetAccentColor());
                    // Instantly trigger standard starting actions
                    StartMorningRoutine(ev);
                    // Both waits go through ScheduleSimulationPause, so a stop during either wait
                    // cancels the rest of the step.
                    ScheduleSimulationPause(3.5, () =>
                    {
                        if (_isSimulationActive)
                        {
                            SetStatus($"SIMULATION ({currentStep}/{totalSteps}): MEDIA STOPPED", 
                                      "Preview duration reached, media stopped.", 
                                      ev.GetAccentColor());
                            StopMorningRoutine();
                            ScheduleSimulationPause(1.0, advanceToNext);
                        }
                    });
                    break;

                // Stopping songs has no duration. advanceToNext is called synchronously, so the
                // next step begins on this same call stack.
                case "StopSongs":
                    StopMorningRoutine();
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): MUSIC STOPPED", 
                              "Morning music playlist stopped.", 
                              ev.GetAccentColor());
                    advanceToNext();
                    break;

                // For bell actions the audio manager's completion callback is the continuation.
                // The step lasts exactly as long as the bell audio.
                case "SingleBell":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): SINGLE BELL", 
                              "Ringing bell once...", 
                              ev.GetAccentColor());
                    _audioManager.RingBellOnce(advanceToNext);
                    break;

                case "DoubleBell":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): DOUBLE BELL", 
                              "Ringing double bell...", 
                              ev.GetAccentColor());
                    _audioManager.RingBellTwice(advanceToNext);
                    break;

                case "TripleBell":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): TRIPLE BELL", 
                              "Ringing triple bell...", 
                              ev.GetAccentColor());
                    _audioManager.RingBellTriple(advanceToNext);
                    break;

                case "PlayMorningGatha":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): MORNING GATHA", 
                              "Playing Morning Buddha Gatha preview (max 3.5s)...", 
                              ev.GetAccentColor());
                    
                    // The gatha's own completion and the 3.5 s cap both call this. The flag lets
                    // only the first of them advance the timeline, so a clip that ends early
                    // doesn't also advance when the timer fires later; a cap that comes first
                    // stops the gatha.
                    bool mgDone = false;
                    // Shared completion for both the gatha's own end and the 3.5 s cap. The first
                    // of the two to call it advances the timeline.
                    Action playNextAfterMG = () =>
                    {
                        if (mgDone) return;
                        mgDone = true;
                        advanceToNext();
                    };
                    
                    _audioManager.PlayMorningGatha(playNextAfterMG);
                    // This cap runs through the shared simulation timer. If the preview is stopped
                    // first, neither the stop call nor the advance happens from here.
                    ScheduleSimulationPause(3.5, () => { if (!mgDone) _audioManager.StopMorningSongs(); playNextAfterMG(); });
                    break;

                case "PlayEndGatha":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): END GATHA", 
                              "Playing End-of-School Buddha Gatha preview (max 3.5s)...", 
                              ev.GetAccentColor());
                    
                    // Same once-only guard as the morning gatha: the clip's end or the 3.5 s cap,
                    // whichever comes first, the cap stopping the gatha.
                    bool egDone = false;
                    // Same single-fire continuation as for the morning gatha, guarded by egDone.
                    Action playNextAfterEG = () =>
                    {
                        if (egDone) return;
                        egDone = true;
                        advanceToNext();
                    };
                    
                    _audioManager.PlayEndGatha(playNextAfterEG);
                    ScheduleSimulationPause(3.5, () => { if (!egDone) _audioManager.StopMorningSongs(); playNextAfterEG(); });
                    break;

                // In the preview, the assembly event is represented only by its double bell.
                case "MorningAssembly":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): MORNING ASSEMBLY", 
                              "Ringing assembly starting double bell...", 
                              ev.GetAccentColor());
                    _audioManager.RingBellTwice(advanceToNext);
                    break;

                // Dismissal is previewed as one bell, the same as SingleBell.
                case "SchoolDismissal":
                    SetStatus($"SIMULATION ({currentStep}/{totalSteps}): SCHOOL DISMISSAL", 
                              "Ringing academic end bell...", 
                              ev.GetAccentColor());
                    _audioManager.RingBellOnce(advanceToNext);
                    break;

                // An unrecognised action type still produces an audible single bell and advances,
                // so the preview always reaches the end of the list.
                default:
                    AddLog($"SIMULATION: Unknown action type '{ev.ActionType}'. Ringing single bell as placeholder.");
                    _audioManager.RingBellOnce(advanceToNext);
                    break;
            }
        }

        /// <summary>
        /// Previews one custom action as an optional pre-bell, then up to 3.5 s of its audio, a 1 s
        /// gap, and then a post-bell. onCompleted runs only when the post-bell's completion fires.
        /// </summary>
        private void SimulateCustomAction(CustomAction ca, ScheduleEvent? ev, Action onCompleted)
        {
            // This method can be entered from a bell callback, so it returns quietly if the
            // simulation has already ended.
            if (!_isSimulationActive) return;

            // A null event is allowed: the action's own Name and a fixed cyan accent are used
            // instead of the event's title and colour.
            string displayName = ev != null ? ev.Title : ca.Name;
            Color accent = ev != null ? ev.GetAccentColor() : Color.FromRgb(6, 182, 212);

            // ── Resolve audio path (absolute, relative, or by file name in the audio folders) ──
            string? resolvedAudioPath = null;
            // Resolution order: a rooted path is used as given if it exists. A relative path is
            // tried against the application base directory and then the current directory. Failing
            // both, the file name is looked up in each Audio/<category> folder, and the first hit
            // wins.
            if (!string.IsNullOrEmpty(ca.AudioFilePath))
            {
                // The bare file name is taken before any existence checks. A rooted or relative
                // path that no longer exists can therefore still be found by name in the audio
                // folders.
                string fileName = System.IO.Path.GetFileName(ca.AudioFilePath);
                if (System.IO.Path.IsPathRooted(ca.AudioFilePath))
                {
                    if (System.IO.File.Exists(ca.AudioFilePath)) resolvedAudioPath = ca.AudioFilePath;
                }
                else
                {
                    string p1 = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ca.AudioFilePath);
                    if (System.IO.File.Exists(p1)) resolvedAudioPath = p1;
                    else
                    {
                        string p2 = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), ca.AudioFilePath);
                        if (System.IO.File.Exists(p2)) resolvedAudioPath = p2;
                    }
                }

                // The name search is skipped when the path yields no file name, for example when
                // the path ends in a directory separator.
                if (resolvedAudioPath == null && !string.IsNullOrEmpty(fileName))
                {
                    // The order of these folders matters when the same file name exists in more
                    // than one of them: StandardSchool is checked first and Bell last.
                    string[] categories = new[] { "StandardSchool", "PreSchool", "EndGatha", "MorningGatha", "MorningSongs", "Bell" };
                    foreach (string cat in categories)
                    {
                        string p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", cat, fileName);
                        if (System.IO.File.Exists(p))
                        {
                            resolvedAudioPath = p;
                            break;
                        }
                    }
                }
            }

            // Every custom preview ends here, so each one finishes with at least one bell.
            // DoubleBellAfter and DoubleBeforeAndAfter ring twice, TripleBellAfter rings three
            // times, and any other value, including the pre-bell-only values and none, rings once.
            Action runPostBell = () =>
            {
                if (!_isSimulationActive) return;
                SetStatus($"SIMULATION: {displayName.ToUpper()} (POST-BELL)", "Ringing end bell...", accent);
                AddLog($"SIMULATION: Ringing end/post-audio bell for '{displayName}'");
                // These are exact, case-sensitive string comparisons against BellSequence. Any
                // value not listed falls through to the single bell.
                if (ca.BellSequence == "DoubleBellAfter" || ca.BellSequence == "DoubleBeforeAndAfter")
                {
                    _audioManager.RingBellTwice(onCompleted);
                }
                else if (ca.BellSequence == "TripleBellAfter")
                {
                    _audioManager.RingBellTriple(onCompleted);
                }
                else
                {
                    _audioManager.RingBellOnce(onCompleted);
                }
            };

            // This step either plays the resolved clip for 3.5 s and then chains to runPostBell,
            // or, when no file was found, goes straight to runPostBell.
            Action runAudioPreview = () =>
            {
                if (!_isSimulationActive) return;
                if (!string.IsNullOrEmpty(resolvedAudioPath))
                {
                    SetStatus($"SIMULATION: {displayName.ToUpper()} (PLAYING AUDIO)", "Playing assigned audio clip preview for 3.5s...", accent);
                    AddLog($"SIMULATION: Playing assigned audio clip for '{displayName}' (auto-stop in 3.5s)");
                    // Playback begins immediately, and the clip's own length does not matter. The
                    // 3.5 s simulation timer below decides when the preview ends.
                    _audioManager.PlayCustomTrack(resolvedAudioPath, displayName);
                    ScheduleSimulationPause(3.5, () =>
                    {
                        if (_isSimulationActive)
                        {
                            SetStatus($"SIMULATION: {displayName.ToUpper()} (AUDIO STOPPED)", "3.5s simulation duration reached, audio stopped.", accent);
                            // StopAll ends every audio source the manager controls, not only this
                            // clip, before the 1 s gap and the post-bell.
                            _audioManager.StopAll();
                            ScheduleSimulationPause(1.0, runPostBell);
                        }
                    });
                }
                else
                {
                    // The "missing audio" message is logged only when a path was configured but
                    // could not be resolved. An action without audio goes to its post-bell
                    // silently.
                    if (!string.IsNullOrEmpty(ca.AudioFilePath))
                        AddLog($"SIMULATION MISSING AUDIO: Assigned audio missing at path '{ca.AudioFilePath}', skipping clip playback.");
                    
                    runPostBell();
                }
            };

            // Start core actions
            if (ca.BellSequence == "BellBefore")
            {
                // The pre-bell is chosen from BellSequence, and its completion starts the audio
                // step. DoubleBeforeAndAfter matches here and again in runPostBell. For example,
                // it gives a double bell, 3.5 s of audio, 1 s of silence, and then another double
                // bell.
                SetStatus($"SIMULATION: {displayName.ToUpper()}", "Ringing pre-audio bell...", accent);
                AddLog($"SIMULATION: Ringing pre-audio bell for '{displayName}'");
                _audioManager.RingBellOnce(runAudioPreview);
            }
            else if (ca.BellSequence == "DoubleBellBefore" || ca.BellSequence == "DoubleBeforeAndAfter")
            {
                SetStatus($"SIMULATION: {displayName.ToUpper()}", "Ringing pre-audio double bell...", accent);
                AddLog($"SIMULATION: Ringing pre-audio double bell for '{displayName}'");
                _audioManager.RingBellTwice(runAudioPreview);
            }
            else if (ca.BellSequence == "TripleBellBefore")
            {
                SetStatus($"SIMULATION: {displayName.ToUpper()}", "Ringing pre-audio triple bell...", accent);
                AddLog($"SIMULATION: Ringing pre-audio triple bell for '{displayName}'");
                _audioManager.RingBellTriple(runAudioPreview);
            }
            else // No bell before the audio
            {
                runAudioPreview();
            }
        }

        // ─── Close Confirmation Dialog ───
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Confirm before exit to prevent accidental shutdowns
            var result = MessageBox.Show("Are you sure you want to close the School Bell System?\n\nAutomated bells and scheduled music will not play while the application is closed.\n\nClick OK to close, or Cancel to keep running.", 
                                         "Confirm Exit", 
                                         MessageBoxButton.OKCancel, 
                                         MessageBoxImage.Warning);
            
            // Any answer other than OK, including closing the dialog, cancels the close. The
            // return skips all teardown, so the app keeps running with everything intact.
            if (result != MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }
            
            // SystemEvents.DisplaySettingsChanged is a static event, so the window's handler stays
            // subscribed unless it is removed here. Any failure to remove it is ignored so that
            // shutdown can continue.
            if (_displayChangedHandler != null)
            {
                try { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= _displayChangedHandler; } catch { }
            }

            // Stop simulation timer if running
            StopSimulation();

            // The portal server is stopped before the local media and display cleanup that
            // follows.
            if (_mobilePortal != null) _mobilePortal.Stop();
            StopMorningRoutine();
            // ── Cleanup YouTube background process ──
            KillYouTubeProcess();
            // ── Main PC Stage Standby teardown ──
            HideMainPcStandbyDisplay();
            // Closes the WPF slide window and kills the kiosk browser used for PDF presentations.
            HideMainPcPresentationDisplay();
            // ── Live Mic cleanup (final release before app exit) ──
            if (_liveMicPlayer != null) _liveMicPlayer.Dispose();
            // ── PC Mic Microphone pass-through cleanup ──
            if (_pcMic != null) _pcMic.Dispose();
            // Force stop live mic on app exit so no command remains
            if (_mobilePortal != null) _mobilePortal.ForceStopLiveMic();
            // Audio is stopped last, after every window and process that could start or use it has
            // been torn down.
            _audioManager.StopAll();
            
            // The base handler is reached only on the OK path, after cleanup.
            base.OnClosing(e);
        }

        /// <summary>
        /// Handles a finished phone upload. The work is queued to the UI dispatcher because it
        /// opens windows and updates window state. The status is refreshed both before and after
        /// any playback decision.
        /// </summary>
        private void OnMobileMediaReceived(string filePath, bool isVideo)
        {
            Dispatcher.BeginInvoke(() =>
            {
                UpdatePlaybackStatus(); // Status indicator refresh
                
                // With no portal there is no shared library to consult, so only the status refresh
                // above takes place.
                if (_mobilePortal == null) return;

                // ─── SHARED MEDIA LIBRARY ARCHITECTURE ───
                // All uploaded media is stored in Audio/SharedMedia and auto-added to the shared playlist.
                // Playback happens ONLY if AutoPlayOnUpload is enabled.
                List<string> sharedFiles = _mobilePortal.GetSavedMediaFilePaths();
                // Finds the uploaded file in the saved list, first by full path and then by file
                // name, both case-insensitively. For example, an upload reported as D:\tmp\A.MP4
                // matches a saved ...\SharedMedia\a.mp4. The first match wins.
                int savedIdx = -1;
                if (!string.IsNullOrEmpty(filePath))
                {
                    for (int i = 0; i < sharedFiles.Count; i++)
                    {
                        if (string.Equals(sharedFiles[i], filePath, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(System.IO.Path.GetFileName(sharedFiles[i]), System.IO.Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase))
                        {
                            savedIdx = i;
                            break;
                        }
                    }
                }

                // When auto-play is off, the file stays in the library and is only logged.
                if (_mobilePortal.AutoPlayOnUpload)
                {
                    if (isVideo)
                    {
                        try
                        {
                            // Kill active YouTube process if running separately
                            KillYouTubeProcess();
                            // Stop audio if running separately
                            _audioManager.StopAll();
                            
                            // The field is cleared before Close so that anything reading
                            // _activeVideoPlayer during the close sees no player.
                            if (_activeVideoPlayer != null)
                            {
                                VideoPlayerWindow old = _activeVideoPlayer;
                                _activeVideoPlayer = null;
                                try { old.Close(); } catch { }
                            }
                            
                            // The player starts at the uploaded file's index when it was found,
                            // otherwise at the last saved file. For example, 4 saved files and no
                            // match give index 3. An empty list gives -1.
                            int startIdx = savedIdx >= 0 ? savedIdx : sharedFiles.Count - 1;
                            if (startIdx < 0)
                            {
                                AddLog($"Media auto-play requested, but shared playlist is empty.");
                                // This return leaves the dispatched lambda early, so the final
                                // UpdatePlaybackStatus below is skipped in this case.
                                return;
                            }
                            // The player receives the whole shared list, so it can move on from
                            // startIdx to the other saved files.
                            _activeVideoPlayer = new VideoPlayerWindow(sharedFiles, startIdx, _config.MasterVolume);
                            ShowFullscreenVideoPlayer(_activeVideoPlayer);
                            AddLog($"Playing shared media from phone upload: {System.IO.Path.GetFileName(sharedFiles[startIdx])}");
                        }
                        catch (Exception ex)
                        {
                            AddLog("Error playing shared media: " + ex.Message);
                        }
                    }
                    else
                    {
                        // For audio, the order of preference is: the matched library copy, then
                        // the raw uploaded path, then the newest saved file. If none of these
                        // exists, nothing is played.
                        if (savedIdx >= 0)
                        {
                            PlaySharedAudioWithRepeat(sharedFiles[savedIdx]);
                        }
                        else if (!string.IsNullOrEmpty(filePath))
                        {
                            PlaySharedAudioWithRepeat(filePath);
                        }
                        else if (sharedFiles.Count > 0)
                        {
                            PlaySharedAudioWithRepeat(sharedFiles[sharedFiles.Count - 1]);
                        }
                    }
                }
                else
                {
                    AddLog($"Media uploaded to shared library. Activate SHARE ALL MEDIA or auto-play is disabled to play now.");
                }
                
                UpdatePlaybackStatus();
            });
        }

        private void OnMobileVolumeChanged(double vol)
        {
            // The volume is clamped to 0..1 before it is stored. For example, 1.3 becomes 1.0 and
            // -0.2 becomes 0. The config is updated on the calling thread, and the players are
            // updated later on the dispatcher.
            vol = Math.Max(0, Math.Min(1.0, vol));
            _config.MasterVolume = vol;
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        _activeVideoPlayer.SetVolume(vol);
                    }
                    // While an emergency alert is active, the audio manager's volume is left
                    // unchanged. Only the video player follows the remote volume.
                    if (_audioManager != null && !_audioManager.IsEmergencyAlertActive)
                    {
                        _audioManager.SetVolume(vol);
                    }
                    // The percentage is truncated, not rounded. For example, 0.456 is logged as
                    // 45%.
                    AddLog($"Remote volume adjusted to {(int)(vol * 100)}%.");
                }
                catch { /* runtime/ui invalid state */ }
            });
        }

        // ── Main PC Presentation Display ──
        private void OnMobilePresentationStateChanged(PresentationState st)
        {
            // Presentation changes are queued to the dispatcher because syncing creates and closes
            // windows and processes.
            Dispatcher.BeginInvoke(() =>
            {
                SyncMainPcPresentationDisplay(st);
            });
        }

        /// <summary>
        /// Tears down both presentation surfaces: the WPF slide window and the kiosk browser
        /// process for PDFs. Each field is cleared before its object is closed or killed, so a
        /// later sync starts fresh. Failures are ignored.
        /// </summary>
        private void HideMainPcPresentationDisplay()
        {
            try
            {
                if (_presentationWindow != null)
                {
                    var pw = _presentationWindow;
                    _presentationWindow = null;
                    try { pw.Close(); } catch { }
                }
            }
            catch { }

            try
            {
                if (_presentationPdfProcess != null)
                {
                    var proc = _presentationPdfProcess;
                    _presentationPdfProcess = null;
                    // The process is killed only if it is still running, and it is disposed either
                    // way to release its handle.
                    try { if (!proc.HasExited) proc.Kill(); } catch { }
                    try { proc.Dispose(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Brings the main PC's presentation output in line with the portal state. A PDF opens in a
        /// kiosk browser and images open in the WPF slide window. Nothing is shown while a video
        /// player or YouTube playback is active. All errors are swallowed.
        /// </summary>
        private void SyncMainPcPresentationDisplay(PresentationState st)
        {
            if (_mobilePortal == null) return;

            try
            {
                // Callers may pass null, as the "presentation_" remote actions do, to have the
                // current snapshot fetched here.
                if (st == null)
                    st = _mobilePortal.GetPresentationStateSnapshot();

                // Check for blocking active playbacks:
                // 1. Media player window (video) is loaded and visible
                bool isMediaPlayerLoaded = (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded);
                // 2. External YouTube browser is active (either video step or engine tracking)
                bool isYoutubeActive = _isExternalBrowserPlaybackActive || _mobilePortal.IsYouTubeStateActive() || KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess) != IntPtr.Zero;

                // The presentation is hidden when it is inactive, not aimed at the main PC, or
                // blocked by video or YouTube. Standby is then re-synced, because it may now be
                // allowed to return.
                if (!st.Active || !st.ShowOnMainPc || isMediaPlayerLoaded || isYoutubeActive)
                {
                    HideMainPcPresentationDisplay();
                    SyncMainPcStandbyDisplay(); // Re-check standby in case it was overridden
                    return;
                }

                // --- Presentation is active and not blocked ---
                // Dismiss Stage Standby if it is showing
                HideMainPcStandbyDisplay();

                if (string.Equals(st.Kind, "pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // Close WPF highlight window
                    if (_presentationWindow != null)
                    {
                        var pw = _presentationWindow;
                        _presentationWindow = null;
                        try { pw.Close(); } catch { }
                    }

                    // The main window's topmost state is lowered first so that the external
                    // browser can appear above it.
                    KioskAndSystemGuardManager.LowerWindowTopmost(this);

                    // The browser is started only if none is tracked or the tracked one has
                    // exited. Later syncs for the same PDF reuse the running browser.
                    if (_presentationPdfProcess == null || _presentationPdfProcess.HasExited)
                    {
                        // A separate profile folder under the temp directory gives the kiosk
                        // browser its own user-data directory, apart from the user's normal
                        // browser profile.
                        string userDataDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SchoolBellEdge_Pres");
                        string url = $"http://127.0.0.1:{_mobilePortal.Port}/live_display?mode=presentation";

                        string edgePath = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
                        if (!System.IO.File.Exists(edgePath)) edgePath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";

                        string chromePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
                        if (!System.IO.File.Exists(chromePath)) chromePath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";

                        // Edge is preferred and Chrome is the fallback. If neither is found at
                        // these install paths, no process starts and the field stays null.
                        if (System.IO.File.Exists(edgePath))
                        {
                            string args = $"--user-data-dir=\"{userDataDir}\" --kiosk \"{url}\" --edge-kiosk-type=fullscreen --start-fullscreen --no-first-run --no-default-browser-check --noerrdialogs";
                            _presentationPdfProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = edgePath,
                                Arguments = args,
                                UseShellExecute = false,
                                WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized
                            });
                        }
                        else if (System.IO.File.Exists(chromePath))
                        {
                            string args = $"--user-data-dir=\"{userDataDir}\" --kiosk \"{url}\" --start-fullscreen --no-first-run --no-default-browser-check --noerrdialogs";
                            _presentationPdfProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = chromePath,
                                Arguments = args,
                                UseShellExecute = false,
                                WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized
                            });
                        }
                    }
                }
                else
                {
                    // Close kiosk browser for PDF
                    if (_presentationPdfProcess != null)
                    {
                        // Switching to an image presentation kills any kiosk browser left over
                        // from a PDF presentation.
                        var proc = _presentationPdfProcess;
                        _presentationPdfProcess = null;
                        try { if (!proc.HasExited) proc.Kill(); } catch { }
                        try { proc.Dispose(); } catch { }
                    }

                    // Image slide show — create highlight window if needed
                    if (_presentationWindow == null || !_presentationWindow.IsLoaded)
                    {
                        _presentationWindow = new PresentationWindow();
                        _presentationWindow.NextSlideRequested += () => { if (_mobilePortal != null) _mobilePortal.NavigatePresentationFromPc("next"); };
                        _presentationWindow.PrevSlideRequested += () => { if (_mobilePortal != null) _mobilePortal.NavigatePresentationFromPc("prev"); };
                        _presentationWindow.BlackoutToggleRequested += () => { if (_mobilePortal != null) _mobilePortal.NavigatePresentationFromPc("blackout"); };
                        _presentationWindow.ExitPresentationRequested += () => { if (_mobilePortal != null) _mobilePortal.NavigatePresentationFromPc("stop"); };
                        // The Closed handler clears the field, so a window closed by the user is
                        // recreated on the next sync.
                        _presentationWindow.Closed += (_, _) => { _presentationWindow = null; };

                        KioskAndSystemGuardManager.LowerWindowTopmost(this);
                        _presentationWindow.Show();
                        KioskAndSystemGuardManager.BringWpfWindowToFront(_presentationWindow);
                    }

                    string filePath = _mobilePortal.GetPresentationSlideImagePath(st);
                    // The slide is pushed on every sync, including for an existing window, so
                    // slide number and blackout changes reach the screen.
                    _presentationWindow.ShowSlide(filePath, st.CurrentSlide, st.SlideCount, st.Blackout);
                }
            }
            catch { }
        }

        private void OnMobileStandbyConfigChanged(DisplayStandbyConfig cfg)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // forceReapply makes the standby window apply the config even when its version
                // matches the last applied one.
                SyncMainPcStandbyDisplay(forceReapply: true);
            });
        }

        // ── Main PC Standby Display ──
        private void HideMainPcStandbyDisplay()
        {
            // The field is cleared before Close so that the Closed handler and any re-entrant sync
            // see no window. Errors from closing are ignored.
            try
            {
                if (_standbyWindow != null)
                {
                    var win = _standbyWindow;
                    _standbyWindow = null;
                    try { win.Close(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows or hides the full-screen standby window on the main PC. It yields to an open video
        /// player, to YouTube playback, and to a presentation aimed at the main PC. The config is
        /// reapplied only when the window is new, a reapply is forced, or the config version has
        /// changed.
        /// </summary>
        private void SyncMainPcStandbyDisplay(bool forceReapply = false)
        {
            if (_mobilePortal == null) return;

            try
            {
                DisplayStandbyConfig cfg = _mobilePortal.GetStandbyConfigSnapshot();

                // Check for blocking active playbacks:
                // 1. Media player window (video) is loaded and visible
                bool isMediaPlayerLoaded = (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded);
                // 2. External YouTube browser is active (either video step or engine tracking)
                bool isYoutubeActive = _isExternalBrowserPlaybackActive || _mobilePortal.IsYouTubeStateActive() || KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess) != IntPtr.Zero;
                // 3. Presentation is active and targeted to Main PC
                bool isPresentationActive = _mobilePortal != null && _mobilePortal.GetPresentationStateSnapshot().Active
                                            && _mobilePortal.GetPresentationStateSnapshot().ShowOnMainPc;

                // If standby is turned off or blocked, an existing window is closed. When no
                // window is showing, this method does nothing.
                if (!cfg.ShowOnMainPc || isMediaPlayerLoaded || isYoutubeActive || isPresentationActive)
                {
                    if (_standbyWindow != null)
                    {
                        HideMainPcStandbyDisplay();
                    }
                    return;
                }

                // --- Standby is enabled and not blocked ---
                bool isNew = false;
                if (_standbyWindow == null || !_standbyWindow.IsLoaded)
                {
                    _standbyWindow = new StandbyDisplayWindow();
                    // When the user dismisses the window with Esc or a double-click, ShowOnMainPc
                    // is turned off at the portal. Otherwise the next sync would open the window
                    // again at once.
                    _standbyWindow.UserDismissed += () =>
                    {
                        // Esc pressed / double click to dismiss
                        _standbyWindow = null;
                        if (_mobilePortal != null)
                        {
                            _mobilePortal.SetStandbyShowOnMainPc(false);
                        }
                        AddLog($"🎭 Main PC Stage Standby dismissed via Esc / double-click.");
                    };
                    _standbyWindow.Closed += (_, _) => { _standbyWindow = null; };

                    // The main window stops being topmost before Show, and the standby window is
                    // then forced to the front, so the standby window ends up on top.
                    KioskAndSystemGuardManager.LowerWindowTopmost(this);
                    _standbyWindow.Show();

                    // Bring to front aggressively
                    KioskAndSystemGuardManager.BringWpfWindowToFront(_standbyWindow);
                    isNew = true;
                }

                // Applies the config and records its version. For example, once version 7 has been
                // applied, a later unforced sync that still sees version 7 on the same window
                // skips the reapply.
                if (isNew || forceReapply || cfg.Version != _lastAppliedMainPcStandbyVer)
                {
                    _lastAppliedMainPcStandbyVer = cfg.Version;
                    string filePath = _mobilePortal.GetStandbyFileFullPath(cfg.ActiveFile);
                    List<string> filePaths = _mobilePortal.GetStandbyImageFilePaths();
                    _standbyWindow.ApplyConfig(cfg, filePath, filePaths);
                }
            }
            catch { }
        }

        /// <summary>
        /// The repeat mode is applied only to a loaded video player. It is logged even when no
        /// player is open.
        /// </summary>
        private void OnMobileRepeatModeChanged(string mode)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        _activeVideoPlayer.SetRepeatMode(mode);
                    }
                    AddLog($"Remote repeat mode set to: {mode}.");
                }
                catch { }
            });
        }

        /// <summary>
        /// Plays the entire shared library from its first file with Loop All. Audio, YouTube and
        /// any open player are stopped or closed first, so only one playback is left running.
        /// </summary>
        private void OnMobilePlayAllShared()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_mobilePortal == null) return;
                var files = _mobilePortal.GetSavedMediaFilePaths();
                if (files == null || files.Count == 0)
                {
                    AddLog("📂 Play All requested, but no saved media files found in Audio/SharedMedia.");
                    return;
                }

                try
                {
                    _audioManager.StopAll();
                    KillYouTubeProcess();
                    if (_activeVideoPlayer != null)
                    {
                        var old = _activeVideoPlayer;
                        _activeVideoPlayer = null;
                        try { old.Close(); } catch { }
                    }
                    // The portal's repeat mode is set to match the new player, so the phone shows
                    // the same mode the player uses.
                    _mobilePortal.SetRepeatMode("loop_all"); // Play All usually uses Loop All
                    _activeVideoPlayer = new VideoPlayerWindow(files, 0, _config.MasterVolume, true, "loop_all");
                    ShowFullscreenVideoPlayer(_activeVideoPlayer);
                    AddLog($"🔁 Playing ALL {files.Count} saved media files continuously (Loop All).");
                }
                catch (Exception ex)
                {
                    AddLog("Error starting Play All media: " + ex.Message);
                }
            });
        }

        private void OnMobileSeekReceived(double seconds)
        {
            // NaN and infinity are rejected before clamping, because Math.Max does not remove NaN.
            // Negative positions are then clamped to 0.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return;
            seconds = Math.Max(0, seconds);
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // A seek is applied only when a video player is loaded. Otherwise the request
                    // is ignored without a log entry.
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        _activeVideoPlayer.SeekTo(seconds);
                        AddLog($"Remote video seek to {seconds:0.0}s.");
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Dispatches a phone action string on the UI thread. Actions are tested in order and the
        /// first match returns: shared-media prev, next, forward and rewind, stop, presentation
        /// actions, names handled by OnMobileCommand, and finally local playback controls that need
        /// loaded media.
        /// </summary>
        private void OnMobileActionReceived(string action)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (string.Equals(action, "media_prev", StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("📱 Remote: Previous video step requested");
                    // In YouTube routing mode, or with no portal, a running external browser
                    // receives the command. Otherwise all playback is torn down and no saved track
                    // is chosen.
                    if (_mobilePortal == null || _mobilePortal.RoutingMode == MobilePortalServer.RoutePlayYouTube)
                    {
                        if (_isExternalBrowserPlaybackActive && _youtubeProcess != null && !_youtubeProcess.HasExited)
                        {
                            _mobilePortal?.RequestExternalBrowserCommand("prev");
                            return;
                        }

                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            try
                            {
                                var old = _activeVideoPlayer;
                                _activeVideoPlayer = null;
                                try { old.Close(); } catch { }
                            }
                            catch { }
                        }
                        KillYouTubeProcess();
                        _audioManager.StopAll();
                        return;
                    }

                    _audioManager.StopAll();
                    KillYouTubeProcess();
                    if (_activeVideoPlayer != null)
                    {
                        var old = _activeVideoPlayer;
                        _activeVideoPlayer = null;
                        try { old.Close(); } catch { }
                    }

                    var all = _mobilePortal.GetSavedMediaFilePaths();
                    if (all == null || all.Count == 0)
                    {
                        AddLog("📂 Previous requested, but no saved media files in Audio/SharedMedia.");
                        return;
                    }
                    
                    // The current track is located by full path or by file name,
                    // case-insensitively. A null current path is compared as an empty name.
                    var current = _mobilePortal.CurrentMediaPath;
                    int idx = -1;
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (string.Equals(all[i], current, StringComparison.OrdinalIgnoreCase) || 
                            string.Equals(System.IO.Path.GetFileName(all[i]), System.IO.Path.GetFileName(current ?? ""), StringComparison.OrdinalIgnoreCase))
                        {
                            idx = i;
                            break;
                        }
                    }
                    
                    // The index wraps backwards. For example, with 5 files, index 0 or no match
                    // gives 4, and index 3 gives 2.
                    int prevIdx = idx <= 0 ? all.Count - 1 : idx - 1;
                    // The new player gets the full list and the portal's current repeat mode, so
                    // it keeps the user's chosen repeat behaviour.
                    _activeVideoPlayer = new VideoPlayerWindow(all, prevIdx, _config.MasterVolume, true, _mobilePortal.RepeatMode);
                    ShowFullscreenVideoPlayer(_activeVideoPlayer);
                    AddLog($"📂 Playing previous media track: {System.IO.Path.GetFileName(all[prevIdx])}");
                    return;
                }

                if (string.Equals(action, "media_next", StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("📱 Remote: Next video step requested");
                    // The YouTube-mode handling mirrors the previous-track branch, with "next"
                    // sent to the browser.
                    if (_mobilePortal == null || _mobilePortal.RoutingMode == MobilePortalServer.RoutePlayYouTube)
                    {
                        if (_isExternalBrowserPlaybackActive && _youtubeProcess != null && !_youtubeProcess.HasExited)
                        {
                            _mobilePortal?.RequestExternalBrowserCommand("next");
                            return;
                        }

                        if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        {
                            try
                            {
                                var old = _activeVideoPlayer;
                                _activeVideoPlayer = null;
                                try { old.Close(); } catch { }
                            }
                            catch { }
                        }
                        KillYouTubeProcess();
                        _audioManager.StopAll();
                        return;
                    }

                    _audioManager.StopAll();
                    KillYouTubeProcess();
                    if (_activeVideoPlayer != null)
                    {
                        var old = _activeVideoPlayer;
                        _activeVideoPlayer = null;
                        try { old.Close(); } catch { }
                    }

                    var all = _mobilePortal.GetSavedMediaFilePaths();
                    if (all == null || all.Count == 0)
                    {
                        AddLog("📂 Next requested, but no saved media files in Audio/SharedMedia.");
                        return;
                    }
                    
                    var current = _mobilePortal.CurrentMediaPath;
                    int idx = -1;
                    for (int i = 0; i < all.Count; i++)
                    {
                        if (string.Equals(all[i], current, StringComparison.OrdinalIgnoreCase) || 
                            string.Equals(System.IO.Path.GetFileName(all[i]), System.IO.Path.GetFileName(current ?? ""), StringComparison.OrdinalIgnoreCase))
                        {
                            idx = i;
                            break;
                        }
                    }
                    
                    // The index wraps forwards. For example, with 5 files, index 2 gives 3, while
                    // index 4 or no match gives 0.
                    int nextIdx = idx < 0 || idx >= all.Count - 1 ? 0 : idx + 1;
                    _activeVideoPlayer = new VideoPlayerWindow(all, nextIdx, _config.MasterVolume, true, _mobilePortal.RepeatMode);
                    ShowFullscreenVideoPlayer(_activeVideoPlayer);
                    AddLog($"📂 Playing next media track: {System.IO.Path.GetFileName(all[nextIdx])}");
                    return;
                }

                if (string.Equals(action, "media_fwd", StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("📱 Remote: Forward 15s video step requested");
                    // In YouTube mode, a running browser receives a relative seek of +15 s.
                    // Otherwise a loaded player is moved 15 s past its current position.
                    if (_mobilePortal == null || _mobilePortal.RoutingMode == MobilePortalServer.RoutePlayYouTube)
                    {
                        if (_isExternalBrowserPlaybackActive && _youtubeProcess != null && !_youtubeProcess.HasExited)
                            _mobilePortal?.RequestExternalBrowserCommand("seek", 15);
                        else if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                            _activeVideoPlayer.SeekTo(_activeVideoPlayer.GetPlaybackSyncSnapshot().PositionSeconds + 15);
                        return;
                    }
                    
                    // In shared-media mode only the loaded player is moved. Nothing is done
                    // without one.
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        _activeVideoPlayer.SeekTo(_activeVideoPlayer.GetPlaybackSyncSnapshot().PositionSeconds + 15);
                    return;
                }

                if (string.Equals(action, "media_rec", StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("📱 Remote: Rewind 15s video step requested");
                    if (_mobilePortal == null || _mobilePortal.RoutingMode == MobilePortalServer.RoutePlayYouTube)
                    {
                        // The rewind branch works like forward with -15 s, computed from the
                        // player's current position snapshot.
                        if (_isExternalBrowserPlaybackActive && _youtubeProcess != null && !_youtubeProcess.HasExited)
                            _mobilePortal?.RequestExternalBrowserCommand("seek", -15);
                        else if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                            _activeVideoPlayer.SeekTo(_activeVideoPlayer.GetPlaybackSyncSnapshot().PositionSeconds - 15);
                        return;
                    }
                    
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                        _activeVideoPlayer.SeekTo(_activeVideoPlayer.GetPlaybackSyncSnapshot().PositionSeconds - 15);
                    return;
                }

                // Stop ends everything. The player is unlocked and closed, its action item is
                // cleared, portal routing returns to the default desktop with the YouTube
                // transient state cleared, any browser playback is shut down, and all audio stops.
                if (string.Equals(action, "media_stop", StringComparison.OrdinalIgnoreCase))
                {
                    AddLog("📱 Remote: Stop video / audio requested");
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        KioskAndSystemGuardManager.ForceUnlockAndExit(_activeVideoPlayer);
                        try { _activeVideoPlayer.Close(); } catch { }
                        _activeVideoPlayer = null;
                        ClearSpecificActionItem("PlayMediaPlaylist");
                    }
                    if (_mobilePortal != null)
                    {
                        _mobilePortal.SetRoutingMode(MobilePortalServer.RouteDefaultDesktop);
                        _mobilePortal.SetYouTubeTransient(false, "");
                    }
                    // The browser is asked to stop first and is killed 500 ms later, waited out on
                    // a thread-pool thread and killed on the UI thread. This gives it time to act
                    // on the command without blocking the UI thread.
                    if (_isExternalBrowserPlaybackActive || (_mobilePortal != null && _mobilePortal.IsYouTubeStateActive()))
                    {
                        _mobilePortal?.RequestExternalBrowserCommand("stop");
                        _ = Task.Run(async () => {
                            await Task.Delay(500);
                            Dispatcher.Invoke(() => KillYouTubeProcess());
                        });
                    }
                    _audioManager.StopAll();
                    UpdatePlaybackStatus();
                    return;
                }

                // Any "presentation_" action only re-syncs the main PC display from a fresh portal
                // snapshot. The portal already holds the new state.
                if (action.StartsWith("presentation_", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        SyncMainPcPresentationDisplay(null);
                    }
                    catch { }
                    return;
                }

                // The phone's bell, emergency, holiday, mode and transport buttons are
                // OnMobileCommand's names; they need no loaded media.
                if (Array.IndexOf(MobileCommandNames, action) >= 0)
                {
                    // The name lookup above uses Array.IndexOf, an exact and case-sensitive match,
                    // unlike the case-insensitive checks earlier in this handler.
                    OnMobileCommand(action);
                    return;
                }

                // From here on, actions act on loaded media. toggle_shuffle is the one action that
                // gets past this guard with no current media.
                if (string.IsNullOrEmpty(_mobilePortal.CurrentMediaPath) && action != "toggle_shuffle")
                {
                    AddLog($"📱 Received remote action '{action}', but no media is currently loaded to play it on.");
                    return;
                }

                // stop_alert stops every audio source and bell through the audio manager.
                if (string.Equals(action, "stop_alert", StringComparison.OrdinalIgnoreCase))
                {
                    _audioManager.StopAll();
                    AddLog("🚨 Emergency Alert Stop received: Playback and bells stopped.");
                }
                else
                {
                    switch (action)
                    {
                        case "play":
                            _audioManager.ResumeAll();
                            break;
                        case "pause":
                            _audioManager.PauseAll();
                            break;
                        case "mute":
                            _audioManager.SetMute(true);
                            break;
                        case "unmute":
                            _audioManager.SetMute(false);
                            break;
                        // Skips move 15 s from the audio manager's current position, backwards for
                        // rewind and forwards for forward.
                        case "rewind":
                            _audioManager.Seek(_audioManager.GetCurrentPosition() - 15);
                            break;
                        case "forward":
                            _audioManager.Seek(_audioManager.GetCurrentPosition() + 15);
                            break;
                        case "toggle_shuffle":
                            break;
                        case "stop":
                            KioskAndSystemGuardManager.ForceUnlockAndExit(_activeVideoPlayer);
                            if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                            {
                                try { _activeVideoPlayer.Close(); } catch { }
                                _activeVideoPlayer = null;
                            }
                            KillYouTubeProcess();
                            _audioManager.StopAll();
                            break;
                    }
                }
                // The status is refreshed after every local playback command, including
                // stop_alert.
                UpdatePlaybackStatus();
            });
        }

        /// <summary>
        /// These are the action names that OnMobileActionReceived hands to OnMobileCommand rather
        /// than treating as media commands. A match must be exact and case-sensitive.
        /// </summary>
        private static readonly string[] MobileCommandNames =
        {
            "bell_single", "bell_double", "stop", "pause", "resume", "replay", "next_track", "prev_track",
            "clear_storage", "mode_standard", "mode_preschool", "fix_screen", "holiday_toggle", "holiday_on",
            "holiday_off", "emergency_start", "emergency_stop", "unmute_audio", "cancel_shutdown"
        };

        /// <summary>
        /// Makes a string safe inside a JSON string literal built by hand. Null and empty input
        /// give "". Backslashes are doubled before quotes are escaped, because escaping quotes
        /// first would have its added backslashes doubled again. For example, a"b becomes a\"b.
        /// Carriage returns and newlines are removed, not escaped.
        /// </summary>
        private static string EscapeSimpleJson(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\r", "")
                    .Replace("\n", "");
        }

        /// <summary>
        /// Builds the PC microphone status as a JSON object by hand. It contains active,
        /// deviceIndex, gain, noiseGate, bgMode, sensitivity, bgDucked, level and error, followed
        /// by a devices array of index and name pairs. With no mic object, active is false, level
        /// is 0 and error is empty.
        /// </summary>
        private string BuildPcMicStatusJson()
        {
            var sb = new System.Text.StringBuilder();
            bool running = _pcMic != null && _pcMic.IsRunning;
            int level = _pcMic != null ? _pcMic.LastVuLevel : 0;
            string error = _pcMic != null ? _pcMic.LastError : "";

            int sel;
            int gain;
            bool gate;
            string bgMode;
            string sens;

            // The five user settings are copied under _pcMicStateLock so they come from the same
            // moment. The running state, level and error come from _pcMic outside the lock.
            lock (_pcMicStateLock)
            {
                sel = _pcMicSelectedDevice;
                gain = _pcMicGainPercent;
                gate = _pcMicNoiseGate;
                bgMode = _pcMicBgMode;
                sens = _pcMicSens;
            }

            // The input device list is queried again on each call, so a newly attached device
            // shows up in the next status.
            var devs = PcMicPassthrough.GetInputDevices();

            sb.Append("{");
            sb.Append("\"active\":").Append(running ? "true" : "false").Append(",");
            sb.Append("\"deviceIndex\":").Append(sel).Append(",");
            sb.Append("\"gain\":").Append(gain).Append(",");
            sb.Append("\"noiseGate\":").Append(gate ? "true" : "false").Append(",");
            sb.Append("\"bgMode\":\"").Append(EscapeSimpleJson(bgMode)).Append("\",");
            sb.Append("\"sensitivity\":\"").Append(EscapeSimpleJson(sens)).Append("\",");
            sb.Append("\"bgDucked\":").Append(_isCurrentlyBgDucked ? "true" : "false").Append(",");
            sb.Append("\"level\":").Append(level).Append(",");
            sb.Append("\"error\":\"").Append(EscapeSimpleJson(error)).Append("\",");
            sb.Append("\"devices\":[");
            for (int i = 0; i < devs.Count; i++)
            {
                // A comma is written before every device entry after the first. An empty device
                // list gives "devices":[].
                if (i > 0) sb.Append(",");
                sb.Append("{\"index\":").Append(devs[i].Index).Append(",\"name\":\"").Append(EscapeSimpleJson(devs[i].Name)).Append("\"}");
            }
            sb.Append("]}");

            return sb.ToString();
        }

        /// <summary>
        /// Starts the 60 ms duck ramp timer, creating it the first time it is needed. The work runs
        /// through the dispatcher, so the DispatcherTimer is created on the UI thread and ticks
        /// there. Calling this again while the timer runs changes nothing.
        /// </summary>
        private void EnsureDuckRampTimerRunning()
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_duckRampTimer == null)
                    {
                        _duckRampTimer = new System.Windows.Threading.DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(60)
                        };
                        _duckRampTimer.Tick += DuckRampTimer_Tick;
                    }
                    if (!_duckRampTimer.IsEnabled)
                    {
                        _duckRampTimer.Start();
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Removes background ducking at once instead of ramping. The scale fields and the portal's
        /// YouTube scale are reset on the calling thread. Stopping the ramp timer and restoring
        /// volumes happen on the UI thread.
        /// </summary>
        private void ResetBackgroundDuckImmediately()
        {
            _currentBgDuckScale = 1.0;
            _lastAppliedBgDuckScale = 1.0;
            _isCurrentlyBgDucked = false;

            if (_mobilePortal != null)
            {
                _mobilePortal.SetYouTubeDuckScale(1.0);
            }

            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // The ramp timer is stopped first, so a pending tick cannot move the volume
                    // away from the full level restored next.
                    if (_duckRampTimer != null) _duckRampTimer.Stop();

                    // Volume returns to the configured master volume, or to 0.90 when there is no
                    // config. An active emergency alert keeps its own audio volume.
                    double restoreVol = _config != null ? _config.MasterVolume : 0.90;
                    if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
                    {
                        _activeVideoPlayer.SetVolume(restoreVol);
                    }
                    if (_audioManager != null && !_audioManager.IsEmergencyAlertActive)
                    {
                        _audioManager.SetVolume(restoreVol);
                    }
                }
                catch { }
            });
        }
    }
}
