/*
 * Handles the main window's tool actions: turning off the scheduled auto-shutdown, changing its
 * delay, opening the audio folder, the config file, the mobile portal, the help window, and
 * clearing the log. Settings changes write to the shared _config, save it at once and then add a
 * log entry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SchoolBellSystem
{
    public partial class MainWindow : Window
    {
        private void DisableScheduledShutdown_Click(object sender, RoutedEventArgs e)
        {
            _config.AutoShutdownAfterDismissal = false;
            // The pending shutdown time is cleared along with the flag, before the save and the
            // banner refresh.
            _scheduledShutdownAt = null;
            _config.Save();
            RefreshAlertBanners();
            AddLog("Scheduled Auto-Shutdown disabled.");
        }

        private void CmbShutdownDelay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem selectedItem = _cmbShutdownDelay.SelectedItem as ComboBoxItem;
            // If nothing is selected or the item's Tag is not an int, nothing is changed or saved.
            if (selectedItem != null && selectedItem.Tag is int)
            {
                _config.AutoShutdownDelayMinutes = (int)selectedItem.Tag;
                _config.Save();
                AddLog(string.Format("Auto-Shutdown delay updated to {0} minutes after dismissal.", _config.AutoShutdownDelayMinutes));
            }
        }

        private static void OpenAudioFolder_Click(object sender, RoutedEventArgs e)
        {
            string audioPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio");
            // Creating the folder first lets Explorer open it even before any audio has been
            // added.
            if (!Directory.Exists(audioPath)) Directory.CreateDirectory(audioPath);
            Process.Start("explorer.exe", audioPath);
        }

        private static void OpenConfigFile_Click(object sender, RoutedEventArgs e)
        {
            string path = BellConfig.GetConfigFilePath();
            // If the config file does not exist yet, this click does nothing.
            if (File.Exists(path)) Process.Start("notepad.exe", path);
        }

        private void OpenMobilePortal_Click(object sender, RoutedEventArgs e)
        {
            OpenMobilePortalDialog();
        }

        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpGuideWindow help = new HelpGuideWindow();
            help.Owner = this;
            help.ShowDialog();
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            _logListBox.Items.Clear();
        }
    }
}
