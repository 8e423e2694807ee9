using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the dashboard in code: header, mode switcher, banners, schedule, now playing,
        /// manual controls, settings, system tools and the log. Every control gets its value from
        /// the config before its handler is attached, so building the UI changes no setting.
        /// </summary>
        private void BuildUI()
        {
            Color muted = Color.FromRgb(148, 163, 184);

            // ── Header: title, PC summary, state badge, clock and portal QR ──
            _txtTitleSub = CreateLabel("", 10, muted);
            _txtBadge = CreateLabel("STATUS", 9, Colors.White, true);
            _statusBadge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Child = _txtBadge };
            _txtStateTitle = CreateLabel("", 14, Colors.White, true);
            _txtStateSubtitle = CreateLabel("", 10, Color.FromRgb(203, 213, 225));
            StackPanel stateText = new StackPanel();
            stateText.Children.Add(_txtStateTitle);
            stateText.Children.Add(_txtStateSubtitle);
            StackPanel state = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            state.Children.Add(_statusBadge);
            state.Children.Add(stateText);
            StackPanel titleStack = new StackPanel();
            titleStack.Children.Add(CreateLabel("🔔 School Bell & Assembly Automation System", _isVeryLowRes ? 15 : 18, Colors.White, true));
            titleStack.Children.Add(_txtTitleSub);
            titleStack.Children.Add(state);

            _txtClock = CreateLabel("", _isVeryLowRes ? 20 : 26, Color.FromRgb(56, 189, 248), true);
            _txtDate = CreateLabel("", 11, muted);
            StackPanel clockStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
            clockStack.Children.Add(_txtClock);
            clockStack.Children.Add(_txtDate);

            // Clicking the QR code or its URL opens the portal dialog.
            _heroQrImageWrapper = new Border { Background = Brushes.White, Padding = new Thickness(3), HorizontalAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "Mobile Portal: scan with a phone, click for settings" };
            _heroQrImageWrapper.MouseLeftButtonUp += QuickOpenPortal_Click;
            _txtHeroQrUrl = CreateLabel("", 9, muted);
            _txtHeroQrUrl.Cursor = Cursors.Hand;
            _txtHeroQrUrl.MouseLeftButtonUp += QuickOpenPortal_Click;
            StackPanel qrStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            qrStack.Children.Add(_heroQrImageWrapper);
            qrStack.Children.Add(_txtHeroQrUrl);

            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(qrStack, Dock.Right);
            DockPanel.SetDock(clockStack, Dock.Right);
            header.Children.Add(qrStack);
            header.Children.Add(clockStack);
            header.Children.Add(titleStack);

            // ── Mode switcher and holiday toggle ──
            _btnModeStandard = CreateModernButton("🏫 Standard School", Color.FromRgb(30, 41, 59), BtnModeStandard_Click);
            _btnModePreSchool = CreateModernButton("🧸 Pre-School", Color.FromRgb(30, 41, 59), BtnModePreSchool_Click);
            _btnHolidayToggle = CreateModernButton("🌴 Holiday Pause: OFF", Color.FromRgb(71, 85, 105), BtnHolidayToggle_Click);
            _txtActiveModeInfo = CreateLabel("", 11, muted);
            _txtActiveModeInfo.VerticalAlignment = VerticalAlignment.Center;
            _txtActiveModeInfo.Margin = new Thickness(8, 0, 8, 0);
            StackPanel modeBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            modeBar.Children.Add(_btnModeStandard);
            modeBar.Children.Add(_btnModePreSchool);
            modeBar.Children.Add(_txtActiveModeInfo);
            modeBar.Children.Add(_btnHolidayToggle);

            // ── Alert banners (hidden until RefreshAlertBanners shows them) ──
            _txtAudioWarningMsg = CreateLabel("", 11, Colors.White, true);
            _txtHolidayBannerMsg = CreateLabel("", 11, Colors.White, true);
            _txtShutdownCountdown = CreateLabel("", 11, Colors.White, true);
            _emergencyBanner = CreateBanner(Color.FromRgb(220, 38, 38), CreateLabel("🚨 EMERGENCY ALERT ACTIVE — evacuation siren is broadcasting.", 12, Colors.White, true),
                CreateSmallLinkButton("⏹ STOP SIREN", BtnStopEmergency_Click));
            _audioWarningBanner = CreateBanner(Color.FromRgb(180, 83, 9), _txtAudioWarningMsg,
                CreateSmallLinkButton("🔊 Unmute & Fix Audio", BtnFixSystemAudio_Click));
            _holidayBanner = CreateBanner(Color.FromRgb(146, 64, 14), _txtHolidayBannerMsg,
                CreateSmallLinkButton("🔔 Resume Bells Today", BtnResumeScheduled_Click),
                CreateSmallLinkButton("📅 Holiday Calendar", BtnOpenHoliday_Click));
            _shutdownBanner = CreateBanner(Color.FromRgb(67, 56, 202), _txtShutdownCountdown,
                CreateSmallLinkButton("✖ Cancel Shutdown", BtnCancelShutdown_Click));
            StackPanel banners = new StackPanel();
            banners.Children.Add(_emergencyBanner);
            banners.Children.Add(_audioWarningBanner);
            banners.Children.Add(_holidayBanner);
            banners.Children.Add(_shutdownBanner);

            // ── Left column: the timetable ──
            _txtScheduleTitle = CreateLabel("", 12, Colors.White, true);
            _scheduleItemsContainer = new StackPanel();
            ScrollViewer scheduleScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _scheduleItemsContainer };
            DockPanel scheduleDock = new DockPanel { Margin = new Thickness(0, 0, 8, 0) };
            StackPanel scheduleTop = new StackPanel();
            scheduleTop.Children.Add(_txtScheduleTitle);
            scheduleTop.Children.Add(CreateButtonGrid(3,
                CreateModernButton("➕ Add New Event", Color.FromRgb(5, 150, 105), BtnAddNewEvent_Click),
                CreateModernButton("⚙ Custom Actions", Color.FromRgb(71, 85, 105), BtnCustomActions_Click),
                CreateModernButton("↺ Reset Timetable", Color.FromRgb(71, 85, 105), BtnResetDefaults_Click)));
            DockPanel.SetDock(scheduleTop, Dock.Top);
            scheduleDock.Children.Add(scheduleTop);
            scheduleDock.Children.Add(scheduleScroll);

            // ── Right column: now playing, controls, settings, tools, log ──
            _txtNowPlaying = CreateLabel("Now Playing: None", 12, Color.FromRgb(52, 211, 153), true);
            _txtNextEventCountdown = CreateLabel("", 12, Color.FromRgb(56, 189, 248), true);

            Border manual = CreateDashboardCard("MANUAL CONTROLS", CreateButtonGrid(2,
                CreateModernButton("🔔 Single Bell", Color.FromRgb(2, 132, 199), BtnSingleBell_Click),
                CreateModernButton("🔔🔔 Double Bell", Color.FromRgb(2, 132, 199), BtnDoubleBell_Click),
                CreateModernButton("🎵 Morning Songs (Start / Stop)", Color.FromRgb(14, 165, 233), BtnMorningSongs_Click),
                CreateModernButton("🙏 Morning Gatha", Color.FromRgb(124, 58, 237), BtnMorningGatha_Click),
                CreateModernButton("⚡ Test Schedule (Simulation)", Color.FromRgb(71, 85, 105), BtnTestSequence_Click),
                CreateModernButton("⏹ STOP ALL AUDIO", Color.FromRgb(239, 68, 68), BtnStopAll_Click),
                CreateModernButton("🚨 EMERGENCY ALERT", Color.FromRgb(185, 28, 28), BtnPanic_Click)));

            // The value texts exist before their sliders, whose handlers write them.
            _txtVolumePercent = CreateLabel($"{(int)Math.Round(_config.MasterVolume * 100.0)}%", 11, Colors.White, true);
            _txtDelayValue = CreateLabel($"{_config.DelayAfterBellSeconds:F1}s", 11, Colors.White, true);
            _txtPauseValue = CreateLabel($"{_config.PauseBetweenDoubleBellsSeconds:F1}s", 11, Colors.White, true);
            _sliderVolume = new Slider { Minimum = 0, Maximum = 100, Value = _config.MasterVolume * 100.0 };
            _sliderDelay = new Slider { Minimum = 0, Maximum = 15, TickFrequency = 0.1, IsSnapToTickEnabled = true, Value = _config.DelayAfterBellSeconds };
            _sliderPause = new Slider { Minimum = 0, Maximum = 10, TickFrequency = 0.1, IsSnapToTickEnabled = true, Value = _config.PauseBetweenDoubleBellsSeconds };
            _sliderVolume.ValueChanged += VolumeSlider_ValueChanged;
            _sliderDelay.ValueChanged += DelaySlider_ValueChanged;
            _sliderPause.ValueChanged += PauseSlider_ValueChanged;

            // The autorun entry is synced after BuildUI; either source turns it on there.
            _chkAutorun = CreateSettingCheckBox("Start with Windows", _config.AutoStartWithWindows || StartupManager.IsStartupEnabled(), AutorunCheckbox_Check, AutorunCheckbox_Uncheck);
            _chkPreventSleep = CreateSettingCheckBox("Keep PC awake (no sleep)", _config.PreventSleep, SleepCheckbox_Check, SleepCheckbox_Uncheck);
            _chkAutoClean = CreateSettingCheckBox("Auto clean storage & RAM (every 30 min)", _config.AutoCleanStorageAndRam, AutoCleanCheckbox_Check, AutoCleanCheckbox_Uncheck);
            _chkDisableWinUpdates = CreateSettingCheckBox("Stop Windows Updates & cache", _config.DisableWindowsUpdatesAndCache, BtnHardenSystem_Click, BtnAllowWindowsUpdates_Click);
            _chkSuppressPopups = CreateSettingCheckBox("Block Windows popups & notifications", _config.SuppressPopupsAndNotifications, BtnBlockPopup_Click, BtnAllowPopup_Click);
            _chkHeadlessKioskGuard = CreateSettingCheckBox("Headless monitor guard (keep on top)", _config.HeadlessKioskWindowGuard, BtnEnableHeadless_Click, BtnDisableHeadless_Click);
            _chkAutoShutdown = CreateSettingCheckBox("Auto-shutdown after dismissal", _config.AutoShutdownAfterDismissal, BtnEnableAutoShutdown_Click, DisableScheduledShutdown_Click);

            // Minutes are boxed ints in Tag; the configured value is always one of the items.
            _cmbShutdownDelay = new ComboBox { Width = 100, Margin = new Thickness(8, 0, 0, 0), Style = BellToneManagerDialog.GetDarkComboBoxStyle() };
            int currentDelay = _config.AutoShutdownDelayMinutes > 0 ? _config.AutoShutdownDelayMinutes : 30;
            foreach (int minutes in new[] { 5, 10, 15, 30, 45, 60, 90, 120, currentDelay }.Distinct().OrderBy(m => m))
            {
                _cmbShutdownDelay.Items.Add(new ComboBoxItem { Content = minutes + " min", Tag = minutes });
                if (minutes == currentDelay) _cmbShutdownDelay.SelectedIndex = _cmbShutdownDelay.Items.Count - 1;
            }
            _cmbShutdownDelay.SelectionChanged += CmbShutdownDelay_SelectionChanged;
            TextBlock delayLabel = CreateLabel("Shutdown delay:", 11, muted);
            delayLabel.VerticalAlignment = VerticalAlignment.Center;
            StackPanel delayRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            delayRow.Children.Add(delayLabel);
            delayRow.Children.Add(_cmbShutdownDelay);

            Border settings = CreateDashboardCard("SETTINGS",
                CreateSliderRow("Master volume", _txtVolumePercent, _sliderVolume),
                CreateSliderRow("Delay after bell", _txtDelayValue, _sliderDelay),
                CreateSliderRow("Pause between double bells", _txtPauseValue, _sliderPause),
                _chkAutorun, _chkPreventSleep, _chkAutoClean, _chkDisableWinUpdates, _chkSuppressPopups, _chkHeadlessKioskGuard, _chkAutoShutdown, delayRow);

            _txtSysResourceStats = CreateLabel(SystemMaintenanceManager.GetCurrentSystemStats(), 10, muted);
            _txtSysResourceStats.TextWrapping = TextWrapping.Wrap;
            Border tools = CreateDashboardCard("SYSTEM TOOLS", CreateButtonGrid(2,
                CreateModernButton("📱 Mobile Portal", Color.FromRgb(2, 132, 199), BtnOpenPortal_Click),
                CreateModernButton("🔔 Bell Tones", Color.FromRgb(71, 85, 105), BtnOpenBellTones_Click),
                CreateModernButton("📅 Holiday Calendar", Color.FromRgb(71, 85, 105), BtnHolidayCalendar_Click),
                CreateModernButton("💾 Backup / Restore", Color.FromRgb(71, 85, 105), BtnOpenBackup_Click),
                CreateModernButton("📂 Audio Folder", Color.FromRgb(71, 85, 105), OpenAudioFolder_Click),
                CreateModernButton("📂 Mode Audio Folder", Color.FromRgb(71, 85, 105), BtnOpenModeAudioFolder_Click),
                CreateModernButton("📝 Config File", Color.FromRgb(71, 85, 105), OpenConfigFile_Click),
                CreateModernButton("❓ Help Guide", Color.FromRgb(71, 85, 105), BtnOpenHelp_Click),
                CreateModernButton("🖥️ Clean Screen", Color.FromRgb(71, 85, 105), BtnCleanScreen_Click),
                CreateModernButton("🧹 Optimize Storage & RAM", Color.FromRgb(71, 85, 105), BtnOptimizeStorage_Click)),
                _txtSysResourceStats);

            _logListBox = new ListBox { Height = 160, FontSize = 10, Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)), Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(0) };
            DockPanel logHead = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            Button clearLog = CreateSmallLinkButton("Clear", ClearLog_Click);
            clearLog.Margin = new Thickness(0);
            DockPanel.SetDock(clearLog, Dock.Right);
            logHead.Children.Add(clearLog);
            logHead.Children.Add(CreateLabel("ACTIVITY LOG", 11, muted, true));

            StackPanel right = new StackPanel();
            right.Children.Add(CreateDashboardCard("NOW PLAYING • NEXT EVENT", _txtNowPlaying, _txtNextEventCountdown));
            right.Children.Add(manual);
            right.Children.Add(settings);
            right.Children.Add(tools);
            right.Children.Add(CreateDashboardCard(null, logHead, _logListBox));
            ScrollViewer rightScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = right };

            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_isCompactRes ? 1 : 1.3, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(rightScroll, 1);
            body.Children.Add(scheduleDock);
            body.Children.Add(rightScroll);

            TextBlock footer = CreateLabel("🌐 www.syrolia.example", 9, Color.FromRgb(100, 116, 139));
            footer.Cursor = Cursors.Hand;
            footer.HorizontalAlignment = HorizontalAlignment.Center;
            footer.MouseLeftButtonUp += FooterCompany_Click;

            DockPanel root = new DockPanel { Margin = new Thickness(_isUltraLowRes ? 4 : 10) };
            foreach (UIElement top in new UIElement[] { header, modeBar, banners })
            {
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top);
            }
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            root.Children.Add(body);
            this.Content = root;

            // First fill: nothing else shows the state until its timer comes round.
            UpdateModeSwitcherUI();
            RefreshScheduleUI();
            RefreshAudioHealthCheck(false);
            UpdateNetworkPortalStatus(false);
            SetStatus("READY • STANDBY", "Waiting for the next scheduled event.", Color.FromRgb(16, 185, 129));
        }

        private static TextBlock CreateLabel(string text, double size, Color color, bool bold = false)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = new SolidColorBrush(color), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
        }

        private static Border CreateDashboardCard(string title, params UIElement[] children)
        {
            StackPanel stack = new StackPanel();
            if (title != null) stack.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), Margin = new Thickness(0, 0, 0, 6) });
            foreach (UIElement child in children) stack.Children.Add(child);
            return new Border { Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8), Child = stack };
        }

        private static UniformGrid CreateButtonGrid(int columns, params Button[] buttons)
        {
            UniformGrid grid = new UniformGrid { Columns = columns };
            foreach (Button b in buttons) grid.Children.Add(b);
            return grid;
        }

        private static Border CreateBanner(Color background, TextBlock message, params Button[] buttons)
        {
            StackPanel buttonStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (Button b in buttons) buttonStack.Children.Add(b);
            message.TextWrapping = TextWrapping.Wrap;
            message.VerticalAlignment = VerticalAlignment.Center;
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(buttonStack, Dock.Right);
            dock.Children.Add(buttonStack);
            dock.Children.Add(message);
            return new Border { Background = new SolidColorBrush(background), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 2, 6), Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed, Child = dock };
        }

        private static StackPanel CreateSliderRow(string label, TextBlock valueText, Slider slider)
        {
            DockPanel head = new DockPanel();
            DockPanel.SetDock(valueText, Dock.Right);
            head.Children.Add(valueText);
            head.Children.Add(CreateLabel(label, 11, Color.FromRgb(203, 213, 225)));
            StackPanel row = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(head);
            row.Children.Add(slider);
            return row;
        }

        /// <summary>
        /// The box is ticked before the handlers are attached, so the initial value runs neither.
        /// </summary>
        private static CheckBox CreateSettingCheckBox(string text, bool isChecked, RoutedEventHandler onChecked, RoutedEventHandler onUnchecked)
        {
            CheckBox chk = new CheckBox { Content = text, IsChecked = isChecked, FontSize = 11, Foreground = Brushes.White, Margin = new Thickness(0, 3, 0, 3) };
            chk.Checked += onChecked;
            chk.Unchecked += onUnchecked;
            return chk;
        }

        /// <summary>
        /// A short fade-in pulse on the now-playing text. BeginAnimation replaces a pulse that is
        /// still running.
        /// </summary>
        private void AnimateNowPlaying()
        {
            _txtNowPlaying.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.3, 1.0, TimeSpan.FromMilliseconds(600)));
        }

        /// <summary>
        /// Sets the status line from what plays now: the video window, then YouTube or the
        /// browser, then shared audio, else idle.
        /// </summary>
        private void UpdatePlaybackStatus()
        {
            // IsVisible, not IsLoaded: Loaded comes later through the dispatcher, after Show returns.
            if (_activeVideoPlayer != null && _activeVideoPlayer.IsVisible)
                SetStatus("PLAYING VIDEO (FULL SCREEN)", "Shared media is playing in the full-screen player.", Color.FromRgb(14, 165, 233));
            else if ((_youtubeProcess != null && !_youtubeProcess.HasExited) || _isExternalBrowserPlaybackActive || (_mobilePortal != null && _mobilePortal.IsYouTubeStateActive()))
                SetStatus("PLAYING YOUTUBE / WEB", "Phone YouTube or web playback is open in the browser.", Color.FromRgb(220, 38, 38));
            else if (_audioManager != null && _audioManager.IsMediaPaused)
                SetStatus("PAUSED", "Shared audio is paused.", Color.FromRgb(245, 158, 11));
            else if (_audioManager != null && _audioManager.IsMediaPlaying)
                SetStatus("PLAYING SHARED AUDIO", "Phone broadcast audio is playing on the speakers.", Color.FromRgb(16, 185, 129));
            else
                SetStatus("READY • STANDBY", "No media is playing.", Color.FromRgb(16, 185, 129));
        }

        /// <summary>
        /// Drops queued events of this action type and ends the active one if it is of that type.
        /// </summary>
        private void ClearSpecificActionItem(string actionType)
        {
            if (_eventQueue != null)
                _eventQueue = new Queue<ScheduleEvent>(_eventQueue.Where(ev => ev.ActionType != actionType));
            if (_activeEventId != null && _config.Events.Any(ev => ev.Id == _activeEventId && ev.ActionType == actionType))
            {
                _activeEventId = null;
                _isSequenceInProgress = false;
            }
            RefreshScheduleUI();
        }

        /// <summary>
        /// Opens the address, YouTube or other, in the PC's browser.
        /// </summary>
        private void OpenRemoteYouTubeOrUrl(string url)
        {
            OnMobileYouTubeBroadcast(url, true);
        }
    }
}
