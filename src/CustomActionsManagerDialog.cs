/*
 * Shows the active mode's custom actions in a list on the left, with an editor for the selected
 * one on the right and add, delete and close in a footer. Selecting an item copies its
 * CustomAction into the text fields. Save validates the fields, writes them back into that same
 * object, saves the whole config and rebuilds the list. The list items hold references to the
 * objects in _config.CustomActions, so edits, adds and deletes act on the config directly, with
 * nothing to merge back. Preview resolves the typed path against several folders and plays it
 * through the shared AudioManager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SchoolBellSystem
{
    /// <summary>
    /// Adds, edits, deletes and previews the custom actions of the active school mode
    /// (_config.CustomActions). Every change is saved at once; previews go through _audioManager.
    /// </summary>
    public class CustomActionsManagerDialog : Window
    {
        /// <summary>
        /// Shared with the caller. CustomActions is read through it on every list rebuild and every
        /// add or delete, so each operation uses the mode active at that moment.
        /// </summary>
        private BellConfig _config;
        private AudioManager _audioManager;

        private ListBox _lstActions;
        private TextBox _txtName;
        private TextBox _txtAudioPath;
        private ComboBox _cmbSequence;
        private TextBox _txtDelay;
        private TextBox _txtIcon;
        private TextBox _txtRepeat;
        private TextBox _txtVolume;
        private TextBlock _txtNotification;
        /// <summary>
        /// Set by the first successful preview and never cleared, so the Closing handler calls
        /// StopAll only when this window has played something.
        /// </summary>
        private bool _previewStarted;

        /// <summary>
        /// The keys of CustomAction.GetBellSequenceDisplayName, shown by their display names.
        /// </summary>
        private static readonly string[] SequenceKeys = { "None", "BellBefore", "DoubleBellBefore", "TripleBellBefore", "BellAfter", "DoubleBellAfter", "DoubleBeforeAndAfter" };

        public CustomActionsManagerDialog(BellConfig config, AudioManager audioManager)
        {
            _config = config;
            _audioManager = audioManager;

            Title = "Custom Actions Manager";
            Width = 760;
            Height = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)); // Slate dark #0f172a
            Foreground = Brushes.White;
            ResizeMode = ResizeMode.NoResize;

            // A preview started here must not keep playing after the window is gone.
            this.Closing += (s, e) => { if (_previewStarted) _audioManager.StopAll(); };

            BuildUI();
        }

        private void BuildUI()
        {
            var mainGrid = new Grid { Margin = new Thickness(22) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header & Notification
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // List and editor
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer buttons

            // 1. Header
            var headerStack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            headerStack.Children.Add(new TextBlock { Text = "🎵 CUSTOM ACTIONS (" + _config.GetActiveModeDisplayName() + ")", FontSize = 17, FontWeight = FontWeights.Bold });
            headerStack.Children.Add(new TextBlock
            {
                Text = "Audio routines with optional bells that schedule events can run. Select an action to edit it.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
            });
            _txtNotification = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
            headerStack.Children.Add(_txtNotification);
            Grid.SetRow(headerStack, 0);
            mainGrid.Children.Add(headerStack);

            // 2. List on the left, editor on the right
            var bodyGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The list column is fixed at 280 units. The editor column takes the rest and scrolls
            // vertically when its fields do not fit.
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _lstActions = new ListBox
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Margin = new Thickness(0, 0, 14, 0)
            };
            // This also fires while RefreshList clears and reselects items, so the editor always
            // mirrors the current selection and goes blank when nothing is selected.
            _lstActions.SelectionChanged += (s, e) => LoadSelectedAction();
            bodyGrid.Children.Add(_lstActions);

            var editor = new StackPanel();
            _txtName = AddField(editor, "Name");
            _txtAudioPath = AddField(editor, "Audio file (absolute, relative to the program folder, or a name in an Audio folder)");
            var btnBrowse = BellToneManagerDialog.CreateRowButton("📂 Browse...", Color.FromRgb(51, 65, 85));
            btnBrowse.HorizontalAlignment = HorizontalAlignment.Left;
            btnBrowse.Click += (s, e) =>
            {
                // Puts the full chosen path in the box. Nothing reaches the action until Save is
                // clicked.
                var ofd = new OpenFileDialog { Filter = "Audio files|*.mp3;*.wav;*.wma;*.m4a;*.aac|All files|*.*" };
                if (ofd.ShowDialog(this) == true) _txtAudioPath.Text = ofd.FileName;
            };
            editor.Children.Add(btnBrowse);

            editor.Children.Add(new TextBlock { Text = "Bell sequence", FontSize = 11, Margin = new Thickness(0, 8, 0, 3) });
            _cmbSequence = new ComboBox { Height = 30 };
            // Each item shows the name a throwaway CustomAction reports for the key and keeps the
            // key itself in Tag. SaveSelectedAction reads the key back from Tag.
            foreach (string key in SequenceKeys)
                _cmbSequence.Items.Add(new ComboBoxItem { Content = new CustomAction { BellSequence = key }.GetBellSequenceDisplayName(), Tag = key });
            editor.Children.Add(_cmbSequence);

            _txtDelay = AddField(editor, "Delay between bell and audio (seconds)");
            _txtIcon = AddField(editor, "Icon (emoji)");
            _txtRepeat = AddField(editor, "Number of audio repeats (0 = play once)");
            _txtVolume = AddField(editor, "Volume (% of master volume)");

            var editorButtons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            var btnSave = BellToneManagerDialog.CreateRowButton("✓ Save Changes", Color.FromRgb(5, 150, 105));
            btnSave.Click += (s, e) => SaveSelectedAction();
            var btnPreview = BellToneManagerDialog.CreateRowButton("▶ Preview", Color.FromRgb(217, 119, 6));
            btnPreview.Click += (s, e) => PreviewAudio();
            var btnStop = BellToneManagerDialog.CreateRowButton("⏹ Stop", Color.FromRgb(220, 38, 38));
            btnStop.Click += (s, e) =>
            {
                // Stop can be used without any preview from this window, and it does not set
                // _previewStarted.
                _audioManager.StopAll();
                ShowNotification("Playback stopped.", true);
            };
            editorButtons.Children.Add(btnSave);
            editorButtons.Children.Add(btnPreview);
            editorButtons.Children.Add(btnStop);
            editor.Children.Add(editorButtons);

            var editorScroll = new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(editorScroll, 1);
            bodyGrid.Children.Add(editorScroll);
            Grid.SetRow(bodyGrid, 1);
            mainGrid.Children.Add(bodyGrid);

            // 3. Footer
            var footer = new DockPanel();
            var btnAdd = BellToneManagerDialog.CreateRowButton("＋ Add Action", Color.FromRgb(2, 132, 199));
            btnAdd.Click += (s, e) =>
            {
                // The new action is appended to the active mode's list and saved at once, with
                // whatever values its constructor gives. An Add the user never edits still leaves
                // that action in the config.
                var act = new CustomAction();
                _config.CustomActions.Add(act);
                _config.Save();
                RefreshList(act);
                ShowNotification("✓ Added '" + act.Name + "'. Edit its fields and save.", true);
            };
            var btnDelete = BellToneManagerDialog.CreateRowButton("🗑 Delete Action", Color.FromRgb(153, 27, 27));
            btnDelete.Click += (s, e) => DeleteSelectedAction();
            var btnClose = BellToneManagerDialog.CreateRowButton("Close", Color.FromRgb(71, 85, 105), 90);
            btnClose.Margin = new Thickness(0);
            btnClose.Click += (s, e) => this.Close();
            DockPanel.SetDock(btnClose, Dock.Right);
            footer.Children.Add(btnClose);
            footer.Children.Add(btnAdd);
            footer.Children.Add(btnDelete);
            // Added last, the empty Border takes the remaining width because DockPanel fills with
            // its last child by default. This keeps Add and Delete on the left and Close on the
            // right.
            footer.Children.Add(new Border()); // fills the rest of the row
            Grid.SetRow(footer, 2);
            mainGrid.Children.Add(footer);

            this.Content = mainGrid;

            // Runs after every editor field exists. The selection it makes fires
            // LoadSelectedAction, which writes into those fields.
            RefreshList(null);
        }

        /// <summary>
        /// Adds a caption and a TextBox under it to the panel and returns the TextBox.
        /// </summary>
        private static TextBox AddField(Panel panel, string caption)
        {
            panel.Children.Add(new TextBlock { Text = caption, FontSize = 11, Margin = new Thickness(0, 8, 0, 3) });
            var box = new TextBox { Height = 28, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Rebuilds the list from _config.CustomActions and selects the given action, or the first.
        /// </summary>
        private void RefreshList(CustomAction select)
        {
            // Clearing drops the selection and fires SelectionChanged with nothing selected, and
            // the loop then reselects. The match uses reference equality, so select must be the
            // very object held in the list.
            _lstActions.Items.Clear();
            foreach (var act in _config.CustomActions)
            {
                // Tag keeps the config's own object, so SelectedAction returns it for editing in
                // place.
                var item = new ListBoxItem
                {
                    Content = ScheduleEvent.SanitizeIcon(act.Icon) + "  " + act.Name + "\n     " + act.GetBellSequenceDisplayName(),
                    Tag = act,
                    Padding = new Thickness(6)
                };
                _lstActions.Items.Add(item);
                if (act == select) _lstActions.SelectedItem = item;
            }
            // Falls back to the first item when select is null or was removed. An empty list
            // leaves no selection and blank fields.
            if (_lstActions.SelectedItem == null && _lstActions.Items.Count > 0) _lstActions.SelectedIndex = 0;
        }

        private CustomAction SelectedAction
        {
            // Null when nothing is selected or the selected item's Tag is not a CustomAction.
            get { return _lstActions.SelectedItem is ListBoxItem item ? item.Tag as CustomAction : null; }
        }

        private void LoadSelectedAction()
        {
            var act = SelectedAction;
            _txtName.Text = act?.Name ?? "";
            _txtAudioPath.Text = act?.AudioFilePath ?? "";
            // The combo box order is the SequenceKeys order, so IndexOf maps a key straight to an
            // index. A stored key not in the array gives -1, which means no selection.
            _cmbSequence.SelectedIndex = act == null ? -1 : Array.IndexOf(SequenceKeys, act.BellSequence);
            // Formatted with the invariant culture so it round-trips through the invariant parse
            // in SaveSelectedAction, e.g. 1.5 rather than 1,5.
            _txtDelay.Text = act == null ? "" : act.DelaySeconds.ToString(CultureInfo.InvariantCulture);
            _txtIcon.Text = act?.Icon ?? "";
            _txtRepeat.Text = act == null ? "" : act.ActionRepeatCount.ToString();
            // Stored as a fraction and shown as a whole percent, so 0.85 shows as 85 and 0.856
            // shows as 86.
            _txtVolume.Text = act == null ? "" : Math.Round(act.Volume * 100).ToString(CultureInfo.InvariantCulture);
        }

        private void SaveSelectedAction()
        {
            var act = SelectedAction;
            if (act == null)
            {
                ShowNotification("Select an action first, or add a new one.", false);
                return;
            }

            double delay, volumePercent;
            int repeats;
            // All three checks must pass before any field is written, so a bad entry leaves the
            // action untouched. Volume must lie between 0 and 100 inclusive, while delay and
            // repeats only need to be zero or more.
            if (!double.TryParse(_txtDelay.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out delay) || delay < 0 ||
                !int.TryParse(_txtRepeat.Text, out repeats) || repeats < 0 ||
                !double.TryParse(_txtVolume.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out volumePercent) || volumePercent < 0 || volumePercent > 100)
            {
                ShowNotification("Delay and repeats must be 0 or more, and volume between 0 and 100.", false);
                return;
            }

            // A blank name becomes Custom Action. The audio path is trimmed but not checked, so
            // Save accepts a path that Preview cannot find.
            act.Name = string.IsNullOrWhiteSpace(_txtName.Text) ? "Custom Action" : _txtName.Text.Trim();
            act.AudioFilePath = _txtAudioPath.Text.Trim();
            // An unknown sequence already stored is kept when nothing is picked.
            if (_cmbSequence.SelectedItem is ComboBoxItem seq) act.BellSequence = (string)seq.Tag;
            act.DelaySeconds = delay;
            // Uses the same ScheduleEvent.SanitizeIcon call as the list, so the stored icon is
            // exactly what the list shows.
            act.Icon = ScheduleEvent.SanitizeIcon(_txtIcon.Text);
            act.ActionRepeatCount = repeats;
            // Converts the percent back to a fraction, so 85 becomes 0.85.
            act.Volume = volumePercent / 100.0;

            // Saved before the rebuild. RefreshList(act) then reselects the same object, which
            // reloads the editor fields from it.
            _config.Save();
            RefreshList(act);
            ShowNotification("✓ Saved '" + act.Name + "'.", true);
        }

        private void DeleteSelectedAction()
        {
            var act = SelectedAction;
            // With nothing selected, Delete does nothing and shows no message.
            if (act == null) return;
            if (MessageBox.Show(string.Format("Delete the custom action '{0}'? Events that use it will do nothing.", act.Name),
                "Delete Custom Action", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Removed by reference from the active mode's list. Schedule events are not touched
            // and keep the removed Id as their action type.
            _config.CustomActions.Remove(act);
            _config.Save();
            RefreshList(null);
            // act still references the removed object, so its name is available for the message.
            ShowNotification("Deleted '" + act.Name + "'.", true);
        }

        /// <summary>
        /// Plays the audio file in the editor through the AudioManager, found as the scheduler finds
        /// it: a rooted path, a path under the program folder, or the bare name in an Audio folder.
        /// </summary>
        private void PreviewAudio()
        {
            string path = _txtAudioPath.Text.Trim();
            string found = null;
            if (path.Length > 0)
            {
                // The first candidate is the path as typed when it is rooted, and otherwise the
                // path under the program folder. For example, Audio\PreSchool\Pre_Gatha.mp3
                // becomes <program folder>\Audio\PreSchool\Pre_Gatha.mp3.
                var candidates = new List<string> { Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path) };
                // Next, only the bare file name is tried in each listed Audio subfolder, in this
                // fixed order.
                foreach (string sub in new[] { "StandardSchool", "PreSchool", "EndGatha", "MorningGatha", "MorningSongs", "Bell" })
                    candidates.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", sub, Path.GetFileName(path)));
                // Find returns the first candidate that exists, or null when none does. A blank
                // path skips the search entirely and also leaves found null.
                found = candidates.Find(File.Exists);
            }

            if (found == null)
            {
                ShowNotification("Audio file not found: " + path, false);
                return;
            }
            // Plays the path resolved from the text box, not the saved AudioFilePath, so unsaved
            // edits can be previewed.
            _audioManager.PlayCustomTrack(found, "Preview: " + _txtName.Text);
            _previewStarted = true;
            ShowNotification("▶ Previewing: " + Path.GetFileName(found), true);
        }

        private void ShowNotification(string msg, bool isSuccess)
        {
            // Each call replaces the previous message, then colours it green on success or red on
            // failure over a translucent tint.
            _txtNotification.Text = msg;
            _txtNotification.Foreground = new SolidColorBrush(isSuccess ? Color.FromRgb(52, 211, 153) : Color.FromRgb(248, 113, 113));
            _txtNotification.Background = new SolidColorBrush(isSuccess ? Color.FromArgb(40, 16, 185, 129) : Color.FromArgb(40, 239, 68, 68));
            _txtNotification.Visibility = Visibility.Visible;
        }
    }
}
