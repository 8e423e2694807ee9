/*
 * Fills a form from an existing ScheduleEvent or a blank one, offering the built-in action keys
 * followed by the active mode's custom action Ids. OK parses the time and requires at least one
 * ticked day. Only after both checks does it write any field, so a rejected entry leaves the event
 * unchanged. Days are stored as a comma-separated list of short day keys, or as All when every day
 * is ticked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SchoolBellSystem
{
    /// <summary>
    /// Edits one schedule event. Given an event, OK writes the fields into that instance; given
    /// null, OK builds a new event in ResultEvent. It never adds to or saves the config: the caller
    /// does that when ShowDialog returns true.
    /// </summary>
    public class EventEditorDialog : Window
    {
        /// <summary>
        /// Read only for the active mode's custom actions, which feed the action list and its
        /// display names. Nothing is written to it.
        /// </summary>
        private BellConfig _config;
        /// <summary>
        /// When set, OK mutates this very instance, so the caller's list already holds the changes
        /// before it saves.
        /// </summary>
        private ScheduleEvent _existing;

        private TextBox _txtTime;
        private TextBox _txtTitle;
        private ComboBox _cmbAction;
        private CheckBox[] _dayChecks;
        private CheckBox _chkEnabled;

        /// <summary>
        /// Day keys in the order of the checkboxes; ScheduleEvent.IsDayActive matches these.
        /// </summary>
        private static readonly string[] DayKeys = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        /// <summary>
        /// Runs in parallel with DayKeys: index i pairs a checkbox label with the DayOfWeek used to
        /// decide its starting state.
        /// </summary>
        private static readonly DayOfWeek[] DayValues = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };

        /// <summary>
        /// The built-in action keys of ScheduleEvent.GetActionDisplayName.
        /// </summary>
        private static readonly string[] BuiltInActions = { "StartMorningSongs", "StopSongs", "MorningAssembly", "SingleBell", "DoubleBell", "TripleBell", "SchoolDismissal", "PlayMorningGatha", "PlayEndGatha" };

        /// <summary>
        /// The edited event after OK: the given instance, or the new one when none was given.
        /// </summary>
        public ScheduleEvent ResultEvent { get; private set; }

        public EventEditorDialog(ScheduleEvent existing, BellConfig config)
        {
            _existing = existing;
            _config = config;

            Title = existing == null ? "Add Schedule Event" : "Edit Schedule Event";
            Width = 520;
            Height = 470;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)); // Slate dark #0f172a
            Foreground = Brushes.White;
            ResizeMode = ResizeMode.NoResize;

            BuildUI();
        }

        private void BuildUI()
        {
            // Fields start from the given event, or from a new event's defaults.
            var source = _existing ?? new ScheduleEvent();

            var mainGrid = new Grid { Margin = new Thickness(22) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Fields
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer buttons

            var fields = new StackPanel();
            fields.Children.Add(new TextBlock { Text = _existing == null ? "➕ NEW SCHEDULE EVENT" : "✏ EDIT SCHEDULE EVENT", FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });

            _txtTime = AddField(fields, "Time (24-hour HH:mm, e.g. 13:05)", source.Time);
            _txtTitle = AddField(fields, "Title", source.Title);

            fields.Children.Add(new TextBlock { Text = "Action", FontSize = 11, Margin = new Thickness(0, 10, 0, 3) });
            _cmbAction = new ComboBox { Height = 30 };
            // Built-in keys come first, then custom Ids in the config's order.
            var keys = BuiltInActions.Concat(_config.CustomActions.Select(c => c.Id)).ToList();
            // A key that is no longer offered (e.g. a deleted custom action) stays selectable.
            if (!string.IsNullOrEmpty(source.ActionType) && !keys.Contains(source.ActionType)) keys.Add(source.ActionType);
            foreach (string key in keys)
            {
                // The display text comes from a temporary event, so GetActionDisplayName can turn
                // a custom Id into its name. Tag keeps the raw key.
                var item = new ComboBoxItem { Content = new ScheduleEvent { ActionType = key }.GetActionDisplayName(_config.CustomActions), Tag = key };
                _cmbAction.Items.Add(item);
                // When the source has no action type, nothing is selected, and OK then leaves
                // ActionType as it was.
                if (key == source.ActionType) _cmbAction.SelectedItem = item;
            }
            fields.Children.Add(_cmbAction);

            fields.Children.Add(new TextBlock { Text = "Days", FontSize = 11, Margin = new Thickness(0, 10, 0, 3) });
            var daysPanel = new WrapPanel();
            _dayChecks = new CheckBox[DayKeys.Length];
            for (int i = 0; i < DayKeys.Length; i++)
            {
                // Each box starts from source.IsDayActive, so a new event shows whichever days a
                // fresh ScheduleEvent reports as active.
                _dayChecks[i] = new CheckBox { Content = DayKeys[i], Foreground = Brushes.White, Margin = new Thickness(0, 0, 14, 0), IsChecked = source.IsDayActive(DayValues[i]) };
                daysPanel.Children.Add(_dayChecks[i]);
            }
            fields.Children.Add(daysPanel);

            _chkEnabled = new CheckBox { Content = "Enabled (rings on schedule)", Foreground = Brushes.White, Margin = new Thickness(0, 14, 0, 0), IsChecked = source.Enabled };
            fields.Children.Add(_chkEnabled);
            mainGrid.Children.Add(fields);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btnOk = BellToneManagerDialog.CreateRowButton("✓ OK", Color.FromRgb(5, 150, 105), 100);
            // IsDefault lets Enter trigger OK. IsCancel on the Cancel button closes the window
            // with a false result on Escape or click, with no handler needed.
            btnOk.IsDefault = true;
            btnOk.Click += (s, e) => ApplyAndClose();
            var btnCancel = BellToneManagerDialog.CreateRowButton("Cancel", Color.FromRgb(71, 85, 105), 100);
            btnCancel.IsCancel = true;
            footer.Children.Add(btnOk);
            footer.Children.Add(btnCancel);
            Grid.SetRow(footer, 1);
            mainGrid.Children.Add(footer);

            this.Content = mainGrid;
        }

        private static TextBox AddField(Panel panel, string caption, string text)
        {
            panel.Children.Add(new TextBlock { Text = caption, FontSize = 11, Margin = new Thickness(0, 10, 0, 3) });
            var box = new TextBox { Text = text ?? "", Height = 28, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(box);
            return box;
        }

        private void ApplyAndClose()
        {
            DateTime time;
            // Accepts one- or two-digit hours, such as 7:30 or 07:30. Seconds, AM/PM forms and
            // 24:00 fail to parse.
            if (!DateTime.TryParseExact(_txtTime.Text.Trim(), new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                MessageBox.Show("Please enter the time as HH:mm in 24-hour format, e.g. 07:30 or 13:05.", "Invalid Time", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var days = new List<string>();
            for (int i = 0; i < DayKeys.Length; i++)
                if (_dayChecks[i].IsChecked == true) days.Add(DayKeys[i]);
            // Requiring at least one day avoids storing an empty Days string. Switching an event
            // off is done with Enabled instead.
            if (days.Count == 0)
            {
                MessageBox.Show("Please select at least one day (or untick Enabled to switch the event off).", "No Days", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The existing event is changed only here, after both checks have passed.
            var ev = _existing ?? new ScheduleEvent();
            // Normalises the time to two-digit hours, so 7:05 is stored as 07:05.
            ev.Time = time.ToString("HH:mm", CultureInfo.InvariantCulture);
            ev.Title = string.IsNullOrWhiteSpace(_txtTitle.Text) ? "Bell Event" : _txtTitle.Text.Trim();
            // With no selected item, the action type keeps its previous value.
            if (_cmbAction.SelectedItem is ComboBoxItem item) ev.ActionType = (string)item.Tag;
            // All seven ticked gives All. Otherwise the keys are joined in Monday-first order,
            // e.g. Mon,Wed,Fri.
            ev.Days = days.Count == DayKeys.Length ? "All" : string.Join(",", days);
            ev.Enabled = _chkEnabled.IsChecked == true;

            ResultEvent = ev;
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
