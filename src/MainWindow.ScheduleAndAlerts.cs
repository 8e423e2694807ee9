/*
 * Part of the main window that manages which timetable is active, draws the editable list of
 * scheduled events, and handles the stop, emergency, holiday, audio-health and auto-shutdown
 * controls. Most actions follow the same pattern: change the shared _config, save it, then rebuild
 * the schedule cards with RefreshScheduleUI and redraw the banners with RefreshAlertBanners. The
 * heavier actions (mode switch, restore, emergency, stop) first halt every playback path and clear
 * the event queue, _isSequenceInProgress and _activeEventId, so no running sequence outlives the
 * state change. RefreshAlertBanners is the single place that turns emergency, audio-health,
 * holiday and shutdown state into banner visibility and text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Swaps the whole timetable. It halts everything and clears the queue first, then switches
        /// and saves the config, then clears the record of events already run today. Only after
        /// that does it call EvaluateStateOnStartup, so evaluation never sees a running event or
        /// run IDs from the other mode's list.
        /// </summary>
        private void SwitchSchoolMode(string targetMode)
        {
            // Only "PreSchool", in any letter case, selects pre-school. Any other string,
            // including null, counts as standard, because string.Equals with null returns false.
            // For example, "preschool" gives false and "Standard" gives true.
            bool isTargetStandard = !string.Equals(targetMode, "PreSchool", StringComparison.OrdinalIgnoreCase);
            // Asking for the mode that is already active is a no-op, so nothing is stopped or
            // reloaded.
            if (_config.IsStandardSchoolMode() == isTargetStandard) return;

            // Preempt any current playback
            StopSimulation();

            // Both morning flags are cleared before StopMorningRoutine, so the routine is not
            // treated as still owned by a manual or scheduled start.
            _isManualMorningPlayback = false;
            _isScheduledMorningRoutineActive = false;
            StopMorningRoutine();
            _audioManager.StopAll();

            // Stops the live-mic player, the PC microphone and the mobile portal's mic. The
            // YouTube duck scale is reset to 1.0 (no ducking) so no lowered volume carries into
            // the new mode.
            if (_liveMicPlayer != null) _liveMicPlayer.Stop();
            if (_pcMic != null && _pcMic.IsRunning) _pcMic.Stop();
            if (_mobilePortal != null)
            {
                _mobilePortal.ForceStopLiveMic();
                _mobilePortal.SetYouTubeDuckScale(1.0);
            }

            // These flags record media that a mic session paused. They are cleared so nothing
            // tries to resume paused media once the mics are gone.
            _liveMicPausedVideo = false;
            _liveMicPausedYouTube = false;
            _liveMicPausedAudio = false;
            _pcMicPausedVideo = false;
            _pcMicPausedYouTube = false;
            _pcMicPausedAudio = false;
            ResetBackgroundDuckImmediately();

            // Drops queued events and the active-event marker, so the new timetable's cards render
            // with no highlight and no leftover sequence continues.
            if (_eventQueue != null) _eventQueue.Clear();
            _isSequenceInProgress = false;
            _activeEventId = null;

            // Load target school mode schedule
            _config.SwitchMode(targetMode);
            // Sorted before saving, so the order written to disk matches the order the cards are
            // drawn in.
            SortScheduleEvents();
            _config.Save();

            // Event IDs from the previous mode's run history are cleared before state is evaluated
            // for the new list.
            _executedEventIdsToday.Clear();
            EvaluateStateOnStartup();

            UpdateModeSwitcherUI();
            RefreshScheduleUI();

            string displayMode = _config.GetActiveModeDisplayName();
            // Builds the relative folder label shown to the user, for example Audio\<folder name>,
            // from the active mode's audio folder name.
            string folderStr = $"Audio\\{_config.GetActiveModeAudioFolderName()}";
            SetStatus($"MODE SWITCHED: {(_config.IsStandardSchoolMode() ? "STANDARD SCHOOL" : "PRE-SCHOOL")}",
                      $"Active timetable: {displayMode} ({_config.Events.Count} events • Folder: {folderStr})", MediaColor.FromRgb(16, 185, 129));
            AddLog($"🏫 Switched School Mode to: {displayMode} ({_config.Events.Count} events loaded from {folderStr})");
        }

        /// <summary>
        /// Restyles the two mode buttons and the headings to match the active mode. Every control
        /// is null-checked, so this can run before those controls exist.
        /// </summary>
        private void UpdateModeSwitcherUI()
        {
            if (_config == null) return;
            bool isStandard = _config.IsStandardSchoolMode();

            if (_txtActiveModeInfo != null)
            {
                _txtActiveModeInfo.Text = _config.GetActiveModeDisplayName();
            }

            if (_txtScheduleTitle != null)
            {
                // The header text is fixed for each mode and is not computed from the loaded
                // events.
                _txtScheduleTitle.Text = isStandard 
                    ? "STANDARD SCHOOL TIMETABLE (07:30 AM - 01:30 PM • 8 PERIODS)" 
                    : "PRE-SCHOOL DAILY TIMETABLE (07:00 AM - 11:40 AM)";
            }

            // The active mode's button gets a strong fill with a lighter border and white text.
            // The inactive one gets the dark slate fill and grey text.
            if (_btnModeStandard != null)
            {
                _btnModeStandard.Background = new SolidColorBrush(isStandard ? MediaColor.FromRgb(2, 132, 199) : MediaColor.FromRgb(30, 41, 59));
                _btnModeStandard.BorderBrush = new SolidColorBrush(isStandard ? MediaColor.FromRgb(56, 189, 248) : MediaColor.FromRgb(71, 85, 105));
                _btnModeStandard.Foreground = isStandard ? MediaBrushes.White : new SolidColorBrush(MediaColor.FromRgb(148, 163, 184));
            }

            if (_btnModePreSchool != null)
            {
                _btnModePreSchool.Background = new SolidColorBrush(!isStandard ? MediaColor.FromRgb(16, 185, 129) : MediaColor.FromRgb(30, 41, 59));
                _btnModePreSchool.BorderBrush = new SolidColorBrush(!isStandard ? MediaColor.FromRgb(52, 211, 153) : MediaColor.FromRgb(71, 85, 105));
                _btnModePreSchool.Foreground = !isStandard ? MediaBrushes.White : new SolidColorBrush(MediaColor.FromRgb(148, 163, 184));
            }
        }

        /// <summary>
        /// Rebuilds the whole list from scratch on every call, so any card handler that changes
        /// _config only needs to call this to show its change.
        /// </summary>
        private void RefreshScheduleUI()
        {
            _scheduleItemsContainer.Children.Clear();
            // A null or empty event list shows one hint line instead of cards.
            if (_config.Events == null || _config.Events.Count == 0)
            {
                _scheduleItemsContainer.Children.Add(new TextBlock
                {
                    Text = "No events scheduled. Click 'Add New Event' to create one.",
                    Foreground = new SolidColorBrush(MediaColor.FromRgb(148, 163, 184)),
                    FontSize = 11,
                    Margin = new Thickness(10)
                });
            }
            else
            {
                foreach (ScheduleEvent ev in _config.Events)
                {
                    Border card = CreateScheduleEventCard(ev);
                    _scheduleItemsContainer.Children.Add(card);
                }
            }
        }

        /// <summary>
        /// Builds one event row: icon, time, title with action and days, then toggle, move, edit
        /// and delete controls. Each handler captures this ev instance and finds it in
        /// _config.Events by IndexOf or Remove, so it acts on whatever position the event holds at
        /// click time.
        /// </summary>
        private Border CreateScheduleEventCard(ScheduleEvent ev)
        {
            // The card is highlighted only when its ID matches _activeEventId. The highlight uses
            // a blue fill and a thicker border in the event's accent colour.
            bool isActiveEvent = _activeEventId == ev.Id;

            Border card = new Border
            {
                Background = isActiveEvent ? new SolidColorBrush(MediaColor.FromRgb(30, 58, 90)) : new SolidColorBrush(MediaColor.FromRgb(24, 33, 47)),
                CornerRadius = new CornerRadius(6),
                BorderBrush = isActiveEvent ? new SolidColorBrush(ev.GetAccentColor()) : new SolidColorBrush(MediaColor.FromRgb(51, 65, 85)),
                BorderThickness = new Thickness(isActiveEvent ? 1.5 : 1),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 5)
            };

            Grid grid = new Grid();
            // Fixed widths of 32 and 78 keep icons and times aligned across cards. The title
            // column takes the remaining width and the buttons size to their content.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Col 0: Icon
            TextBlock iconText = new TextBlock
            {
                Text = ev.GetIcon(_config?.CustomActions),
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Col 1: Time
            TextBlock timeText = new TextBlock
            {
                Text = ev.GetFormattedTime(),
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = ev.Enabled ? new SolidColorBrush(ev.GetAccentColor()) : new SolidColorBrush(MediaColor.FromRgb(100, 116, 139)),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Col 2: Title & Days
            StackPanel textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Disabled events stay in the list, with greyed text and a " (Disabled)" suffix.
            TextBlock titleText = new TextBlock
            {
                Text = ev.Title + (ev.Enabled ? "" : " (Disabled)"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Foreground = ev.Enabled ? MediaBrushes.White : new SolidColorBrush(MediaColor.FromRgb(100, 116, 139))
            };
            // The second line shows the action name followed by the Days value in brackets, as
            // stored.
            TextBlock infoText = new TextBlock
            {
                Text = $"{ev.GetActionDisplayName(_config.CustomActions)} • [{ev.Days}]",
                FontSize = 9.5,
                Foreground = new SolidColorBrush(MediaColor.FromRgb(148, 163, 184))
            };
            textStack.Children.Add(titleText);
            textStack.Children.Add(infoText);

            // Col 3: Compact Action Cluster
            StackPanel rightActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Checkbox Toggle
            CheckBox chk = new CheckBox
            {
                IsChecked = ev.Enabled,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = "Enable or Disable this event"
            };
            // The toggle saves at once and rebuilds the whole list, which also replaces this card.
            chk.Click += (s, e) =>
            {
                ev.Enabled = chk.IsChecked == true;
                _config.Save();
                RefreshScheduleUI();
                AddLog($"🔔 Event {(ev.Enabled ? "Enabled" : "Disabled")}: {ev.GetFormattedTime()} - {ev.Title}");
            };

            // Move Up Button
            Button upBtn = new Button
            {
                Content = "▲",
                Background = new SolidColorBrush(MediaColor.FromRgb(51, 65, 85)),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(203, 213, 225)),
                FontSize = 9.5,
                Width = 24, Height = 24,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Move Up in Priority / Playback Order"
            };
            upBtn.Click += (s, e) =>
            {
                // IndexOf returns -1 when the event is no longer in the list. Together with idx >
                // 0, this means a missing event or the first event does nothing.
                int idx = _config.Events.IndexOf(ev);
                if (idx > 0)
                {
                    // Swaps with the neighbour above. For example, at index 3 the event moves to 2
                    // and the event at 2 moves to 3. The sort runs before saving and redrawing.
                    _config.Events[idx] = _config.Events[idx - 1];
                    _config.Events[idx - 1] = ev;
                    SortScheduleEvents();    // Re-sorts by time
                    _config.Save();
                    RefreshScheduleUI();
                    AddLog($"⬆ Moved event to higher priority: {ev.Title} at {ev.GetFormattedTime()}");
                }
            };

            // Move Down Button
            Button downBtn = new Button
            {
                Content = "▼",
                Background = new SolidColorBrush(MediaColor.FromRgb(51, 65, 85)),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(203, 213, 225)),
                FontSize = 9.5,
                Width = 24, Height = 24,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Move Down in Priority / Playback Order"
            };
            downBtn.Click += (s, e) =>
            {
                int idx = _config.Events.IndexOf(ev);
                // The bounds check rejects a missing event (-1) and the last event, so idx + 1 is
                // always a valid index.
                if (idx >= 0 && idx < _config.Events.Count - 1)
                {
                    _config.Events[idx] = _config.Events[idx + 1];
                    _config.Events[idx + 1] = ev;
                    SortScheduleEvents();    // Re-sorts by time
                    _config.Save();
                    RefreshScheduleUI();
                    AddLog($"⬇ Moved event to lower priority: {ev.Title} at {ev.GetFormattedTime()}");
                }
            };

            // Edit Button
            Button editBtn = new Button
            {
                Content = "✏",
                Background = new SolidColorBrush(MediaColor.FromRgb(51, 65, 85)),
                Foreground = MediaBrushes.White,
                FontSize = 11,
                Width = 26, Height = 24,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Edit Time & Event Details"
            };
            editBtn.Click += (s, e) =>
            {
                // The dialog receives the live event and the config. Only a true result
                // (confirmed) leads to re-sorting, saving and redrawing. Cancel or close does
                // nothing here.
                EventEditorDialog dialog = new EventEditorDialog(ev, _config) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    // A fresh ID, so a time moved later today is not taken as already run
                    ev.Id = Guid.NewGuid().ToString("N");
                    SortScheduleEvents();
                    _config.Save();
                    RefreshScheduleUI();
                    AddLog($"✏ Event Updated: {ev.GetFormattedTime()} - {ev.Title}");
                }
            };

            // Delete Button
            Button delBtn = new Button
            {
                Content = "✕",
                Background = new SolidColorBrush(MediaColor.FromRgb(71, 85, 105)),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(244, 63, 94)),
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Width = 24, Height = 24,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Delete Event"
            };
            delBtn.Click += (s, e) =>
            {
                // Deletion needs a Yes answer. Any other result leaves the list untouched.
                var result = MessageBox.Show($"Are you sure you want to delete '{ev.Title}' at {ev.GetFormattedTime()}?\nThis change takes effect immediately.",
                                             "Confirm Delete", 
                                             MessageBoxButton.YesNo, 
                                             MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    _config.Events.Remove(ev);
                    _config.Save();
                    RefreshScheduleUI();
                    AddLog($"🗑 Deleted event: {ev.GetFormattedTime()} - {ev.Title}");
                }
            };

            // The order added here is the left-to-right order of the controls on the card.
            rightActions.Children.Add(chk);
            rightActions.Children.Add(upBtn);
            rightActions.Children.Add(downBtn);
            rightActions.Children.Add(editBtn);
            rightActions.Children.Add(delBtn);

            // Grid.SetColumn places each part in the column defined above: icon, time, text,
            // actions.
            Grid.SetColumn(iconText, 0);
            Grid.SetColumn(timeText, 1);
            Grid.SetColumn(textStack, 2);
            Grid.SetColumn(rightActions, 3);

            grid.Children.Add(iconText);
            grid.Children.Add(timeText);
            grid.Children.Add(textStack);
            grid.Children.Add(rightActions);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Shared factory for the large flat buttons: the given fill, white semibold text and fixed
        /// height 34. The click handler is attached before the button is returned.
        /// </summary>
        private Button CreateModernButton(string text, MediaColor bg, RoutedEventHandler onClick)
        {
            Button btn = new Button
            {
                Content = text,
                Background = new SolidColorBrush(bg),
                Foreground = MediaBrushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Height = 34,
                Margin = new Thickness(3),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Same pattern for the small slate buttons that are sized by their padding.
        /// </summary>
        private Button CreateSmallLinkButton(string text, RoutedEventHandler onClick)
        {
            Button btn = new Button
            {
                Content = text,
                Background = new SolidColorBrush(MediaColor.FromRgb(51, 65, 85)),
                Foreground = new SolidColorBrush(MediaColor.FromRgb(241, 245, 249)),
                FontSize = 10,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 8, 0),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Can be called from any thread: the insert is posted to the window's dispatcher with
        /// BeginInvoke and runs later on the UI thread. Entries are inserted at index 0, so the
        /// newest is on top. The time stamp is taken when the posted action runs. The catch only
        /// covers the posting; an exception inside the posted action is not caught here.
        /// </summary>
        public void AddLog(string msg)
        {
            try
            {
                if (Dispatcher == null) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_logListBox != null)
                    {
                        _logListBox.Items.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {msg}");
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// The QR code and subtitle are redrawn only when the portal URL differs from the last one
        /// shown. Repeated calls with the same URL cost one string comparison.
        /// </summary>
        private void UpdateNetworkPortalStatus(bool logIfChanged = false)
        {
            if (_mobilePortal == null) return;
            string url = _mobilePortal.GetPortalUrl();
            if (url != _lastRenderedPortalUrl)
            {
                _lastRenderedPortalUrl = url;

                if (_txtHeroQrUrl != null) _txtHeroQrUrl.Text = url;
                // A smaller QR size, 56 instead of 78, is used in the very-low-resolution layout.
                if (_heroQrImageWrapper != null)
                    _heroQrImageWrapper.Child = RenderQrCodeVisual(url, _isVeryLowRes ? 56 : 78);

                if (_txtTitleSub != null)
                    _txtTitleSub.Text = HardwareInfoHelper.GetInstalledPcSummary() + " • Example Tech Services (www.vendor.example) • 📶 Wi-Fi Portal: " + url;

                // Logging happens only when the URL changed and the caller asked for it, so
                // routine polling does not flood the log.
                if (logIfChanged)
                {
                    var nadInfo = _mobilePortal.GetCurrentAdapterInfo();
                    AddLog($"📶 Network IP active: {url} ({nadInfo.DisplaySummary})");
                }
            }
        }

        private void OpenMobilePortalDialog()
        {
            // The first callback refreshes the portal status with logging on. The second forwards
            // received media files to OnMobileMediaReceived with a flag saying whether the file is
            // video.
            var dialog = new MobilePortalDialog(_mobilePortal, _config, () =>
            {
                UpdateNetworkPortalStatus(true);
            }, (mediaPath, isVideo) => OnMobileMediaReceived(mediaPath, isVideo))
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Modal dialog that works directly on the shared config and audio manager instances.
        /// </summary>
        private void OpenBellToneManagerDialog()
        {
            var dialog = new BellToneManagerDialog(_config, _audioManager)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        private void OpenHolidayCalendarDialog()
        {
            // The callback reports the new holiday state while the dialog is still open.
            var dialog = new HolidayCalendarDialog(_config, () =>
            {
                RefreshAlertBanners();
                if (_config.IsHolidayToday())
                {
                    AddLog("🌴 Holiday / Pause Mode is ACTIVE for today — scheduled bells are muted.");
                }
                else
                {
                    AddLog("🔔 Scheduled bells resumed (Normal School Day active).");
                }
            })
            {
                Owner = this
            };
            dialog.ShowDialog();
            // Banners are refreshed again after the dialog closes, whether or not the callback
            // ran.
            RefreshAlertBanners();
        }

        private void OpenBackupRestoreDialog()
        {
            // A completed restore calls ReloadAfterBackupRestore. Log messages from the dialog go
            // to AddLog.
            var dialog = new BackupRestoreDialog(() =>
            {
                ReloadAfterBackupRestore();
            }, (msg) => AddLog(msg))
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Stops everything while the old config is still in place; StopAllEverything may read
        /// _config.MasterVolume to reset the Windows volume. Only then is _config replaced with a
        /// fresh BellConfig.Load. The audio settings and every settings control are then pushed
        /// from the new config, because none of them update on their own.
        /// </summary>
        private void ReloadAfterBackupRestore()
        {
            StopAllEverything("Reloading restored profile backup...");
            _config = BellConfig.Load();
            SortScheduleEvents();

            // The bell tone path is assigned and then reloaded, so the audio manager holds the
            // restored tone and not the one cached from the old profile.
            _audioManager.SetVolume(_config.MasterVolume);
            _audioManager.DelayAfterBellSeconds = _config.DelayAfterBellSeconds;
            _audioManager.PauseBetweenBellsSeconds = _config.PauseBetweenDoubleBellsSeconds;
            _audioManager.BellToneFilePath = _config.BellToneFilePath;
            _audioManager.ReloadBellTone(_config.BellToneFilePath);

            // Refresh controls
            if (_sliderVolume != null) _sliderVolume.Value = _config.MasterVolume * 100.0;
            // Volume is stored as 0 to 1 and the slider works in percent. For example, 0.755
            // becomes 75.5 on the slider and "76%" after rounding.
            if (_txtVolumePercent != null) _txtVolumePercent.Text = $"{(int)Math.Round(_config.MasterVolume * 100.0)}%";

            if (_sliderDelay != null) _sliderDelay.Value = _config.DelayAfterBellSeconds;
            if (_sliderPause != null) _sliderPause.Value = _config.PauseBetweenDoubleBellsSeconds;

            if (_chkAutoClean != null) _chkAutoClean.IsChecked = _config.AutoCleanStorageAndRam;
            if (_chkDisableWinUpdates != null) _chkDisableWinUpdates.IsChecked = _config.DisableWindowsUpdatesAndCache;
            if (_chkSuppressPopups != null) _chkSuppressPopups.IsChecked = _config.SuppressPopupsAndNotifications;
            if (_chkHeadlessKioskGuard != null) _chkHeadlessKioskGuard.IsChecked = _config.HeadlessKioskWindowGuard;
            if (_chkAutoShutdown != null) _chkAutoShutdown.IsChecked = _config.AutoShutdownAfterDismissal;

            // The run history is cleared before EvaluateStateOnStartup, as in SwitchSchoolMode, so
            // the restored schedule is evaluated from an empty set.
            _executedEventIdsToday.Clear();
            EvaluateStateOnStartup();

            UpdateModeSwitcherUI();
            RefreshScheduleUI();
            RefreshAlertBanners();
            RefreshAudioHealthCheck(false);

            AddLog($"✅ Restored backup profile loaded cleanly ({_config.GetActiveModeDisplayName()}).");
        }

        private void ToggleHolidayMode(bool? forceState, string source)
        {
            // A null forceState flips the current flag. true or false sets it directly. The source
            // text only appears in the log.
            bool newActive = forceState ?? !_config.HolidayModeActive;
            _config.HolidayModeActive = newActive;
            _config.Save();

            if (newActive)
            {
                // Turning holiday on drops any pending auto-shutdown time. The shutdown banner
                // then hides because GetRemainingShutdownSeconds returns -1.
                _scheduledShutdownAt = null;
                AddLog($"🌴 Holiday / Pause Mode ENABLED ({source}) — Scheduled bells are muted until resumed.");
                SetStatus("🌴 HOLIDAY / PAUSE MODE ACTIVE", "Scheduled bells are muted. Manual bells & PA Mic still work.", MediaColor.FromRgb(217, 119, 6));
            }
            else
            {
                AddLog($"🔔 Holiday / Pause Mode DISABLED ({source}) — Normal timetable resumed.");
                SetStatus("READY • STANDBY", "Scheduled timetable resumed.", MediaColor.FromRgb(16, 185, 129));
            }

            RefreshAlertBanners();
        }

        /// <summary>
        /// Clears both sources of a holiday: the manual flag and today's entry in the holiday
        /// calendar. The date key uses the yyyy-MM-dd format, so it only removes an entry stored in
        /// that exact form.
        /// </summary>
        private void ResumeFromHolidayToday()
        {
            _config.HolidayModeActive = false;
            string todayStr = DateTime.Today.ToString("yyyy-MM-dd");
            if (_config.HolidayDates != null && _config.HolidayDates.Contains(todayStr))
            {
                _config.HolidayDates.Remove(todayStr);
            }
            _config.Save();

            AddLog("🔔 Resumed normal school bells for today.");
            SetStatus("READY • STANDBY", "Scheduled timetable resumed for today.", MediaColor.FromRgb(16, 185, 129));
            RefreshAlertBanners();
        }

        private void TriggerEmergencyAlert(bool requireConfirm, string source)
        {
            // Works as a toggle: triggering while the siren is already sounding silences
            // everything instead of restarting the siren.
            if (_audioManager != null && _audioManager.IsEmergencyAlertActive)
            {
                StopAllEverything($"Emergency alert silenced ({source}).");
                return;
            }

            if (requireConfirm)
            {
                var result = MessageBox.Show("TRIGGER EMERGENCY / EVACUATION ALERT?\n\nThis will immediately stop all current playback, set speakers to 100% volume, and broadcast a continuous emergency siren across the school PA system until you press STOP.",
                                             "Confirm Emergency Alert",
                                             MessageBoxButton.YesNo,
                                             MessageBoxImage.Exclamation);
                // With confirmation required, any answer other than Yes cancels before anything is
                // stopped.
                if (result != MessageBoxResult.Yes) return;
            }

            // Immediately stop & preempt everything else
            StopSimulation();
            _isManualMorningPlayback = false;
            _isScheduledMorningRoutineActive = false;
            StopMorningRoutine();

            if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
            {
                try { _activeVideoPlayer.StopMedia(); } catch { }
            }
            KillYouTubeProcess();

            if (_eventQueue != null) _eventQueue.Clear();
            _isSequenceInProgress = false;
            _activeEventId = null;

            _audioManager.StartEmergencyAlert();

            SetStatus("🚨 EMERGENCY ALERT ACTIVE", "Broadcasting continuous evacuation siren! Press STOP to silence.", MediaColor.FromRgb(220, 38, 38));
            AddLog($"🚨 EMERGENCY ALERT TRIGGERED from {source}!");
            // The banners and the audio check refresh after the alert starts, so the emergency
            // banner appears immediately.
            RefreshAlertBanners();
            RefreshAudioHealthCheck(false);
        }

        /// <summary>
        /// Central stop used by the STOP button, by silencing the siren and by the restore reload.
        /// It clears every playback path, the mic pause flags, the ducking, the queue and the
        /// active event, then redraws.
        /// </summary>
        private void StopAllEverything(string reason)
        {
            // Read first, before any stop call can change it, so the volume restore below still
            // knows whether a siren was sounding.
            bool wasEmergency = _audioManager != null && _audioManager.IsEmergencyAlertActive;
            StopSimulation();
            _isManualMorningPlayback = false;
            _isScheduledMorningRoutineActive = false;
            StopMorningRoutine();
            _audioManager.StopAll();

            if (_liveMicPlayer != null) _liveMicPlayer.Stop();
            if (_pcMic != null && _pcMic.IsRunning) _pcMic.Stop();
            if (_mobilePortal != null)
            {
                _mobilePortal.ForceStopLiveMic();
                _mobilePortal.SetYouTubeDuckScale(1.0);
            }

            _liveMicPausedVideo = false;
            _liveMicPausedYouTube = false;
            _liveMicPausedAudio = false;
            _pcMicPausedVideo = false;
            _pcMicPausedYouTube = false;
            _pcMicPausedAudio = false;
            ResetBackgroundDuckImmediately();

            if (_eventQueue != null) _eventQueue.Clear();
            _isSequenceInProgress = false;
            _activeEventId = null;

            // Video is stopped only if the player is loaded. Errors from StopMedia and from
            // setting the Windows volume are ignored, so the rest of the stop sequence still runs.
            if (_activeVideoPlayer != null && _activeVideoPlayer.IsLoaded)
            {
                try { _activeVideoPlayer.StopMedia(); } catch { }
            }
            KillYouTubeProcess();

            if (wasEmergency)
            {
                // After a siren, the Windows master volume is set back to the configured level.
                try { WindowsMasterVolume.SetVolume((float)_config.MasterVolume); } catch { }
                AddLog("⏹ Emergency alert silenced.");
            }

            SetStatus("STOPPED", reason, MediaColor.FromRgb(239, 68, 68));
            RefreshScheduleUI();
            RefreshAlertBanners();
        }

        private void RefreshAlertBanners()
        {
            if (_emergencyBanner != null)
            {
                bool emergency = _audioManager != null && _audioManager.IsEmergencyAlertActive;
                _emergencyBanner.Visibility = emergency ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_audioWarningBanner != null && _txtAudioWarningMsg != null)
            {
                // A warning banner needs both an unhealthy status and a non-empty message. An
                // unhealthy status with no message keeps the banner hidden.
                bool unhealthy = _lastAudioHealth != null && !_lastAudioHealth.IsHealthy && !string.IsNullOrEmpty(_lastAudioHealth.WarningMessage);
                _audioWarningBanner.Visibility = unhealthy ? Visibility.Visible : Visibility.Collapsed;
                if (unhealthy)
                {
                    _txtAudioWarningMsg.Text = "⚠️ SPEAKER / AMPLIFIER WARNING: " + _lastAudioHealth.WarningMessage;
                }
            }

            // IsHolidayToday drives the banner and the toggle button. IsDateHoliday tells a
            // calendar holiday apart from the manual pause flag, and only changes the wording.
            bool isHolidayAction = _config != null && _config.IsHolidayToday();
            if (_holidayBanner != null)
            {
                _holidayBanner.Visibility = isHolidayAction ? Visibility.Visible : Visibility.Collapsed;
                if (isHolidayAction && _txtHolidayBannerMsg != null)
                {
                    bool onCalendar = _config.IsDateHoliday(DateTime.Today);
                    _txtHolidayBannerMsg.Text = onCalendar 
                        ? $"🌴 SCHEDULED HOLIDAY TODAY ({DateTime.Today.ToString("dd MMM yyyy")}) — Scheduled bells are muted automatically (Manual bells & PA Mic still work)." 
                        : "🌴 HOLIDAY / PAUSE MODE ACTIVE — Scheduled bells are muted until turned OFF (Manual bells & PA Mic still work).";
                }
            }

            if (_btnHolidayToggle != null)
            {
                _btnHolidayToggle.Content = isHolidayAction ? "🌴 HOLIDAY PAUSE: ON" : "🌴 Holiday Pause: OFF";
                _btnHolidayToggle.Background = new SolidColorBrush(isHolidayAction ? MediaColor.FromRgb(217, 119, 6) : MediaColor.FromRgb(71, 85, 105));
            }

            if (_shutdownBanner != null)
            {
                // -1 means no shutdown is pending, so the banner hides. 0 and above show a
                // countdown. For example, 125 seconds shows 02:05.
                int remainingSec = GetRemainingShutdownSeconds();
                if (remainingSec >= 0)
                {
                    _shutdownBanner.Visibility = Visibility.Visible;
                    int minutes = remainingSec / 60;
                    int seconds = remainingSec % 60;
                    if (_txtShutdownCountdown != null)
                    {
                        _txtShutdownCountdown.Text = $"⚡ DAILY AUTO-SHUTDOWN IN {minutes:D2}:{seconds:D2} — PC will power off cleanly after school dismissal.";
                    }
                }
                else
                {
                    _shutdownBanner.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Stores the latest status for RefreshAlertBanners. When asked to log, it logs only on a
        /// change of warning text. A healthy result counts as the empty string, so recovery is
        /// logged once and a repeated warning is not logged again.
        /// </summary>
        private void RefreshAudioHealthCheck(bool logIfWarningChanged)
        {
            AudioHealthStatus health = AudioHealthHelper.CheckAudioHealth();
            _lastAudioHealth = health;

            if (logIfWarningChanged)
            {
                string currentWarning = health.IsHealthy ? "" : (health.WarningMessage ?? "");
                if (currentWarning != _lastLoggedAudioWarning)
                {
                    _lastLoggedAudioWarning = currentWarning;
                    if (!string.IsNullOrEmpty(currentWarning))
                    {
                        AddLog("⚠️ AUDIO HEALTH WARNING: " + currentWarning);
                    }
                    else
                    {
                        AddLog("🔊 Audio Health OK: Speaker / amplifier output restored.");
                    }
                }
            }

            RefreshAlertBanners();
        }

        private void UnmuteAndFixAudio(string source)
        {
            // Volume is restored to at least 50%. For example, a configured 0.3 becomes 0.5 and is
            // logged as 50%, while 0.8 stays 0.8.
            float safeVol = (float)Math.Max(0.5, _config.MasterVolume);
            AudioHealthHelper.UnmuteAndRestoreVolume(safeVol);
            _audioManager.SetVolume(safeVol);
            AddLog($"🔊 Unmuted Windows audio and restored master speaker volume to {(int)Math.Round(safeVol * 100)}% ({source}).");
            RefreshAudioHealthCheck(false);
        }

        /// <summary>
        /// Returns -1 when nothing is scheduled or the shutdown was cancelled today. Otherwise it
        /// rounds the remaining time up: 0.2 seconds left gives 1. It never goes below 0, so a past
        /// due time reports 0.
        /// </summary>
        private int GetRemainingShutdownSeconds()
        {
            if (!_scheduledShutdownAt.HasValue || _shutdownCancelledToday) return -1;
            int sec = (int)Math.Ceiling((_scheduledShutdownAt.Value - DateTime.Now).TotalSeconds);
            return sec < 0 ? 0 : sec;
        }

        /// <summary>
        /// Cancelling sets the per-day cancel flag, which stops ScheduleAutoShutdownIfEligible from
        /// scheduling again. If a Windows shutdown command was already issued, it runs shutdown /a
        /// to abort the pending system shutdown.
        /// </summary>
        private void CancelScheduledShutdown(string source)
        {
            _scheduledShutdownAt = null;
            _shutdownCancelledToday = true;

            if (_shutdownCommandIssued)
            {
                _shutdownCommandIssued = false;
                try
                {
                    Process.Start(new ProcessStartInfo("shutdown", "/a") { CreateNoWindow = true, UseShellExecute = false });
                }
                catch { }
            }

            AddLog($"✖ Daily Auto-Shutdown cancelled for today ({source}).");
            RefreshAlertBanners();
        }

        /// <summary>
        /// Schedules a shutdown only when every check passes: the feature is on, nothing is
        /// cancelled, pending or issued, today had activity, and today is not a holiday. Then no
        /// enabled event for today's weekday may still lie ahead.
        /// </summary>
        private void ScheduleAutoShutdownIfEligible()
        {
            if (!_config.AutoShutdownAfterDismissal) return;
            if (_shutdownCancelledToday || _scheduledShutdownAt.HasValue || _shutdownCommandIssued) return;
            if (!_schoolDayHadActivityToday) return;
            if (_config.IsHolidayToday()) return;

            DateTime now = DateTime.Now;
            // An event counts as later only when its time today is strictly after now. An event
            // due at this exact instant does not block scheduling.
            bool hasLaterScheduled = _config.Events != null && _config.Events.Any(ev =>
            {
                if (!ev.Enabled) return false;
                if (!ev.IsDayActive(now.DayOfWeek)) return false;
                return now.Date.Add(ev.GetTimeSpan()) > now;
            });

            if (!hasLaterScheduled)
            {
                // A delay of zero or less falls back to 30 minutes. For example, a check at 13:35
                // with no later events sets the shutdown for 14:05, logged in 12-hour form as
                // 02:05 PM.
                int delayMin = _config.AutoShutdownDelayMinutes > 0 ? _config.AutoShutdownDelayMinutes : 30;
                _scheduledShutdownAt = now.AddMinutes(delayMin);
                AddLog($"⚡ School day completed. Scheduled Auto-Shutdown in {delayMin} minutes (at {_scheduledShutdownAt.Value.ToString("hh:mm tt")}). Click Cancel anytime to abort.");
                RefreshAlertBanners();
            }
        }
    }
}
