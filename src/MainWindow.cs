/*
 * Builds the main window of a school bell and assembly system and wires everything it controls at
 * startup. It sizes the window to the screen's work area, loads the saved configuration, then
 * creates an audio manager and a mobile web portal and hooks both to window handlers and status
 * callbacks. After that it builds the interface, starts the portal, applies power and kiosk
 * settings, reconciles Windows autorun and starts a half-second clock timer. Each stage appends a
 * trace line to startup.log beside the executable, and a failure in UI building or portal start is
 * written there instead of stopping the constructor. Config must load first because the audio
 * manager, portal callbacks and settings all read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Reflection;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Windows.Automation;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned once in the constructor; the portal's getter delegates read it lazily on every
        /// request, so later edits to its properties show up without re-registering.
        /// </summary>
        private BellConfig _config;
        private AudioManager _audioManager;
        private DispatcherTimer _clockTimer;

        private TextBlock _txtClock;
        private TextBlock _txtDate;
        private TextBlock _txtStateTitle;
        private TextBlock _txtStateSubtitle;
        private TextBlock _txtNextEventCountdown;
        private TextBlock _txtNowPlaying;
        private Border _statusBadge;
        private TextBlock _txtBadge;

        private StackPanel _scheduleItemsContainer;
        private ListBox _logListBox;
        private readonly List<string> _earlyLogBuffer = new List<string>();

        private Slider _sliderVolume;
        private TextBlock _txtVolumePercent;
        private CheckBox _chkAutorun;
        private CheckBox _chkPreventSleep;
        private Slider _sliderDelay;
        private TextBlock _txtDelayValue;
        private Slider _sliderPause;
        private TextBlock _txtPauseValue;
        private CheckBox _chkAutoClean;
        private CheckBox _chkDisableWinUpdates;
        private CheckBox _chkSuppressPopups;
        private CheckBox _chkHeadlessKioskGuard;
        private TextBlock _txtSysResourceStats;

        private MobilePortalServer _mobilePortal;
        private VideoPlayerWindow _activeVideoPlayer;
        private StandbyDisplayWindow _standbyWindow;
        private PresentationWindow _presentationWindow;
        private Process _presentationPdfProcess;
        private Process _youtubeProcess;

        private Border _heroQrImageWrapper;
        private TextBlock _txtHeroQrUrl;
        private TextBlock _txtTitleSub;

        private Button _btnModeStandard;
        private Button _btnModePreSchool;
        private TextBlock _txtActiveModeInfo;
        private TextBlock _txtScheduleTitle;
        private Button _btnHolidayToggle;

        private Border _emergencyBanner;
        private Border _audioWarningBanner;
        private TextBlock _txtAudioWarningMsg;
        private Border _holidayBanner;
        private TextBlock _txtHolidayBannerMsg;
        private Border _shutdownBanner;
        private TextBlock _txtShutdownCountdown;
        private CheckBox _chkAutoShutdown;
        private ComboBox _cmbShutdownDelay;

        /// <summary>
        /// Starts at MinValue; the constructor sets it to the current time only when automatic
        /// cleanup runs at startup.
        /// </summary>
        private DateTime _lastAutoCleanTime = DateTime.MinValue;
        private DateTime _lastTriggerDate = DateTime.MinValue;
        private HashSet<string> _executedEventIdsToday = new HashSet<string>();
        private bool _isSequenceInProgress = false;

        private bool _isSimulationActive = false;
        private DispatcherTimer _simulationTimer = null;
        private bool _isManualMorningPlayback = false;
        private bool _isScheduledMorningRoutineActive = false;

        private string _activeEventId = null;
        private Queue<ScheduleEvent> _eventQueue = new Queue<ScheduleEvent>();

        private LiveMicPlayer _liveMicPlayer = new LiveMicPlayer();
        private bool _liveMicPausedVideo = false;
        private bool _liveMicPausedYouTube = false;
        private bool _liveMicPausedAudio = false;
        private string _liveMicBgMode = "voice_duck";
        private string _liveMicSens = "medium";

        private PcMicPassthrough _pcMic = new PcMicPassthrough();
        private readonly object _pcMicStateLock = new object();
        private int _pcMicSelectedDevice = -1;
        private int _pcMicGainPercent = 120;
        private bool _pcMicNoiseGate = true;
        private string _pcMicBgMode = "voice_duck";
        private string _pcMicSens = "medium";
        private bool _pcMicPausedVideo = false;
        private bool _pcMicPausedYouTube = false;
        private bool _pcMicPausedAudio = false;

        private DispatcherTimer _duckRampTimer = null;
        private double _currentBgDuckScale = 1.0;
        private double _lastAppliedBgDuckScale = 1.0;

        /// <summary>
        /// Read through the portal's GetBgDucked delegate, which may be called from another thread;
        /// volatile makes each read see the latest write.
        /// </summary>
        private volatile bool _isCurrentlyBgDucked = false;
        private bool _isExternalBrowserPlaybackActive = false;

        private string _lastRenderedPortalUrl = null;
        /// <summary>
        /// Seeded as healthy, with an output device and 100 percent volume, so the portal's warning
        /// getter returns "" and the muted getter returns false before any real health check runs.
        /// </summary>
        private AudioHealthStatus _lastAudioHealth = new AudioHealthStatus { IsHealthy = true, HasOutputDevice = true, VolumePercent = 100, WarningMessage = "" };

        private string _lastLoggedAudioWarning = "";
        private bool _schoolDayHadActivityToday = false;
        private DateTime? _scheduledShutdownAt = null;
        private bool _shutdownCancelledToday = false;
        private bool _shutdownCommandIssued = false;

        /// <summary>
        /// The three size flags are set once in the constructor from the work area and are not
        /// recomputed when the display changes.
        /// </summary>
        private bool _isCompactRes = false;
        private bool _isVeryLowRes = false;
        private bool _isUltraLowRes = false;

        /// <summary>
        /// Holds the exact delegate subscribed to the static DisplaySettingsChanged event, so that
        /// same instance stays reachable.
        /// </summary>
        private EventHandler _displayChangedHandler = null;

        private long _lastAppliedMainPcStandbyVer = -1L;
        private int _ytEdgeProfileSlot = 0;

        public MainWindow()
        {
            // Each trace write has an empty catch, so a read-only or locked program folder never
            // blocks startup.
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log"), "[TRACE] MainWindow constructor start\n"); } catch { }
            this.Title = "School Bell & Assembly Automation System";
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            this.Foreground = Brushes.White;

            // WorkArea is the screen minus the taskbar, so these sizes leave room for it.
            double workW = SystemParameters.WorkArea.Width;
            double workH = SystemParameters.WorkArea.Height;

            // The thresholds nest: a 1024x768 work area is compact (768 <= 780) but not very low
            // (1024 > 920, 768 > 630) and not ultra low.
            _isCompactRes = workW <= 1120 || workH <= 780;
            _isVeryLowRes = workW <= 920 || workH <= 630;
            _isUltraLowRes = workW <= 760 || workH <= 520;

            this.ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
            if (_isCompactRes)
            {
                // Minimums are clamped between a floor and a cap: a work width of 800 gives
                // Max(320, 790) = 790, then Min(480, 790) = 480; a width of 300 gives the floor of
                // 320.
                this.MinWidth = Math.Min(480, Math.Max(320, workW - 10));
                this.MinHeight = Math.Min(340, Math.Max(260, workH - 10));
                // Because the window is then maximized, these sizes only act as the restore size;
                // a 1000-wide work area gives Min(1000, 988) = 988.
                this.Width = Math.Min(1000, workW > 20 ? workW - 12 : workW);
                this.Height = Math.Min(680, workH > 20 ? workH - 12 : workH);
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            else
            {
                this.MinWidth = 600;
                this.MinHeight = 420;
                this.Width = 1120;
                this.Height = 740;
                this.WindowState = System.Windows.WindowState.Normal;
            }

            // BeginInvoke moves the clamp onto the window's dispatcher, since the window may only
            // be touched from its own thread.
            _displayChangedHandler = (s, e) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ScreenFitHelper.ClampWindowInsideWorkArea(this);
                }));
            };
            try
            {
                // If subscribing fails, the window simply is not re-clamped after display changes.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged += _displayChangedHandler;
            }
            catch { }

            // Use logo.ico as the window icon. Falls back to app.ico
            // when logo.ico is not present.
            try
            {
                string logoIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico");
                if (!File.Exists(logoIconPath))
                    logoIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                // If neither icon file exists the default icon stays; an unreadable icon throws
                // into the empty catch.
                if (File.Exists(logoIconPath))
                {
                    this.Icon = BitmapFrame.Create(new Uri(logoIconPath));
                }
            }
            catch { }

            string startupLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log");
            try { File.AppendAllText(startupLog, "[TRACE] Step 1: Loading config\n"); } catch { }
            // Must run before anything below, since the audio manager, portal port and guard
            // settings all read _config.
            _config = BellConfig.Load();

            try { File.AppendAllText(startupLog, "[TRACE] Step 2: Config loaded. Sorting events\n"); } catch { }
            // Sorting here means the schedule is in time order before any timer tick or startup
            // evaluation reads it.
            SortScheduleEvents();

            try { File.AppendAllText(startupLog, "[TRACE] Step 3: Initializing AudioManager\n"); } catch { }
            // The dispatcher is handed in so the audio manager can reach the UI thread.
            _audioManager = new AudioManager(this.Dispatcher);
            _audioManager.SetVolume(_config.MasterVolume);
            _audioManager.DelayAfterBellSeconds = _config.DelayAfterBellSeconds;
            _audioManager.PauseBetweenBellsSeconds = _config.PauseBetweenDoubleBellsSeconds;
            _audioManager.BellToneFilePath = _config.BellToneFilePath;
            _audioManager.LogMessage += AddLog;
            // Invoke runs synchronously on the UI thread; the null check covers a track change
            // raised before BuildUI has created the label or after BuildUI failed. A track of
            // "None" is shown literally, otherwise only the file name, so C:\media\anthem.mp3
            // shows "Now Playing: anthem.mp3" and starts the animation.
            _audioManager.TrackChanged += (track) => Dispatcher.Invoke(() =>
            {
                if (_txtNowPlaying != null)
                {
                    _txtNowPlaying.Text = "Now Playing: " + (track == "None" ? "None" : System.IO.Path.GetFileName(track));
                    if (track != "None")
                    {
                        AnimateNowPlaying();
                    }
                }
            });


            try { File.AppendAllText(startupLog, "[TRACE] Step 4: Initializing MobilePortalServer\n"); } catch { }
            // Zero or negative configured ports fall back to 8088.
            int serverPort = _config.WebPortalPort > 0 ? _config.WebPortalPort : 8088;
            _mobilePortal = new MobilePortalServer(serverPort);
            _mobilePortal.PreferredIpAddress = _config.PreferredIpAddress;
            _mobilePortal.MediaReceived += OnMobileMediaReceived;
            _mobilePortal.MicAnnouncementReceived += OnMobileVoiceBroadcast;
            _mobilePortal.YouTubeReceived += OnMobileYouTubeReceived;
            _mobilePortal.ActionReceived += OnMobileActionReceived;
            _mobilePortal.VolumeChanged += OnMobileVolumeChanged;
            _mobilePortal.SeekRequested += OnMobileSeekReceived;
            _mobilePortal.RepeatModeChanged += OnMobileRepeatModeChanged;
            _mobilePortal.PlayAllSharedRequested += OnMobilePlayAllShared;
            _mobilePortal.StandbyConfigChanged += OnMobileStandbyConfigChanged;
            _mobilePortal.PresentationStateChanged += OnMobilePresentationStateChanged;
            _mobilePortal.LiveMicStarted += OnLiveMicStarted;
            _mobilePortal.LiveMicPcmReceived += OnLiveMicPcmReceived;
            _mobilePortal.LiveMicModeChanged += OnLiveMicModeChanged;
            _mobilePortal.LiveMicSettingsUpdated += OnLiveMicSettingsUpdated;
            _mobilePortal.LiveMicStopped += OnLiveMicStopped;
            // These delegates are evaluated on each portal request, so the portal always reports
            // current state rather than a snapshot from startup.
            _mobilePortal.GetPcMicActive = () => _pcMic != null && _pcMic.IsRunning;
            _mobilePortal.GetBgDucked = () => _isCurrentlyBgDucked;
            _mobilePortal.GetPcMicStatusJson = BuildPcMicStatusJson;
            _mobilePortal.PcMicControlRequested = OnMobilePcMicControl;
            _mobilePortal.GetMasterVolume = () => _config.MasterVolume;
            _mobilePortal.GetActiveMode = () => _config.ActiveSchoolMode;
            _mobilePortal.GetHolidayActive = () => _config.IsHolidayToday();
            _mobilePortal.GetEmergencyActive = () => _audioManager != null && _audioManager.IsEmergencyAlertActive;
            // Returns "" when health is unknown or healthy, and turns a null warning message into
            // "".
            _mobilePortal.GetAudioWarning = () => _lastAudioHealth != null && !_lastAudioHealth.IsHealthy ? (_lastAudioHealth.WarningMessage ?? "") : "";
            _mobilePortal.GetAudioMuted = () => _lastAudioHealth != null && _lastAudioHealth.IsMuted;
            _mobilePortal.GetShutdownRemainingSeconds = () => GetRemainingShutdownSeconds();
            _mobilePortal.GetActiveVideoSyncState = () =>
            {
                // Copying the field to a local means a player cleared between the null check and
                // the call cannot cause a null reference.
                var player = _activeVideoPlayer;
                return player != null ? player.GetPlaybackSyncSnapshot() : null;
            };
            // Three checks in order: the launched process is still running, then a fresh heartbeat
            // reported to the portal, then a search for the broadcast window handle; any exception
            // counts as not alive.
            _mobilePortal.IsYouTubeProcessAlive = () =>
            {
                try
                {
                    if (_youtubeProcess != null && !_youtubeProcess.HasExited)
                        return true;
                    if (_mobilePortal != null && _mobilePortal.IsYouTubeHeartbeatFresh())
                        return true;
                    return KioskAndSystemGuardManager.FindYouTubeBroadcastWindowHandle(_youtubeProcess) != IntPtr.Zero;
                }
                catch { return false; }
            };
            _mobilePortal.LogMessage += AddLog;

            try { File.AppendAllText(startupLog, "[TRACE] Step 5: Purging shared media\n"); } catch { }
            PurgeSharedMediaDirectory(false);

            try { File.AppendAllText(startupLog, "[TRACE] Step 6: Building UI\n"); } catch { }
            // A BuildUI failure is only logged, so UI fields may stay null for the rest of
            // startup; handlers that touch them check for null.
            try { BuildUI(); File.AppendAllText(startupLog, "[TRACE] Step 6b: UI built successfully\n"); } catch (Exception ex) { try { File.AppendAllText(startupLog, "[TRACE] Step 6 ERROR: " + ex.ToString() + "\n"); } catch { } }

            try { File.AppendAllText(startupLog, "[TRACE] Step 7: Starting MobilePortal\n"); } catch { }
            // A portal start failure is likewise only logged; the log lines further down still
            // query the portal for its URL and adapter.
            try { _mobilePortal.Start(); File.AppendAllText(startupLog, "[TRACE] Step 7b: MobilePortal started successfully\n"); } catch (Exception ex) { try { File.AppendAllText(startupLog, "[TRACE] Step 7 ERROR: " + ex.ToString() + "\n"); } catch { } }

            try
            {
                File.AppendAllText(startupLog, "[TRACE] Step 8: KeepAwake, Autorun & Kiosk Guards\n");
            }
            catch { }
            // Keep-awake is applied only when enabled in config; nothing here turns it off when
            // the setting is false.
            if (_config.PreventSleep)
                NativePowerManagement.EnableKeepAwake();

            KioskAndSystemGuardManager.SuppressProcessErrorDialogs();

            if (_config.DisableWindowsUpdatesAndCache)
            {
                KioskAndSystemGuardManager.ApplyWindowsUpdateBlock(true, AddLog);
            }

            if (_config.SuppressPopupsAndNotifications)
            {
                KioskAndSystemGuardManager.ApplyPopupAndNotificationBlock(true, AddLog);
            }

            if (_config.HeadlessKioskWindowGuard)
            {
                // With the kiosk guard on, the window stays above other windows.
                this.Topmost = true;
            }

            // Duplicates are cleaned first so the enabled check reads a single entry. The registry
            // then wins when enabled (config set true); if config wants autorun but the registry
            // lacks it, the entry is created; otherwise config is set false.
            StartupManager.SanitizeDuplicateAutorunKeys();
            bool startupEnabled = StartupManager.IsStartupEnabled();
            if (startupEnabled)
            {
                _config.AutoStartWithWindows = true;
            }
            else if (_config.AutoStartWithWindows)
            {
                StartupManager.SetStartup(true);
            }
            else
            {
                _config.AutoStartWithWindows = false;
            }

            // DispatcherTimer raises Tick on the UI thread, so ClockTimer_Tick can update controls
            // directly, twice a second.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _clockTimer.Tick += ClockTimer_Tick;
            _clockTimer.Start();

            try
            {
                // NetworkAddressChanged is raised off the UI thread, hence BeginInvoke before
                // refreshing the portal status display.
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (s, e) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateNetworkPortalStatus(true);
                    }));
                };
            }
            catch { }

            AddLog("System initialized. Loaded dynamic schedule configuration successfully.");
            AddLog($"Active Schedule contains {_config.Events.Count} events.");
            NetworkAdapterDetail ni = _mobilePortal.GetCurrentAdapterInfo();
            AddLog($"Mobile Broadcast Web Portal ready at: {_mobilePortal.GetPortalUrl()} ({ni.DisplaySummary})");

            // Runs after the clock timer has started and the portal is wired, so startup state is
            // evaluated with everything in place.
            EvaluateStateOnStartup();

            if (_config.AutoCleanStorageAndRam)
            {
                // The time is stamped before the startup cleanup runs, so it records when this
                // cleanup began.
                _lastAutoCleanTime = DateTime.Now;
                TriggerManualSystemCleanup(isBackgroundAuto: true);
            }
            try { File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup.log"), "[TRACE] MainWindow constructor end\n"); } catch { }
        }

        /// <summary>
        /// Replaces the list with a new one ordered by time of day; a null list is left as is.
        /// OrderBy is stable, so events at the same time keep their saved order, and 08:00, 07:30
        /// becomes 07:30, 08:00.
        /// </summary>
        private void SortScheduleEvents()
        {
            if (_config.Events != null)
            {
                _config.Events = _config.Events.OrderBy(e => e.GetTimeSpan()).ToList();
            }
        }

    }
}
