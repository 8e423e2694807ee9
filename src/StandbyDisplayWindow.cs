/*
 * Draws the stage standby screen from a config object. ApplyConfig first clears every layer, then
 * shows at most one of a looping muted video, a still image, a timed slideshow or the fallback
 * standby box, with an optional title and subtitle overlay on top. The slideshow state in _slides
 * and _slideIndex is advanced by _slideTimer, which ApplyConfig starts only for more than one
 * image. LoadImageFile is shared with PresentationWindow. However the window closes, the timer and
 * the video are stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SchoolBellSystem
{
    /// <summary>
    /// Full-screen stage standby on the main PC, drawn from the portal's standby config in the
    /// same way as the browser display: "black", an image, a muted looping video, a slideshow of
    /// the standby images, or "default" (a standby box unless overlay text is set). Esc or a
    /// double click raises UserDismissed and closes the window.
    /// </summary>
    public class StandbyDisplayWindow : Window
    {
        private Image _image;
        private MediaElement _video;
        private Border _standbyBox;
        private StackPanel _overlay;
        private TextBlock _txtOverlayTitle;
        private TextBlock _txtOverlaySubtitle;
        private DispatcherTimer _slideTimer;
        /// <summary>
        /// Holds a copy of the slideshow paths; only the slideshow branch of ApplyConfig replaces
        /// it.
        /// </summary>
        private List<string> _slides = new List<string>();
        private int _slideIndex;

        public event Action UserDismissed;

        public StandbyDisplayWindow()
        {
            Title = "School Bell Stage Standby";
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            Background = Brushes.Black;
            Foreground = Brushes.White;

            _slideTimer = new DispatcherTimer();
            _slideTimer.Tick += (s, e) =>
            {
                // Wraps to the first image after the last: with 3 slides, index 2 goes to 0. The
                // timer only runs when _slides has at least two entries, so Count is never zero
                // here.
                _slideIndex = (_slideIndex + 1) % _slides.Count;
                // An unreadable file gives a null source, which leaves that slide black until the
                // next tick.
                _image.Source = LoadImageFile(_slides[_slideIndex]);
            };

            KeyDown += (s, e) => { if (e.Key == Key.Escape) Dismiss(); };
            MouseDoubleClick += (s, e) => Dismiss();
            Closed += (s, e) =>
            {
                _slideTimer.Stop();
                // Any error from stopping or closing the video is swallowed, so the Closed handler
                // never throws.
                try { _video.Stop(); _video.Close(); } catch { }
            };

            BuildUI();
        }

        private void BuildUI()
        {
            var mainGrid = new Grid { Background = Brushes.Black };

            _image = new Image();
            mainGrid.Children.Add(_image);

            // With manual behaviours the element only plays or stops when ApplyConfig, MediaEnded
            // or the Closed handler tells it to, not on loading or unloading.
            _video = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                IsMuted = true,
                Visibility = Visibility.Collapsed
            };
            // Looped: back to the start at the end.
            _video.MediaEnded += (s, e) => { _video.Position = TimeSpan.Zero; _video.Play(); };
            // Children are added in drawing order: image, video, standby box, overlay, so the
            // overlay sits above any picture.
            mainGrid.Children.Add(_video);

            var boxStack = new StackPanel();
            boxStack.Children.Add(new TextBlock
            {
                Text = "📺 Synced Classroom / Hall Display Ready",
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });
            boxStack.Children.Add(new TextBlock
            {
                Text = "Waiting for video or YouTube broadcast from School Bell System...",
                FontSize = 16,
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // Stays collapsed until the fallback branch of ApplyConfig shows it.
            _standbyBox = new Border
            {
                Padding = new Thickness(28),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = boxStack,
                Visibility = Visibility.Collapsed
            };
            mainGrid.Children.Add(_standbyBox);

            _txtOverlayTitle = new TextBlock
            {
                FontSize = 44,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            _txtOverlaySubtitle = new TextBlock
            {
                FontSize = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Stays collapsed until ApplyConfig gets a title or subtitle; its vertical alignment
            // is set there.
            _overlay = new StackPanel
            {
                Background = new SolidColorBrush(Color.FromArgb(150, 15, 23, 42)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(40),
                Visibility = Visibility.Collapsed
            };
            _overlay.Children.Add(_txtOverlayTitle);
            _overlay.Children.Add(_txtOverlaySubtitle);
            mainGrid.Children.Add(_overlay);

            this.Content = mainGrid;
        }

        private void Dismiss()
        {
            // The event is raised before Close is called.
            if (UserDismissed != null) UserDismissed();
            Close();
        }

        /// <summary>
        /// Image or video mode without an existing file falls back to the default standby.
        /// </summary>
        public void ApplyConfig(DisplayStandbyConfig cfg, string activeFileFullPath, List<string> allImagePaths)
        {
            // Every layer is reset first, so switching modes leaves nothing of the earlier mode
            // behind, and "black" needs no work of its own.
            _slideTimer.Stop();
            _video.Stop();
            _video.Source = null;
            _video.Visibility = Visibility.Collapsed;
            _image.Source = null;
            _standbyBox.Visibility = Visibility.Collapsed;
            _overlay.Visibility = Visibility.Collapsed;

            // A null mode counts as "default", and case is ignored, so "Video" works like "video";
            // an unknown mode ends in the fallback branch.
            string mode = (cfg.Mode ?? "default").ToLowerInvariant();
            if (mode == "black") return;

            // Only the exact lowercase "contain" fits the whole picture with black bars; any other
            // value, including null, fills the screen and crops the overflow.
            Stretch stretch = cfg.Fit == "contain" ? Stretch.Uniform : Stretch.UniformToFill;
            _image.Stretch = stretch;
            _video.Stretch = stretch;

            // The file is checked here so a missing one drops to the fallback branch instead of
            // showing an empty video or image.
            bool hasFile = !string.IsNullOrEmpty(activeFileFullPath) && File.Exists(activeFileFullPath);
            bool hasTitle = !string.IsNullOrWhiteSpace(cfg.OverlayTitle);
            bool hasSubtitle = !string.IsNullOrWhiteSpace(cfg.OverlaySubtitle);
            // Only the fallback branch sets this to false.
            bool hasVisual = true;

            if (mode == "video" && hasFile)
            {
                // The Uri is built from the full path; a relative path would make the Uri
                // constructor throw.
                _video.Source = new Uri(activeFileFullPath);
                _video.Visibility = Visibility.Visible;
                _video.Play();
            }
            else if (mode == "image" && hasFile)
            {
                _image.Source = LoadImageFile(activeFileFullPath);
            }
            else if (mode == "slideshow" && allImagePaths != null && allImagePaths.Count > 0)
            {
                // A new list is made, so later changes to the caller's list do not reach the
                // running slideshow.
                _slides = new List<string>(allImagePaths);
                _slideIndex = 0;
                _image.Source = LoadImageFile(_slides[0]);
                if (_slides.Count > 1)
                {
                    // The interval is clamped to 3 to 60 seconds, and 8 is used when SlideSeconds
                    // is zero or negative: 2 gives 3, 90 gives 60, 0 gives 8.
                    _slideTimer.Interval = TimeSpan.FromSeconds(Math.Max(3, Math.Min(60, cfg.SlideSeconds > 0 ? cfg.SlideSeconds : 8)));
                    _slideTimer.Start();
                }
            }
            else
            {
                // An empty slideshow shows the box even with overlay text, as the browser display does.
                hasVisual = false;
                // Example: mode "image" with a missing file and a title set shows only the centred
                // overlay, without the box.
                if (mode == "slideshow" || (!hasTitle && !hasSubtitle)) _standbyBox.Visibility = Visibility.Visible;
            }

            if (hasTitle || hasSubtitle)
            {
                // Null text becomes empty, and a whitespace-only line is collapsed so it takes no
                // space.
                _txtOverlayTitle.Text = cfg.OverlayTitle ?? "";
                _txtOverlayTitle.Visibility = hasTitle ? Visibility.Visible : Visibility.Collapsed;
                _txtOverlaySubtitle.Text = cfg.OverlaySubtitle ?? "";
                _txtOverlaySubtitle.Visibility = hasSubtitle ? Visibility.Visible : Visibility.Collapsed;
                // Centred on an empty stage, at the bottom over a picture.
                _overlay.VerticalAlignment = hasVisual ? VerticalAlignment.Bottom : VerticalAlignment.Center;
                _overlay.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reads the whole image at once, so the file stays free to be replaced or deleted by the
        /// portal. Returns null when it cannot be read.
        /// </summary>
        internal static BitmapImage LoadImageFile(string path)
        {
            // OnLoad makes EndInit decode the whole file, and Freeze makes the bitmap read-only
            // and usable from any thread. Any failure, including a relative or malformed path
            // rejected by the Uri constructor, returns null, which callers show as black.
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }
    }
}
