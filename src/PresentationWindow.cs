/*
 * Shows presentation slides full screen and turns the arrow, page, space, B and Escape keys into
 * request events rather than acting on them. The owner subscribes to the events and, once it knows
 * the new state, calls ShowSlide. ShowSlide is the only path that changes the picture, the
 * indicator text or the blackout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SchoolBellSystem
{
    /// <summary>
    /// Full-screen slide on the main PC. The portal is the source of truth: the keys only raise
    /// requests, and the slide changes when the portal's state comes back through ShowSlide.
    /// </summary>
    public class PresentationWindow : Window
    {
        private Image _slideImage;
        private TextBlock _txtSlideIndicator;

        public event Action NextSlideRequested;
        public event Action PrevSlideRequested;
        public event Action BlackoutToggleRequested;
        public event Action ExitPresentationRequested;

        public PresentationWindow()
        {
            Title = "School Bell Presentation";
            // Borderless, maximized, unresizable and topmost, the window covers the whole screen
            // and stays above other windows.
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            Background = Brushes.Black;
            Foreground = Brushes.White;

            // The same keys as the browser display.
            KeyDown += (s, e) =>
            {
                // The matching event is copied to a local first, so a key whose event has no
                // subscriber is neither raised nor marked handled.
                Action request = null;
                if (e.Key == Key.Right || e.Key == Key.Space || e.Key == Key.PageDown) request = NextSlideRequested;
                else if (e.Key == Key.Left || e.Key == Key.PageUp) request = PrevSlideRequested;
                else if (e.Key == Key.B) request = BlackoutToggleRequested;
                else if (e.Key == Key.Escape) request = ExitPresentationRequested;
                if (request != null) { request(); e.Handled = true; }
            };

            BuildUI();
        }

        private void BuildUI()
        {
            var mainGrid = new Grid { Background = Brushes.Black };

            // Uniform scales the whole slide to fit, leaving black bars on the Grid's black
            // background where the aspect ratios differ.
            _slideImage = new Image { Stretch = Stretch.Uniform };
            mainGrid.Children.Add(_slideImage);

            _txtSlideIndicator = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                Background = new SolidColorBrush(Color.FromArgb(160, 124, 58, 237)),
                Padding = new Thickness(12, 5, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 20, 20)
            };
            // Added after the image in the same Grid cell, the indicator is drawn above the slide
            // in the bottom right corner.
            mainGrid.Children.Add(_txtSlideIndicator);

            this.Content = mainGrid;
        }

        /// <summary>
        /// An empty path shows a black slide with the indicator; blackout shows black only.
        /// </summary>
        public void ShowSlide(string imagePath, int currentSlide, int slideCount, bool blackout)
        {
            // A path that cannot be read also yields a null source through LoadImageFile, so a
            // broken slide shows as black with the indicator still visible.
            _slideImage.Source = blackout || string.IsNullOrEmpty(imagePath) ? null : StandbyDisplayWindow.LoadImageFile(imagePath);
            // The numbers are shown as passed, with no offset added: 3 and 12 give "3 / 12".
            _txtSlideIndicator.Text = currentSlide + " / " + slideCount;
            _txtSlideIndicator.Visibility = blackout ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
