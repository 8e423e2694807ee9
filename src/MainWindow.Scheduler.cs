/*
 * Runs the bell schedule from a clock tick. Each tick updates the clock text, runs housekeeping on
 * fixed second boundaries, resets per-day state when the date changes, and then calls
 * CheckScheduleTriggers. Events that come due are put into _eventQueue and run one at a time.
 * ProcessNextQueuedEvent dequeues an event, and ExecuteScheduledEvent or ExecuteCustomAction rings
 * bells and plays audio through completion callbacks that end in CompleteCurrentScheduledEvent.
 * That method either chains the next queued event after a short gap or clears
 * _isSequenceInProgress and _activeEventId and calls ScheduleAutoShutdownIfEligible.
 * CheckAutoShutdownCountdown then postpones or issues the Windows shutdown, and
 * EvaluateStateOnStartup marks events that are already past as done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Called from the clock tick only while a shutdown time is set. It stops early once the
        /// user has cancelled the shutdown for today or the command has already been sent, so the
        /// shutdown command is started at most once per pending deadline.
        /// </summary>
        private void CheckAutoShutdownCountdown(DateTime now)
        {
            if (!_scheduledShutdownAt.HasValue || _shutdownCancelledToday || _shutdownCommandIssued) return;

            // If the auto-shutdown setting was turned off or today became a holiday after the
            // deadline was set, clearing the deadline ends the countdown, and the banner refresh
            // drops the shutdown notice.
            if (!_config.AutoShutdownAfterDismissal || _config.IsHolidayToday())
            {
                _scheduledShutdownAt = null;
                RefreshAlertBanners();
                return;
            }

            // The banners are refreshed on every call so the visible countdown advances each
            // second, even when the deadline is not yet reached.
            int remainingSeconds = GetRemainingShutdownSeconds();
            RefreshAlertBanners();

            // When the deadline is reached, any running bell sequence, looping playlist, emergency
            // alert, loaded video window or live browser process counts as playback.
            if (remainingSeconds <= 0)
            {
                bool playbackActive = (_isSequenceInProgress) || 
                                (_audioManager != null && (_audioManager.IsPlaylistLooping || _audioManager.IsEmergencyAlertActive)) || 
                                (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded) || 
                                (_youtubeProcess != null && !_youtubeProcess.HasExited);

                // Playback pushes the deadline to five minutes from now instead of shutting down,
                // and this repeats each time the new deadline expires while playback lasts. For
                // example, at 15:30:00 with a video loaded, the deadline becomes 15:35:00.
                if (playbackActive)
                {
                    _scheduledShutdownAt = now.AddMinutes(5);
                    AddLog("⚡ Auto-Shutdown postponed by 5 minutes because media / PA playback is currently active.");
                    RefreshAlertBanners();
                    return;
                }

                // The flag is set before Process.Start so later ticks stop at the guard above and
                // do not start a second shutdown. The /t 15 argument asks Windows to wait 15
                // seconds before powering off, and /c supplies the message that Windows shows.
                _shutdownCommandIssued = true;
                AddLog("⚡ Executing scheduled daily Windows Auto-Shutdown (15s grace period)...");

                try
                {
                    Process.Start(new ProcessStartInfo("shutdown", "/s /t 15 /c \"School Bell System: Scheduled daily auto-shutdown\"") 
                    { 
                        CreateNoWindow = true, 
                        UseShellExecute = false 
                    });
                }
                catch (Exception ex)
                {
                    // If the process cannot be started, the flag is reset and the deadline is
                    // cleared, so no retry happens this day unless the deadline is scheduled
                    // again.
                    _shutdownCommandIssued = false;
                    _scheduledShutdownAt = null;
                    AddLog("Auto-Shutdown command failed: " + ex.Message);
                    RefreshAlertBanners();
                }
            }
        }

        /// <summary>
        /// Each periodic action below is gated on the first half of a matching second (Millisecond
        /// &lt; 500), which limits how many ticks within that second run it. The schedule check at
        /// the end is not gated and runs on every tick.
        /// </summary>
        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            _txtClock.Text = now.ToString("hh:mm:ss tt");
            _txtDate.Text = now.ToString("dddd, d MMMM yyyy");

            // Fires at seconds 0, 15, 30 and 45 of each minute.
            if (now.Second % 15 == 0 && now.Millisecond < 500)
            {
                UpdateNetworkPortalStatus(true);
            }

            // Fires on every even second: the standby display is synced, and the kiosk guard
            // decides which window belongs in front.
            if (now.Second % 2 == 0 && now.Millisecond < 500)
            {
                // 1. Update embedded standby display state silently
                SyncMainPcStandbyDisplay(false);

                // 2. Headless window guard: keep the right window in front
                if (_config.HeadlessKioskWindowGuard && !_isExternalBrowserPlaybackActive)
                {
                    // YouTube state comes from the mobile portal, and the presentation state comes
                    // from whether the PDF viewer process is still running.
                    bool youtubeActive = (_mobilePortal != null && _mobilePortal.IsYouTubeStateActive());
                    bool presActive = (_presentationPdfProcess != null && !_presentationPdfProcess.HasExited);

                    // If the presentation window is loaded and no broadcast or video is active, bring it to the front
                    if (_presentationWindow != null && _presentationWindow.IsLoaded && !youtubeActive && (_activeVideoPlayer == null || !_activeVideoPlayer.IsLoaded))
                    {
                        // The main window's topmost flag is lowered first so the presentation
                        // window can be brought in front of it. The branches are checked in order:
                        // the loaded presentation window wins over the PDF process, which wins
                        // over the standby window.
                        KioskAndSystemGuardManager.LowerWindowTopmost(this);
                        KioskAndSystemGuardManager.BringWpfWindowToFront(_presentationWindow);
                    }
                    else if (presActive && !youtubeActive && (_activeVideoPlayer == null || !_activeVideoPlayer.IsLoaded))
                    {
                        // When only the PDF viewer process is running, the main window is lowered
                        // and no window is explicitly brought forward.
                        KioskAndSystemGuardManager.LowerWindowTopmost(this);
                    }
                    // If the standby window is loaded and no broadcast or video is active, bring it to the front
                    else if (_standbyWindow != null && _standbyWindow.IsLoaded && !youtubeActive && (_activeVideoPlayer == null || !_activeVideoPlayer.IsLoaded))
                    {
                        // The standby window is brought forward only when no presentation, YouTube
                        // state or loaded video player applies.
                        KioskAndSystemGuardManager.LowerWindowTopmost(this);
                        KioskAndSystemGuardManager.BringWpfWindowToFront(_standbyWindow);
                    }
                    else
                    {
                        // Standard foreground enforcement
                        KioskAndSystemGuardManager.EnforceHeadlessForegroundGuard(this, _activeVideoPlayer, _youtubeProcess, false, youtubeActive);
                    }
                }
            }

            // 🔇 Passive Background System Popups Suppressor (Every 15s)
            if (_config.SuppressPopupsAndNotifications && now.Second % 15 == 0 && now.Millisecond < 500)
            {
                // Popup dismissal runs on a thread-pool thread so the UI tick is not blocked.
                // Exceptions are swallowed because an unhandled exception on a pool thread would
                // end the process.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => 
                {
                    try { KioskAndSystemGuardManager.DismissIntrusivePopupProcesses(); } catch { }
                });
            }

            // The first tick on a new calendar date clears the executed-event set, so every event
            // can fire again. It also drops the active event and resets all of today's shutdown
            // state.
            if (now.Date != _lastTriggerDate)
            {
                _lastTriggerDate = now.Date;
                _executedEventIdsToday.Clear();
                _activeEventId = null;
                _schoolDayHadActivityToday = false;
                _scheduledShutdownAt = null;
                _shutdownCancelledToday = false;
                _shutdownCommandIssued = false;
                RefreshScheduleUI();
                RefreshAlertBanners();
                AddLog($"New calendar day ({now:yyyy-MM-dd}). Reset all schedule triggers for today.");
            }

            // Check Audio Health Check at 00 seconds of every minute
            if (now.Second == 0 && now.Millisecond < 500)
            {
                // Runs once per minute, at second 0.
                RefreshAudioHealthCheck(true);
            }

            // Precise Auto-Shutdown countdown check every second
            if (_scheduledShutdownAt.HasValue && now.Millisecond < 500)
            {
                // Gated only on the millisecond, so the countdown is checked in every second while
                // a deadline exists.
                CheckAutoShutdownCountdown(now);
            }

            // The resource statistics text is refreshed at seconds 0 and 30.
            if (now.Second % 30 == 0 && now.Millisecond < 500)
            {
                if (_txtSysResourceStats != null)
                {
                    _txtSysResourceStats.Text = SystemMaintenanceManager.GetCurrentSystemStats();
                }
            }

            // Auto-Clean System (once every 30 minutes, only if no active YouTube Broadcast / Broadcast Online)
            if (_config.AutoCleanStorageAndRam && (now - _lastAutoCleanTime) >= TimeSpan.FromMinutes(30))
            {
                // The 30-minute auto-clean is skipped while YouTube, the live mic or a loaded
                // video player is active. In that case the last-clean time is set 25 minutes back,
                // so the next attempt comes five minutes later. For example, a skip at 10:00
                // stores 09:35, and the next attempt is at 10:05.
                bool ytActiveNow = (_mobilePortal != null && (_mobilePortal.IsYouTubeStateActive() || _mobilePortal.IsLiveMicActive)) ||
                                   (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded);
                if (ytActiveNow)
                {
                    // Defer cleanup until the online broadcast ends
                    _lastAutoCleanTime = now.AddMinutes(-25);
                }
                else
                {
                    _lastAutoCleanTime = now;
                    TriggerManualSystemCleanup(true);
                }
            }

            // Schedule triggers are evaluated on every tick, after the date reset above, so the
            // new day's cleared state applies at once.
            CheckScheduleTriggers(now);
        }

        /// <summary>
        /// Finds events that have come due, queues them, and keeps the countdown text current. It
        /// returns early during simulation, an emergency alert or a holiday, and it does nothing
        /// when no events exist.
        /// </summary>
        private void CheckScheduleTriggers(DateTime now)
        {
            if (_isSimulationActive) return;

            if (_audioManager != null && _audioManager.IsEmergencyAlertActive)
            {
                _txtNextEventCountdown.Text = "🚨 EMERGENCY ALERT ACTIVE";
                return;
            }

            if (_config.IsHolidayToday())
            {
                _txtNextEventCountdown.Text = "🌴 HOLIDAY PAUSE (Bells Muted)";
                SetStatus("🌴 HOLIDAY / PAUSE MODE", "All scheduled bells are muted today. Manual bells & PA Mic still work.", Color.FromRgb(217, 119, 6));
                return;
            }

            if (_config.Events == null || _config.Events.Count == 0) return;

            TimeSpan currentTimeSpan = now.TimeOfDay;
            DayOfWeek currentDay = now.DayOfWeek;

            // Stop morning songs at the next event (08:00 AM by default)
            if (_isScheduledMorningRoutineActive && !_isManualMorningPlayback && (_audioManager != null && _audioManager.IsPlaylistLooping || _activeVideoPlayer != null))
            {
                // The condition groups as (playlist looping) or (video player exists), because &&
                // binds tighter than ||. The cut-off is the time of the first event in list order
                // that is later than the StartMorningSongs event, or 08:00 if there is none. It is
                // the next event in time only if the list is sorted by time.
                var startSongsEv = _config.Events.FirstOrDefault(e => e.ActionType == "StartMorningSongs");
                TimeSpan playbackCutoffTime = TimeSpan.FromHours(8);
                
                if (startSongsEv != null)
                {
                    var nextEv = _config.Events.FirstOrDefault(e => e.GetTimeSpan() > startSongsEv.GetTimeSpan());
                    if (nextEv != null)
                    {
                        playbackCutoffTime = nextEv.GetTimeSpan();
                    }
                }

                // For example, with songs starting at 07:30 and the next event at 07:55, the first
                // tick at or after 07:55:00 clears the flag and stops the songs or video.
                if (currentTimeSpan >= playbackCutoffTime)
                {
                    _isScheduledMorningRoutineActive = false;
                    AddLog($"⏰ Morning Songs window ended ({playbackCutoffTime:hh\\:mm}). Automatically stopping morning songs and full screen video before school start.");
                    StopMorningRoutine();
                }
            }

            // Find all events whose time has arrived and belong to today and are not yet executed
            List<ScheduleEvent> dueEvents = new List<ScheduleEvent>();
            // Skips disabled events, events not active on today's weekday, events already fired
            // today, events already waiting in the queue, and the running event, so none of them
            // is queued twice.
            foreach (var ev in _config.Events)
            {
                if (!ev.Enabled) continue;
                if (!ev.IsDayActive(currentDay)) continue;
                if (_executedEventIdsToday.Contains(ev.Id)) continue;
                if (_eventQueue != null && _eventQueue.Any(q => q.Id == ev.Id)) continue;
                if (_activeEventId == ev.Id) continue;

                TimeSpan evTime = ev.GetTimeSpan();
                bool isDue = false;
                // An idle system accepts an event up to two minutes after its time. For example,
                // an event at 10:00 is due until 10:01:59 and is missed from 10:02:00. While a
                // sequence runs the window is 30 minutes, so events whose time passes during a
                // long sequence are still queued and played after it.
                if (!_isSequenceInProgress)
                {
                    if (currentTimeSpan >= evTime && currentTimeSpan < evTime.Add(TimeSpan.FromMinutes(2)))
                    {
                        isDue = true;
                    }
                }
                else
                {
                    if (currentTimeSpan >= evTime && currentTimeSpan < evTime.Add(TimeSpan.FromMinutes(30)))
                    {
                        isDue = true;
                    }
                }

                if (isDue)
                {
                    dueEvents.Add(ev);
                }
            }

            if (dueEvents.Count > 0)
            {
                foreach (var ev in dueEvents)
                {
                    // The ID is added to the executed set as the event is queued, so the next tick
                    // does not pick it up again, even though it has not yet played.
                    _executedEventIdsToday.Add(ev.Id);
                    if (_eventQueue == null) _eventQueue = new Queue<ScheduleEvent>();
                    _eventQueue.Enqueue(ev);
                    AddLog($"Enqueued event '{ev.Title}' ({ev.GetFormattedTime()}) for sequential playback.");
                }

                // If sequence is idle, trigger the first event from queue from dashboard clock tick!
                if (!_isSequenceInProgress && _eventQueue.Count > 0)
                {
                    // Only an idle system starts the queue from here. When a sequence is running,
                    // CompleteCurrentScheduledEvent pulls the next event when the current one
                    // ends.
                    ProcessNextQueuedEvent();
                }
            }

            // Update next event countdown display if not playing
            if (_isSequenceInProgress)
            {
                // While a sequence runs, the countdown line shows the queue head and queue length,
                // or else the active event's title. The method then returns before computing the
                // next-event wait.
                if (_eventQueue != null && _eventQueue.Count > 0)
                {
                    var nextEv = _eventQueue.Peek();
                    _txtNextEventCountdown.Text = $"Queued Next: '{nextEv.Title}' ({_eventQueue.Count} in queue)";
                }
                else
                {
                    var activeEv = _config.Events.FirstOrDefault(e => e.Id == _activeEventId);
                    _txtNextEventCountdown.Text = $"Playing: {(activeEv != null ? activeEv.Title : "In Progress")}";
                }
                return;
            }

            // Picks the enabled event for today with the smallest positive wait. Events at exactly
            // the current time are not counted.
            ScheduleEvent closestEv = null;
            TimeSpan shortestWait = TimeSpan.MaxValue;

            foreach (var ev in _config.Events)
            {
                if (!ev.Enabled) continue;
                if (!ev.IsDayActive(currentDay)) continue;

                TimeSpan evTime = ev.GetTimeSpan();
                if (evTime > currentTimeSpan)
                {
                    TimeSpan wait = evTime - currentTimeSpan;
                    if (wait < shortestWait)
                    {
                        shortestWait = wait;
                        closestEv = ev;
                    }
                }
            }

            if (closestEv != null)
            {
                // Hours, Minutes and Seconds are TimeSpan components. Because the wait stays under
                // 24 hours here, Hours covers the whole hour count.
                _txtNextEventCountdown.Text = $"{shortestWait.Hours:D2}h {shortestWait.Minutes:D2}m {shortestWait.Seconds:D2}s ({closestEv.Title})";
            }
            else
            {
                // With nothing left today, the first enabled event in list order is shown as
                // tomorrow's, without checking tomorrow's weekday. For example, at 16:00 with that
                // event at 07:30, the wait is 8h plus 7h30m, shown as "15h 30m" using the
                // truncated TotalHours.
                var firstTomorrow = _config.Events.FirstOrDefault(e => e.Enabled);
                if (firstTomorrow != null)
                {
                    TimeSpan remToday = TimeSpan.FromHours(24) - currentTimeSpan;
                    TimeSpan totalWait = remToday + firstTomorrow.GetTimeSpan();
                    _txtNextEventCountdown.Text = $"{(int)totalWait.TotalHours:D2}h {totalWait.Minutes:D2}m ({firstTomorrow.Title} Tomorrow)";
                    SetStatus("SCHOOL DISMISSED — STANDBY UNTIL MORNING", "All scheduled events for today have completed. Resting...", Color.FromRgb(100, 116, 139));
                }
                else
                {
                    _txtNextEventCountdown.Text = "No upcoming events";
                }
            }
        }

        /// <summary>
        /// Starts the next queued event, or ends the sequence when the queue is empty. Setting
        /// _activeEventId here keeps CheckScheduleTriggers from re-queuing the running event.
        /// </summary>
        private void ProcessNextQueuedEvent()
        {
            if (_eventQueue == null || _eventQueue.Count == 0)
            {
                _isSequenceInProgress = false;
                _activeEventId = null;
                SetStatus("READY • STANDBY", "Event sequence completed.", Color.FromRgb(16, 185, 129));
                RefreshScheduleUI();
                return;
            }

            // Dequeuing before execution means the count in the log line below covers only the
            // events still waiting.
            ScheduleEvent ev = _eventQueue.Dequeue();
            _activeEventId = ev.Id;
            _isSequenceInProgress = true;
            _schoolDayHadActivityToday = true;

            RefreshScheduleUI();

            AddLog($"TRIGGER: {ev.GetFormattedTime()} -> Starting scheduled event '{ev.Title}' ({ev.GetActionDisplayName(_config.CustomActions)}){(_eventQueue.Count > 0 ? $" [{_eventQueue.Count} more event(s) queued to follow]" : "")}");
            ExecuteScheduledEvent(ev);
        }

        /// <summary>
        /// The end point of every scheduled or custom event. With events still queued it waits 2.5
        /// seconds and then starts the next one. Otherwise it returns to standby and lets the
        /// auto-shutdown logic decide whether to set a deadline.
        /// </summary>
        private void CompleteCurrentScheduledEvent(string eventTitle)
        {
            AddLog($"Finished scheduled event: '{eventTitle}'.");
            if (_eventQueue != null && _eventQueue.Count > 0)
            {
                var nextEv = _eventQueue.Peek();
                double gapSeconds = 2.5;

                SetStatus("CHAINED SEQUENCE", $"Next: '{nextEv.Title}' in {gapSeconds:F1}s...", Color.FromRgb(245, 158, 11));
                AddLog($"Chained sequence: Pausing {gapSeconds:F1}s before playing next queued event '{nextEv.Title}' ({nextEv.GetFormattedTime()})...");

                // A one-shot DispatcherTimer: the Tick handler stops the timer before continuing,
                // so the next event is started only once per gap.
                var gapTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(gapSeconds)
                };
                gapTimer.Tick += (s, t) =>
                {
                    gapTimer.Stop();
                    ProcessNextQueuedEvent();
                };
                gapTimer.Start();
            }
            else
            {
                _isSequenceInProgress = false;
                _activeEventId = null;
                SetStatus("READY • STANDBY", "All scheduled events for this slot completed.", Color.FromRgb(16, 185, 129));
                RefreshScheduleUI();
                ScheduleAutoShutdownIfEligible();
            }
        }

        /// <summary>
        /// Every action except StartMorningSongs first stops the morning songs or video, so bells
        /// are not played over them.
        /// </summary>
        private void ExecuteScheduledEvent(ScheduleEvent ev)
        {
            if (ev.ActionType != "StartMorningSongs")
            {
                StopMorningRoutine();
            }

            // Check if this is a custom action
            if (ev.ActionType != null && (ev.ActionType.StartsWith("Custom_") || (_config.CustomActions != null && _config.CustomActions.Any(x => x.Id == ev.ActionType))))
            {
                var action = _config.CustomActions?.FirstOrDefault(x => x.Id == ev.ActionType);
                if (action != null)
                {
                    ExecuteCustomAction(action, ev.Title);
                    return;
                }
            }

            AddLog($"TRIGGER: {ev.GetFormattedTime()} reached! Executing '{ev.Title}' ({ev.ActionType})");

            // Shared completion callback for the simple bell cases; it passes the event title to
            // the sequence completion.
            Action onSequenceCompleted = () =>
            {
                CompleteCurrentScheduledEvent(ev.Title);
            };

            double assemblyDelay;
            double dismissalDelay;

            switch (ev.ActionType)
            {
                // The songs keep playing in the background while the event itself completes at
                // once, so the queue can move on. The cut-off check in CheckScheduleTriggers later
                // stops the songs.
                case "StartMorningSongs":
                    _isScheduledMorningRoutineActive = true;
                    _isManualMorningPlayback = false;
                    StartMorningRoutine(ev);
                    _isSequenceInProgress = false;
                    CompleteCurrentScheduledEvent(ev.Title);
                    break;

                case "StopSongs":
                    StopMorningRoutine();
                    SetStatus("MUSIC STOPPED", $"Routine: {ev.Title}", ev.GetAccentColor());
                    CompleteCurrentScheduledEvent(ev.Title);
                    break;

                // The bell cases keep the sequence flag set until the audio manager calls
                // onSequenceCompleted.
                case "SingleBell":
                    _isSequenceInProgress = true;
                    SetStatus(ev.Title.ToUpper(), "Ringing bell...", ev.GetAccentColor());
                    _audioManager.RingBellOnce(onSequenceCompleted, -999);
                    break;

                case "DoubleBell":
                    _isSequenceInProgress = true;
                    SetStatus(ev.Title.ToUpper(), "Ringing double bell...", ev.GetAccentColor());
                    _audioManager.RingBellTwice(onSequenceCompleted, -999);
                    break;

                case "TripleBell":
                    _isSequenceInProgress = true;
                    SetStatus(ev.Title.ToUpper(), "Ringing triple bell...", ev.GetAccentColor());
                    _audioManager.RingBellTriple(onSequenceCompleted, -999);
                    break;

                case "MorningAssembly":
                    _isSequenceInProgress = true;
                    StopMorningRoutine();
                    // The speech pause uses the audio manager's delay after a bell, or 3 seconds
                    // when that delay is zero or negative.
                    assemblyDelay = _audioManager.DelayAfterBellSeconds > 0 ? _audioManager.DelayAfterBellSeconds : 3.0;
                    SetStatus("MORNING ASSEMBLY IN PROGRESS", "Ringing starting double bell...", ev.GetAccentColor());
                    // The assembly runs in steps: a double bell, then a pause of assemblyDelay
                    // seconds on a one-shot timer, then a triple bell, and only then the
                    // completion. The sequence therefore stays busy for the whole assembly.
                    _audioManager.RingBellTwice(() => {
                        AddLog("Only start bell completed fully. Now dedicating rest of the time for assembly speech/prayers.");
                        if (assemblyDelay > 0)
                        {
                            SetStatus("MORNING ASSEMBLY IN PROGRESS", $"Speaking: Prayers, Gatha & Speech ({assemblyDelay:F0}s)...", ev.GetAccentColor());
                            var assemblyTimer = new DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(assemblyDelay)
                            };
                            assemblyTimer.Tick += (ss, tt) =>
                            {
                                assemblyTimer.Stop();
                                SetStatus("MORNING ASSEMBLY COMPLETED", "Ringing ending triple bell...", ev.GetAccentColor());
                                _audioManager.RingBellTriple(() => {
                                    AddLog("Events completed, system ringing done. Standby.");
                                    CompleteCurrentScheduledEvent(ev.Title);
                                });
                            };
                            assemblyTimer.Start();
                        }
                        else
                        {
                            SetStatus("MORNING ASSEMBLY COMPLETED", "Ringing ending triple bell...", ev.GetAccentColor());
                            _audioManager.RingBellTriple(() => {
                                AddLog("Events completed, system ringing done. Standby.");
                                CompleteCurrentScheduledEvent(ev.Title);
                            });
                        }
                    }, 0);
                    break;

                case "SchoolDismissal":
                    _isSequenceInProgress = true;
                    // The dismissal rings a single bell, pauses for dismissalDelay seconds and
                    // then completes, with no closing bell.
                    dismissalDelay = _audioManager.DelayAfterBellSeconds > 0 ? _audioManager.DelayAfterBellSeconds : 3.0;
                    SetStatus("SCHOOL DISMISSAL IN PROGRESS", "Ringing academic end bell...", ev.GetAccentColor());
                    _audioManager.RingBellOnce(() => {
                        AddLog("Only end bell completed fully. Now dedicating rest of time for dismissal speech/blessing.");
                        if (dismissalDelay > 0)
                        {
                            SetStatus("SCHOOL DISMISSAL IN PROGRESS", $"Speaking: Closing speech, song & blessing ({dismissalDelay:F0}s)...", ev.GetAccentColor());
                            var dismissalTimer = new DispatcherTimer
                            {
                                Interval = TimeSpan.FromSeconds(dismissalDelay)
                            };
                            dismissalTimer.Tick += (ss, tt) =>
                            {
                                dismissalTimer.Stop();
                                AddLog("Events completed, system ringing done. Standby.");
                                CompleteCurrentScheduledEvent(ev.Title);
                            };
                            dismissalTimer.Start();
                        }
                        else
                        {
                            CompleteCurrentScheduledEvent(ev.Title);
                        }
                    }, 0);
                    break;

                case "PlayMorningGatha":
                    _isSequenceInProgress = true;
                    SetStatus("MORNING BUDDHA GATHA", "Playing Morning Buddha Gatha...", ev.GetAccentColor());
                    // The gatha completes when the audio manager reports that playback has
                    // finished.
                    _audioManager.PlayMorningGatha(() => {
                        CompleteCurrentScheduledEvent(ev.Title);
                    }, 0);
                    break;

                case "PlayEndGatha":
                    _isSequenceInProgress = true;
                    SetStatus("END BUDDHA GATHA", "Playing End Buddha Gatha...", ev.GetAccentColor());
                    _audioManager.PlayEndGatha(() => {
                        CompleteCurrentScheduledEvent(ev.Title);
                    }, 0);
                    break;

                // Unrecognized action types complete at once, so the queue does not stall on them.
                default:
                    CompleteCurrentScheduledEvent(ev.Title);
                    break;
            }
        }

        /// <summary>
        /// Runs a user-defined routine in order: the optional bells before, a pause, the audio
        /// (possibly repeated), and then the optional bells after in FinishCustomAction.
        /// </summary>
        private void ExecuteCustomAction(CustomAction act, string eventTitle)
        {
            StopMorningRoutine();

            _isSequenceInProgress = true;
            // The pause is chosen in order: the action's own positive delay, then the audio
            // manager's delay, then 3 seconds. For example, with DelaySeconds 0 and a manager
            // delay of 5, the pause is 5 seconds; when both are 0, it is 3 seconds.
            double delay = act.DelaySeconds > 0 ? act.DelaySeconds : _audioManager.DelayAfterBellSeconds;
            if (delay <= 0) delay = 3.0;

            // The event title is preferred over the action name for the status display when a
            // title is present.
            string displayName = string.IsNullOrEmpty(eventTitle) ? act.Name : eventTitle;
            Color accent = Color.FromRgb(6, 182, 212);

            SetStatus(displayName.ToUpper(), $"Executing custom routine...", accent);
            AddLog($"Starting custom action: '{act.Name}' (Routine: {act.GetBellSequenceDisplayName()}, Delay: {delay:F1}s)");

            // Resolve audio file path
            string resolvedAudioPath = null;
            // A rooted path is used only if the file exists. A relative path is tried against the
            // application base directory and then the current directory.
            if (!string.IsNullOrEmpty(act.AudioFilePath))
            {
                string fileName = System.IO.Path.GetFileName(act.AudioFilePath);
                if (System.IO.Path.IsPathRooted(act.AudioFilePath))
                {
                    if (System.IO.File.Exists(act.AudioFilePath))
                        resolvedAudioPath = act.AudioFilePath;
                }
                else
                {
                    string absPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, act.AudioFilePath);
                    if (System.IO.File.Exists(absPath))
                        resolvedAudioPath = absPath;
                    else
                    {
                        string curDirPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), act.AudioFilePath);
                        if (System.IO.File.Exists(curDirPath))
                            resolvedAudioPath = curDirPath;
                    }
                }

                // Search subdirectories fallback
                if (resolvedAudioPath == null && !string.IsNullOrEmpty(fileName))
                {
                    string[] subDirs = new string[] { "StandardSchool", "PreSchool", "EndGatha", "MorningGatha", "MorningSongs", "Bell" };
                    foreach (string sub in subDirs)
                    {
                        string check = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", sub, fileName);
                        if (System.IO.File.Exists(check))
                        {
                            resolvedAudioPath = check;
                            break;
                        }
                    }
                }
            }

            // Defined as a delegate so each bell branch below can call it after its pause, and the
            // no-bell branch can call it directly.
            Action playAudio = () =>
            {
                AddLog($"Custom action '{act.Name}': Starting post-pause audio playback. Path: {resolvedAudioPath ?? "(none)"}");
                if (!string.IsNullOrEmpty(resolvedAudioPath) && System.IO.File.Exists(resolvedAudioPath))
                {
                    SetStatus(displayName.ToUpper(), $"Playing audio: {act.Name}...", accent);

                    EventHandler repeatHandler = null;
                    // For repeats, playsLeft counts the total plays, and the handler is subscribed
                    // before the first play so the first end is counted. For example, with
                    // ActionRepeatCount 2: start, end→2 left and replay, end→1 left and replay,
                    // end→0, then the handler unsubscribes and finishes.
                    if (act.ActionRepeatCount > 0)
                    {
                        int playsLeft = act.ActionRepeatCount + 1;
                        repeatHandler = (s, e) =>
                        {
                            playsLeft--;
                            if (playsLeft > 0)
                            {
                                AddLog($"Custom action '{act.Name}': Replaying audio sequence (remaining loops: {playsLeft})...");
                                _audioManager.PlayCustomAudio(resolvedAudioPath, act.Volume, null);
                            }
                            else
                            {
                                _audioManager.MediaEnded -= repeatHandler;
                                AddLog($"Custom action '{act.Name}': Completed all {act.ActionRepeatCount + 1} audio playbacks.");
                                FinishCustomAction(act, eventTitle);
                            }
                        };
                        _audioManager.MediaEnded += repeatHandler;
                    }

                    // A completion callback is passed only when there are no repeats. With
                    // repeats, finishing goes through the MediaEnded handler alone, so
                    // FinishCustomAction runs once.
                    _audioManager.PlayCustomAudio(resolvedAudioPath, act.Volume, (repeatHandler == null ? (Action)(() =>
                    {
                        FinishCustomAction(act, eventTitle);
                    }) : null));
                }
                else
                {
                    // A missing file is logged only when a path was configured. The action still
                    // finishes so the sequence is not left waiting.
                    if (!string.IsNullOrEmpty(act.AudioFilePath))
                    {
                        AddLog($"Custom action '{act.Name}' audio path missing: {act.AudioFilePath}");
                    }
                    FinishCustomAction(act, eventTitle);
                }
            };

            // The "Before" variants ring their bell, show the pause, and start a one-shot timer
            // for the delay before playing audio. DoubleBeforeAndAfter takes the double-bell path
            // here and also rings after the audio in FinishCustomAction.
            if (act.BellSequence == "BellBefore")
            {
                SetStatus(act.Name.ToUpper(), "Ringing pre-audio bell...", accent);
                _audioManager.RingBellOnce(() => {
                    SetStatus(displayName.ToUpper(), $"Speaking: {act.Name} ({delay:F1}s pause)...", accent);
                    DispatcherTimer timer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(delay)
                    };
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        playAudio();
                    };
                    timer.Start();
                }, 0);
            }
            else if (act.BellSequence == "DoubleBellBefore" || act.BellSequence == "DoubleBeforeAndAfter")
            {
                SetStatus(act.Name.ToUpper(), "Ringing pre-audio double bell...", accent);
                _audioManager.RingBellTwice(() => {
                    SetStatus(displayName.ToUpper(), $"Speaking: {act.Name} ({delay:F1}s pause)...", accent);
                    DispatcherTimer timer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(delay)
                    };
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        playAudio();
                    };
                    timer.Start();
                }, 0);
            }
            else if (act.BellSequence == "TripleBellBefore")
            {
                SetStatus(act.Name.ToUpper(), "Ringing pre-audio triple bell...", accent);
                _audioManager.RingBellTriple(() => {
                    SetStatus(displayName.ToUpper(), $"Speaking: {act.Name} ({delay:F1}s pause)...", accent);
                    DispatcherTimer timer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(delay)
                    };
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        playAudio();
                    };
                    timer.Start();
                }, 0);
            }
            else
            {
                // Any other BellSequence value, including the after-only variants, starts the
                // audio without a bell first.
                playAudio();
            }
        }

        /// <summary>
        /// Rings the post-audio bells of the sequence, then reports the event title, not the
        /// action name, as finished.
        /// </summary>
        private void FinishCustomAction(CustomAction act, string eventTitle)
        {
            Action complete = () => CompleteCurrentScheduledEvent(eventTitle);
            // Sequences handled only as "Before" variants in ExecuteCustomAction ring nothing here
            // and complete directly. DoubleBeforeAndAfter is the only value that rings on both
            // sides.
            if (act.BellSequence == "BellAfter") _audioManager.RingBellOnce(complete);
            else if (act.BellSequence == "DoubleBellAfter" || act.BellSequence == "DoubleBeforeAndAfter") _audioManager.RingBellTwice(complete);
            else if (act.BellSequence == "TripleBellAfter") _audioManager.RingBellTriple(complete);
            else complete();
        }

        /// <summary>
        /// Prepares the trigger state when the application starts. Setting the trigger date to
        /// today stops the first tick from treating startup as a new day and clearing what is
        /// marked here.
        /// </summary>
        private void EvaluateStateOnStartup()
        {
            DateTime now = DateTime.Now;
            _lastTriggerDate = now.Date;
            TimeSpan currentTimeSpan = now.TimeOfDay;

            if (_config.Events != null)
            {
                foreach (var ev in _config.Events)
                {
                    // Events more than a minute past their time are marked as done so they do not
                    // fire late. An event from the last minute can still fire inside the
                    // two-minute due window. For example, an event at 08:00 fires if the
                    // application starts at 08:00:45, but not at 08:01:30. Weekday and the Enabled
                    // flag are not checked here.
                    if (currentTimeSpan > ev.GetTimeSpan().Add(TimeSpan.FromMinutes(1)))
                    {
                        _executedEventIdsToday.Add(ev.Id);
                    }
                }
            }

            // Resume Zero-Touch Morning Songs if booting during its active time window!
            var startSongsEv = _config.Events != null ? _config.Events.FirstOrDefault(e => e.ActionType == "StartMorningSongs") : null;
            // If startup falls between the morning songs start and the cut-off (the next later
            // event in list order, or 08:00), playback resumes. The event is marked as executed
            // and active so the trigger scan skips it.
            if (startSongsEv != null)
            {
                var nextEv = _config.Events.FirstOrDefault(e => e.GetTimeSpan() > startSongsEv.GetTimeSpan());
                TimeSpan playbackCutoffTime = nextEv != null ? nextEv.GetTimeSpan() : TimeSpan.FromHours(8);

                if (currentTimeSpan >= startSongsEv.GetTimeSpan() && currentTimeSpan < playbackCutoffTime)
                {
                    _isScheduledMorningRoutineActive = true;
                    _isManualMorningPlayback = false;
                    
                    _executedEventIdsToday.Add(startSongsEv.Id);
                    _activeEventId = startSongsEv.Id;
                    AddLog($"Bootup detected during Morning Songs window ({startSongsEv.GetFormattedTime()} - {(nextEv != null ? nextEv.GetFormattedTime() : "08:00 AM")}). Resuming Zero-Touch Morning Songs/Video playback.");
                    StartMorningRoutine(startSongsEv);
                    RefreshScheduleUI();
                }
            }
        }

        /// <summary>
        /// Opens a video window over the desktop. The embedded displays are hidden and the main
        /// window is lowered first, so the video window is not covered.
        /// </summary>
        private void ShowFullscreenVideoPlayer(VideoPlayerWindow player)
        {
            if (player == null) return;

            // Hide the embedded standby / Presentation views instantly
            HideMainPcStandbyDisplay();
            HideMainPcPresentationDisplay();

            // Lower main controller window topmost so videos appear above desktop icons and taskbar!
            KioskAndSystemGuardManager.LowerWindowTopmost(this);

            // Subscribe to player logs
            player.LogMessage += AddLog;
            // Volume is applied and Topmost is set before Show, so the window appears with both
            // already in place.
            player.SetVolume(_config.MasterVolume);

            // Ensure the video window stays topmost and on top of the screen to mask desktop icons/taskbar
            player.Topmost = true;

            player.Loaded += (s, e) =>
            {
                AddLog("🎥 Full-screen HD video player embedded and displayed.");
            };

            player.Closed += (s, e) =>
            {
                AddLog("🎥 Full-screen video player closed.");
            };

            // After showing the window, it is forced to the foreground in front of the dashboard.
            player.Show();

            // Force the video player to the foreground so it sits in front of the main dashboard window!
            KioskAndSystemGuardManager.BringWpfWindowToFront(player);
        }

        /// <summary>
        /// Prefers full-screen morning videos when any exist and otherwise starts the audio
        /// playlist. An exception while opening the player also falls back to the playlist.
        /// </summary>
        private void StartMorningRoutine(ScheduleEvent ev = null)
        {
            var videos = _audioManager.GetMorningVideos();
            if (videos != null && videos.Count > 0)
            {
                Color vAccent = ev != null ? ev.GetAccentColor() : Color.FromRgb(14, 165, 233);

                SetStatus("PLAYING MORNING VIDEO (FULL SCREEN)", $"{videos.Count} video(s) playing: {System.IO.Path.GetFileName(videos[0])}", vAccent);
                AddLog($"🎥 Zero-Touch: Launching Full Screen Morning Video ({videos.Count} file(s)): {System.IO.Path.GetFileName(videos[0])}");

                try
                {
                    // Close any stray player
                    if (_activeVideoPlayer != null)
                    {
                        // The field is cleared before Close is called, and any exception from
                        // closing the old window is ignored.
                        var vPlayer = _activeVideoPlayer;
                        _activeVideoPlayer = null;
                        try { vPlayer.Close(); } catch { }
                    }

                    // The new player is stored in _activeVideoPlayer, which the tick guards, the
                    // auto-shutdown check and StopMorningRoutine read to detect video playback.
                    _activeVideoPlayer = new VideoPlayerWindow(videos, 0, _config.MasterVolume, true, null);
                    ShowFullscreenVideoPlayer(_activeVideoPlayer);
                }
                catch (Exception ex)
                {
                    AddLog("Error launching video player: " + ex.Message + " - Falling back to audio playlist.");
                    _audioManager.StartMorningSongs();
                }
            }
            else
            {
                string sRoutineName = ev != null ? ev.Title : "Morning Songs Playlist";
                Color sAccent = ev != null ? ev.GetAccentColor() : Color.FromRgb(14, 165, 233);

                SetStatus("PLAYING MORNING SONGS", $"Active routine: {sRoutineName}", sAccent);
                AddLog("🎵 Starting morning songs audio playlist.");
                _audioManager.StartMorningSongs();
            }
        }

        /// <summary>
        /// The routine flags are cleared even when nothing is playing. The return below then skips
        /// the stop, window activation and cleanup when neither a looping playlist nor a video
        /// player exists.
        /// </summary>
        private void StopMorningRoutine()
        {
            _isScheduledMorningRoutineActive = false;
            _isManualMorningPlayback = false;

            bool activeRoutine = (_audioManager != null && _audioManager.IsPlaylistLooping) || _activeVideoPlayer != null;
            if (!activeRoutine) return;

            _audioManager.StopMorningSongs();

            if (_activeVideoPlayer != null)
            {
                try
                {
                    // StopAndClose is called only on a loaded window. The field is cleared in
                    // every case, and exceptions are ignored.
                    if (_activeVideoPlayer.IsLoaded)
                    {
                        AddLog("⏹ Zero-Touch: Automatically closing full screen video and returning to dashboard.");
                        _activeVideoPlayer.StopAndClose();
                    }
                }
                catch { }
                _activeVideoPlayer = null;
            }

            // Bring the main window back to the foreground
            try
            {
                // Reactivating the main window returns the dashboard to the front after the video
                // closes. Failures are ignored.
                this.Activate();
                this.Focus();
            }
            catch { }

            // Trigger background system maintenance
            if (_config.AutoCleanStorageAndRam)
            {
                // Stopping the routine can also start a background cleanup when auto-clean is
                // enabled.
                TriggerManualSystemCleanup(true);
            }
        }

        private void TriggerManualSystemCleanup(bool isBackgroundAuto = false)
        {
            // The Windows Update cache purge runs on manual runs, or when the update-disabling
            // setting is on. The broadcast and player checks run on the UI thread before the work
            // is queued, so the worker uses that snapshot.
            bool deepUpdateClean = (_config != null && _config.DisableWindowsUpdatesAndCache) || !isBackgroundAuto;
            
            // 🛡️ YouTube Broadcast Shield: Never perform RAM flush or Garbage Collection if an online YouTube broadcast is live / playing online
            bool ytActiveNow = (_mobilePortal != null && _mobilePortal.IsYouTubeStateActive()) ||
                               SchoolBellSystem.KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess) != System.IntPtr.Zero;
            bool windowsKioskPlayerActive = _activeVideoPlayer != null && _activeVideoPlayer.IsLoaded;
            // The RAM and player-cache steps run only when neither a YouTube broadcast nor a
            // loaded video player was detected.
            bool cleanRamNow = !ytActiveNow && !windowsKioskPlayerActive;

            // The maintenance steps run in order on a thread-pool thread. An exception in any step
            // skips the remaining steps and is logged.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // 1. Empty Windows Recycle Bin
                    SchoolBellSystem.SystemMaintenanceManager.ExecuteEmptyRecycleBin();

                    int totalFilesCleared = 0;

                    // 2. Clean expired media in offline cache folders
                    if (_audioManager != null)
                    {
                        // The 30 passed with the audio base path is forwarded as given to the
                        // offline cache cleaner.
                        totalFilesCleared += SchoolBellSystem.SystemMaintenanceManager.CleanOfflineMediaCache(_audioManager.BasePath, 30);
                    }

                    // 3. Clean temporary files in the user's Downloads
                    if (isBackgroundAuto)
                    {
                        // The Downloads temp-file cleanup runs only for automatic background runs.
                        totalFilesCleared += SchoolBellSystem.SystemMaintenanceManager.CleanUserDownloadsTempFiles();
                    }

                    // 4. Purge Windows Update cache
                    if (deepUpdateClean)
                    {
                        double wuMB = SchoolBellSystem.WindowsUpdateManager.PurgeWindowsUpdateCache();
                        if (wuMB > 0)
                        {
                            AddLog($"Cleaned {wuMB:F1} MB of Windows Update cache files. Updates completed.");
                        }
                    }

                    // 5. Purge DISM and CBS caches
                    SchoolBellSystem.SystemMaintenanceManager.PurgeDismIsoAndCbsCaches();

                    // 6. Clean playback caches (strictly skipped if online broadcast is active)
                    if (cleanRamNow)
                    {
                        totalFilesCleared += SchoolBellSystem.SystemMaintenanceManager.FlushVideoPlaybackCacheSafeguarded(windowsKioskPlayerActive);
                        SchoolBellSystem.SystemMaintenanceManager.FlushBrowserPlaybackCaches(_youtubeProcess);

                        // 7. Flush browser process RAM
                        SchoolBellSystem.SystemMaintenanceManager.FlushBrowserProcessRam(_youtubeProcess);

                        // 8. Storage and RAM cleanup
                        SchoolBellSystem.SystemMaintenanceManager.ExecuteStorageAndRamCleanup(isBackgroundAuto);
                    }

                    // The log message says whether the RAM and cache steps ran or were deferred.
                    string statsMsg = cleanRamNow
                        ? $"✅ Background maintenance complete! (Cleaned up {totalFilesCleared} temporary files & flushed playback caches)"
                        : $"✅ Background maintenance complete! (Cleaned {totalFilesCleared} temp file(s). RAM & player cache clear deferred to preserve online broadcast stability)";

                    AddLog(statsMsg);
                    // After a 4-second pause, the audio health check is refreshed through the
                    // Dispatcher, because the control updates must happen on the UI thread.
                    System.Threading.Thread.Sleep(4000);
                    Dispatcher.BeginInvoke(new Action(() => RefreshAudioHealthCheck(false)));
                }
                catch (Exception ex)
                {
                    AddLog($"Background maintenance error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Sets the status title, subtitle and badge colour, creating a new brush on each call.
        /// </summary>
        private void SetStatus(string title, string subtitle, Color badgeColor)
        {
            _txtStateTitle.Text = title;
            _txtStateSubtitle.Text = subtitle;
            _statusBadge.Background = new SolidColorBrush(badgeColor);
        }

        /// <summary>
        /// Ends a simulation preview. With the flag cleared, CheckScheduleTriggers resumes on the
        /// next tick, and the simulation timer is stopped and released.
        /// </summary>
        private void StopSimulation()
        {
            if (_isSimulationActive)
            {
                _isSimulationActive = false;
                if (_simulationTimer != null)
                {
                    _simulationTimer.Stop();
                    _simulationTimer = null;
                }
                AddLog("⚡ Quick simulation preview stopped by user.");
            }
        }
    }
}
