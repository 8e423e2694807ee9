using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SchoolBellSystem
{
    /// <summary>
    /// Edits the holiday calendar (_config.HolidayDates, "yyyy-MM-dd" strings) and the manual pause
    /// (_config.HolidayModeActive). Every change is saved at once and reported through _onChanged.
    /// </summary>
    public class HolidayCalendarDialog : Window
    {
        private BellConfig _config;
        private Action _onChanged;

        private CheckBox _chkPause;
        private DatePicker _datePicker;
        private ListBox _lstDates;
        private TextBlock _txtTodayStatus;

        public HolidayCalendarDialog(BellConfig config, Action onChanged)
        {
            _config = config;
            _onChanged = onChanged;

            Title = "Holiday Calendar & Bell Pause";
            Width = 520;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)); // Slate dark #0f172a
            Foreground = Brushes.White;
            ResizeMode = ResizeMode.NoResize;

            BuildUI();
        }

        private void BuildUI()
        {
            var mainGrid = new Grid { Margin = new Thickness(22) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header, pause, add row
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Date list
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer

            var top = new StackPanel();
            top.Children.Add(new TextBlock { Text = "🌴 HOLIDAY CALENDAR", FontSize = 17, FontWeight = FontWeights.Bold });
            top.Children.Add(new TextBlock
            {
                Text = "Scheduled bells stay silent on listed dates and while the manual pause is on.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
            });
            _txtTodayStatus = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0) };
            top.Children.Add(_txtTodayStatus);

            // The manual pause lasts until it is switched off again.
            _chkPause = new CheckBox { Content = "Pause all scheduled bells now (manual holiday mode)", Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 12), IsChecked = _config.HolidayModeActive };
            _chkPause.Click += (s, e) =>
            {
                _config.HolidayModeActive = _chkPause.IsChecked == true;
                SaveAndNotify();
            };
            top.Children.Add(_chkPause);

            var addRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _datePicker = new DatePicker { Width = 180, Height = 30, SelectedDate = DateTime.Today };
            var btnAdd = BellToneManagerDialog.CreateRowButton("＋ Add Holiday", Color.FromRgb(5, 150, 105));
            btnAdd.Click += (s, e) => AddSelectedDate();
            addRow.Children.Add(_datePicker);
            addRow.Children.Add(btnAdd);
            top.Children.Add(addRow);
            mainGrid.Children.Add(top);

            _lstDates = new ListBox
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(_lstDates, 1);
            mainGrid.Children.Add(_lstDates);

            var footer = new DockPanel();
            var btnRemove = BellToneManagerDialog.CreateRowButton("🗑 Remove Selected Date", Color.FromRgb(153, 27, 27));
            btnRemove.Margin = new Thickness(0);
            btnRemove.HorizontalAlignment = HorizontalAlignment.Left;
            btnRemove.Click += (s, e) =>
            {
                if (!(_lstDates.SelectedItem is ListBoxItem item)) return;
                _config.HolidayDates.Remove((string)item.Tag);
                SaveAndNotify();
            };
            var btnClose = BellToneManagerDialog.CreateRowButton("Close", Color.FromRgb(71, 85, 105), 90);
            btnClose.Click += (s, e) => this.Close();
            DockPanel.SetDock(btnClose, Dock.Right);
            footer.Children.Add(btnClose);
            footer.Children.Add(btnRemove);
            Grid.SetRow(footer, 2);
            mainGrid.Children.Add(footer);

            this.Content = mainGrid;

            RefreshDisplay();
        }

        private void AddSelectedDate()
        {
            if (_datePicker.SelectedDate == null)
            {
                MessageBox.Show("Please pick a date first.", "Holiday Calendar", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string key = _datePicker.SelectedDate.Value.ToString("yyyy-MM-dd");
            if (_config.HolidayDates.Contains(key)) return;
            _config.HolidayDates.Add(key);
            // "yyyy-MM-dd" sorts by date as plain text.
            _config.HolidayDates.Sort(StringComparer.Ordinal);
            SaveAndNotify();
        }

        private void SaveAndNotify()
        {
            _config.Save();
            RefreshDisplay();
            _onChanged();
        }

        /// <summary>
        /// Lists the dates with their weekday and shows whether bells ring today.
        /// </summary>
        private void RefreshDisplay()
        {
            _lstDates.Items.Clear();
            foreach (string key in _config.HolidayDates)
            {
                DateTime date;
                string label = DateTime.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                    ? key + "  (" + date.ToString("dddd, d MMMM yyyy") + ")" + (date == DateTime.Today ? "  • TODAY" : "")
                    : key;
                _lstDates.Items.Add(new ListBoxItem { Content = "🌴 " + label, Tag = key, Padding = new Thickness(6) });
            }

            if (_config.HolidayModeActive)
                _txtTodayStatus.Text = "⏸ Manual pause is ON: scheduled bells are muted until you switch it off.";
            else if (_config.IsDateHoliday(DateTime.Today))
                _txtTodayStatus.Text = "🌴 Today is a holiday on the calendar: scheduled bells are muted today.";
            else
                _txtTodayStatus.Text = "🔔 Today is a normal school day: scheduled bells ring.";
        }
    }
}
