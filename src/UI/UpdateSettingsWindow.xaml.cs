/*
 * Shows the running version and lets the user start a forced update check or turn automatic checks
 * on or off, all through UpdateChecker. A found update opens UpdateNotificationWindow as a modal
 * child; otherwise the status line reports that the app is up to date.
 */
using System;
using System.Windows;
using RalviLia.UI.Localization;
using RalviLia.Services;

namespace RalviLia.UI
{
    public partial class UpdateSettingsWindow : System.Windows.Window
    {
        public UpdateSettingsWindow()
        {
            InitializeComponent();

            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            TxtVersion.Text = LocalizationManager.Get("Common_Version") + " " +
                (ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "?.?.?");

            // The checkbox means "disabled", so it starts from the inverse of what
            // SetAutoCheckEnabled receives.
            ChkDisableAutoCheck.IsChecked = UpdateChecker.IsAutoCheckDisabled;
        }

        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            BtnCheckUpdate.IsEnabled = false;
            TxtStatus.Text = LocalizationManager.Get("UpdateSettings_Checking");

            // The button stays disabled across the await, so repeated clicks cannot start parallel
            // checks.
            var info = await UpdateChecker.CheckAsync(force: true);

            BtnCheckUpdate.IsEnabled = true;

            if (info != null)
            {
                var notif = new UpdateNotificationWindow(info) { Owner = this };
                // ShowDialog blocks until the notification closes, so the done status appears only
                // afterwards.
                notif.ShowDialog();
                TxtStatus.Text = LocalizationManager.Get("UpdateSettings_CheckDone");
            }
            else
            {
                TxtStatus.Text = LocalizationManager.Get("UpdateSettings_UpToDate");
            }
        }

        private void ChkDisableAutoCheck_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as unchecked, which passes true and leaves auto-check
            // enabled.
            UpdateChecker.SetAutoCheckEnabled(!(ChkDisableAutoCheck.IsChecked == true));
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
