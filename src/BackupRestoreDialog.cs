/*
 * Builds a fixed-size window with an export card and a restore card, and hands the actual zip work
 * to BackupRestoreManager. Export asks for a target path, passes whether the audio checkbox is
 * ticked, and reports the file count it gets back. Restore asks for a source file and then a
 * confirmation, and runs the import. Only when the import returns without throwing does it call
 * _onRestored and then _log. Both paths report their outcome through the single notification line
 * at the top, which stays hidden until the first message is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SchoolBellSystem
{
    /// <summary>
    /// Exports the settings (and optionally the audio files) to a .zip and restores them from one,
    /// through BackupRestoreManager. It works on the files only: after a restore, _onRestored
    /// reloads the program's settings at once.
    /// </summary>
    public class BackupRestoreDialog : Window
    {
        /// <summary>
        /// Invoked only after an import has returned without throwing, and before logging. The
        /// dialog itself never reads or writes a BellConfig.
        /// </summary>
        private Action _onRestored;
        /// <summary>
        /// Receives one line per successful export or restore. Failures go only to the notification
        /// line, never to this log.
        /// </summary>
        private Action<string> _log;

        private CheckBox _chkIncludeAudio;
        private TextBlock _txtNotification;

        /// <summary>
        /// Both delegates are called directly on the success paths, so callers must pass non-null
        /// delegates.
        /// </summary>
        public BackupRestoreDialog(Action onRestored, Action<string> log)
        {
            _onRestored = onRestored;
            _log = log;

            Title = "Backup & Restore";
            Width = 560;
            Height = 440;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)); // Slate dark #0f172a
            Foreground = Brushes.White;
            ResizeMode = ResizeMode.NoResize;

            BuildUI();
        }

        /// <summary>
        /// Stacks a bold caption, a wrapping description and the given body inside a rounded,
        /// padded card. The 14-unit bottom margin spaces consecutive cards in the main stack.
        /// </summary>
        private static Border CreateSection(string caption, string text, UIElement body)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = caption, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)) });
            sp.Children.Add(new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) });
            sp.Children.Add(body);
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)), // Slate #1e293b
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)), // Slate #334155
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14),
                Child = sp
            };
        }

        /// <summary>
        /// Builds the content top to bottom: title, hidden notification line, export card, restore
        /// card, and a right-aligned Close button. _txtNotification is created here, so
        /// ShowNotification can only run after BuildUI, which the constructor guarantees.
        /// </summary>
        private void BuildUI()
        {
            var mainStack = new StackPanel { Margin = new Thickness(22) };
            mainStack.Children.Add(new TextBlock { Text = "💾 BACKUP & RESTORE", FontSize = 17, FontWeight = FontWeights.Bold });
            _txtNotification = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 8, 0, 6), Visibility = Visibility.Collapsed };
            mainStack.Children.Add(_txtNotification);

            // Export
            var exportStack = new StackPanel();
            // Ticked by default, so an export includes audio unless the user opts out. It is read
            // only at the moment Export runs.
            _chkIncludeAudio = new CheckBox { Content = "Include audio files (bells, announcements, songs, gathas)", Foreground = Brushes.White, IsChecked = true, Margin = new Thickness(0, 0, 0, 10) };
            exportStack.Children.Add(_chkIncludeAudio);
            var btnExport = BellToneManagerDialog.CreateRowButton("💾 Export Backup...", Color.FromRgb(2, 132, 199));
            btnExport.Click += (s, e) => ExportBackup();
            exportStack.Children.Add(btnExport);
            mainStack.Children.Add(CreateSection("EXPORT", "Save the schedules, settings and holidays to a .zip file.", exportStack));

            // Import
            var btnImport = BellToneManagerDialog.CreateRowButton("📂 Restore From Backup...", Color.FromRgb(217, 119, 6));
            btnImport.Click += (s, e) => ImportBackup();
            mainStack.Children.Add(CreateSection("RESTORE", "Replace the current settings (and audio files in the backup) with a .zip made by Export.", btnImport));

            var btnClose = BellToneManagerDialog.CreateRowButton("Close", Color.FromRgb(71, 85, 105), 90);
            btnClose.HorizontalAlignment = HorizontalAlignment.Right;
            btnClose.Click += (s, e) => this.Close();
            mainStack.Children.Add(btnClose);

            this.Content = mainStack;
        }

        private void ExportBackup()
        {
            // The suggested file name carries today's date in yyyy-MM-dd form, so exports made on
            // different days do not collide by default.
            var sfd = new SaveFileDialog
            {
                Filter = "Backup ZIP (*.zip)|*.zip",
                FileName = "SchoolBellBackup_" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip"
            };
            // ShowDialog returns a nullable bool. Anything but true (cancel or a closed dialog)
            // ends the export with no message.
            if (sfd.ShowDialog(this) != true) return;

            try
            {
                int count;
                // The == true comparison turns a null or indeterminate IsChecked into false. count
                // is filled in by the manager and reported unchanged.
                BackupRestoreManager.ExportBackup(sfd.FileName, _chkIncludeAudio.IsChecked == true, out count);
                _log(string.Format("💾 Backup exported: {0} files to {1}", count, sfd.FileName));
                ShowNotification(string.Format("✓ Backup saved ({0} files): {1}", count, sfd.FileName), true);
            }
            catch (Exception ex)
            {
                // A failure is shown with the exception text but is not sent to _log.
                ShowNotification("Backup failed: " + ex.Message, false);
            }
        }

        private void ImportBackup()
        {
            var ofd = new OpenFileDialog { Filter = "Backup ZIP (*.zip)|*.zip" };
            if (ofd.ShowDialog(this) != true) return;
            // The confirmation comes after the file is picked, so cancelling either step leaves
            // the current settings and audio untouched.
            if (MessageBox.Show("Restoring replaces the current settings and schedules with the backup, and overwrites audio files of the same name. Continue?",
                "Restore Backup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // Declared outside the try so the success steps after it can use the value the import
            // filled in.
            int count;
            try
            {
                // Only the import is guarded. A failure shows its message and returns early, so
                // _onRestored never runs after a failed import.
                BackupRestoreManager.ImportBackup(ofd.FileName, out count);
            }
            catch (Exception ex)
            {
                ShowNotification("Restore failed: " + ex.Message, false);
                return;
            }
            // The program reloads the restored file before anything can save the old settings over it.
            _onRestored();
            // The log line and the success message follow the reload, so they appear only after
            // _onRestored has returned.
            _log(string.Format("♻ Backup restored: {0} files from {1}", count, ofd.FileName));
            ShowNotification(string.Format("✓ Backup restored ({0} files).", count), true);
        }

        /// <summary>
        /// Reuses one TextBlock. Each call replaces the previous text and colours it green on
        /// success or red on failure, over a translucent tint of a similar hue (alpha 40 of 255).
        /// </summary>
        private void ShowNotification(string msg, bool isSuccess)
        {
            _txtNotification.Text = msg;
            _txtNotification.Foreground = new SolidColorBrush(isSuccess ? Color.FromRgb(52, 211, 153) : Color.FromRgb(248, 113, 113));
            _txtNotification.Background = new SolidColorBrush(isSuccess ? Color.FromArgb(40, 16, 185, 129) : Color.FromArgb(40, 239, 68, 68));
            _txtNotification.Visibility = Visibility.Visible;
        }
    }
}
