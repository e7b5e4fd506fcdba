/*
 * Takes an email from the user, checks its shape, sends it to LicenseService.LoginAsync and shows
 * the outcome in a status line whose color depends on the result. On opening, the window shows a
 * banner with the remaining trial days when the current session is a trial. On success it
 * refreshes the ribbon buttons, sets IsLoggedIn, waits one second and closes. On failure the
 * reason string picks the message, and a session conflict reveals a second button that retries the
 * login with force set to true.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using RalviLia.Models;
using RalviLia.UI;
using RalviLia.UI.Localization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RalviLia.Licensing
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Only set to true after a successful login, so the caller can read it once the window has
        /// closed.
        /// </summary>
        public bool IsLoggedIn { get; private set; } = false;
        private const string UrlPlans = "https://www.product-plans.example";

        private static readonly Regex EmailRegex =
            new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>
        /// The brush is looked up by resource key on every access; TryFindResource returns null for
        /// a missing key, so the literal color is used instead.
        /// </summary>
        private SolidColorBrush StatusGreen  => (SolidColorBrush)TryFindResource("Ok")        ?? new SolidColorBrush(Color.FromRgb(0x7F, 0xB9, 0x8A));
        private SolidColorBrush StatusOrange => (SolidColorBrush)TryFindResource("Warn")      ?? new SolidColorBrush(Color.FromRgb(0xD4, 0xA6, 0x4A));
        private SolidColorBrush StatusRed    => (SolidColorBrush)TryFindResource("Danger")    ?? new SolidColorBrush(Color.FromRgb(0xC6, 0x60, 0x60));
        private SolidColorBrush StatusGray   => (SolidColorBrush)TryFindResource("TextMute")  ?? new SolidColorBrush(Color.FromRgb(0x70, 0x74, 0x7A));

        public LoginWindow()
        {
            InitializeComponent();
            TxtEmail.Focus();
            ShowTrialBannerIfActive();
        }

        private void ShowTrialBannerIfActive()
        {
            var session = LicenseService.Current;
            if (session.Status != LicenseSessionStatus.Trial) return;

            if (session.TrialEndsAt.HasValue)
            {
                // The cast truncates, so 2.7 days left shows 2; an expired trial is clamped to 0
                // and, like anything under one day, leaves the banner hidden.
                var days = (int)Math.Max(0, (session.TrialEndsAt.Value - DateTime.UtcNow).TotalDays);
                if (days <= 0) return;
                TxtTrialBanner.Text = string.Format(LocalizationManager.Get("Login_TrialBannerActive"), days);
                TxtTrialBanner.Visibility = Visibility.Visible;
            }
        }

        private void OnChromeClose(object sender, RoutedEventArgs e) => Close();

        // --- Acciones ---

        private async void BtnLogin_Click(object sender, RoutedEventArgs e) => await TryLogin(force: false);

        /// <summary>
        /// The force button is only made visible after a session_conflict result.
        /// </summary>
        private async void BtnForce_Click(object sender, RoutedEventArgs e) => await TryLogin(force: true);

        private async Task TryLogin(bool force)
        {
            // A null Text gives null here, which the next check rejects.
            string email = TxtEmail.Text?.Trim();
            if (string.IsNullOrEmpty(email) || !EmailRegex.IsMatch(email))
            {
                SetStatus(LocalizationManager.Get("Login_InvalidEmail"), StatusOrange);
                TxtEmail.Focus();
                return;
            }

            // Disabling the login button and the field, and collapsing the force button, stops a
            // second request starting while this one runs.
            SetBusy(true);
            var verifying = LocalizationManager.Get("Login_Verifying");

            SetStatus(verifying, StatusGray);
            BtnForce.Visibility = Visibility.Collapsed;

            var (ok, reason, conflict) = await LicenseService.LoginAsync(email, force);

            // Input is enabled again before branching, so after a failure the user can edit the
            // email and retry.
            SetBusy(false);

            if (ok)
            {
                var session = LicenseService.Current;
                SetStatus(string.Format(LocalizationManager.Get("Login_Welcome"), session.TierDisplayName), StatusGreen);
                RibbonLoader.UpdateDynamicButtons();

                // The flag is set before the pause, so the login counts as successful even if the
                // window is closed during the delay.
                IsLoggedIn = true;
                // The one-second pause keeps the welcome message visible before the window closes.
                await Task.Delay(1000);
                Close();
            }
            else
            {
                switch (reason)
                {
                    // Both reasons share one message.
                    case "no_license":
                    case "invalid_credentials":
                        SetStatus(LocalizationManager.Get("Login_NoLicense"), StatusRed);
                        break;
                    case "inactive":
                        SetStatus(LocalizationManager.Get("Login_Inactive"), StatusRed);
                        break;
                    case "session_conflict":
                        SetStatus(LocalizationManager.Get("Login_SessionConflict"), StatusOrange);
                        BtnForce.Visibility = Visibility.Visible;
                        break;
                    case "timeout":
                        SetStatus(LocalizationManager.Get("Login_Timeout"), StatusOrange);
                        break;
                    // Any other reason, including null, falls here.
                    default:
                        SetStatus(LocalizationManager.Get("Login_GenericError"), StatusRed);
                        break;
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnViewPlans_Click(object sender, RoutedEventArgs e) => OpenUrl(UrlPlans);

        private static void OpenUrl(string url)
        {
            // UseShellExecute lets the OS open the URL with its default handler; any failure is
            // swallowed and the window stays open.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* nada crítico */ }
        }

        private void SetBusy(bool busy)
        {
            BtnLogin.IsEnabled = !busy;
            TxtEmail.IsEnabled = !busy;
        }

        private void SetStatus(string msg, SolidColorBrush color)
        {
            TxtStatus.Text = msg;
            TxtStatus.Foreground = color;
        }
    }
}
