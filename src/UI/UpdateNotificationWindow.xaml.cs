/*
 * Shows a dialog about an available update, filled from an UpdateInfo: a localized title with the
 * new version, the release notes (or fallback text naming the running version), and the SHA-256
 * hash when one is given. The download button hands the URL to the shell only when it parses as an
 * absolute https URI, then closes the window either way. The copy button puts the upper-cased hash
 * on the clipboard and swaps its own label for two seconds.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalviLia.UI.Localization;
using RalviLia.Services;

namespace RalviLia.UI
{
    public partial class UpdateNotificationWindow : System.Windows.Window
    {
        private readonly string _downloadUrl;
        private readonly string _sha256;

        public UpdateNotificationWindow(UpdateInfo info)
        {
            InitializeComponent();

            _downloadUrl = info.DownloadUrl;
            _sha256 = info.Sha256;

            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string currentVer = current != null
                ? $"{current.Major}.{current.Minor}.{current.Build}"
                : "atual";

            // The localized text is used as a format string, and info.Version fills its first
            // placeholder.
            TxtTitle.Text = string.Format(
                LocalizationManager.Get("Update_NewVersion"),
                info.Version);

            TxtNotes.Text = !string.IsNullOrWhiteSpace(info.ReleaseNotes)
                ? info.ReleaseNotes
                : string.Format(LocalizationManager.Get("Update_FallbackNotes"), currentVer);

            // With no hash, the hash panel keeps whatever visibility the XAML gives it.
            if (!string.IsNullOrWhiteSpace(_sha256))
            {
                TxtHash.Text = _sha256.ToUpperInvariant();
                HashPanel.Visibility = Visibility.Visible;
            }
        }

        private void OnChromeClose(object sender, RoutedEventArgs e) => Close();

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A URL that fails to parse, or uses any scheme other than https, is not opened,
                // but the window still closes below.
                if (Uri.TryCreate(_downloadUrl, UriKind.Absolute, out var uri)
                    && string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo(_downloadUrl) { UseShellExecute = true });
                }
            }
            catch { }
            Close();
        }

        private void BtnCopyHash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception here, including from the clipboard, is swallowed by the empty
                // catch, and the button label is left unchanged.
                Clipboard.SetText(_sha256.ToUpperInvariant());

                // Visual feedback: muda label. Volta depois de 2 s.
                if (sender is Button btn)
                {
                    var original = btn.Content;
                    btn.Content = LocalizationManager.Get("Update_HashCopied");
                    // Disabling the button keeps repeated clicks from starting overlapping timers
                    // that could restore the wrong label.
                    btn.IsEnabled = false;

                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    timer.Tick += (_, _) =>
                    {
                        btn.Content = original;
                        btn.IsEnabled = true;
                        // Stopping inside the tick makes the timer fire only once.
                        timer.Stop();
                    };
                    timer.Start();
                }
            }
            catch { }
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e) => Close();
    }
}
