/*
 * Builds the About dialog. On construction it fills the version label, the contact button, the
 * telemetry checkbox and the language button, then tries to load a cover image from disk. Button
 * handlers open the mail client or the privacy page through the shell, run an update check, switch
 * telemetry and toggle the interface language. Label text is read from LocalizationManager on each
 * refresh, so a language toggle re-reads both the language and telemetry labels. Image loading and
 * shell launches swallow any exception and leave the dialog as it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using RalviLia.UI.Localization;

namespace RalviLia.UI;

public partial class AboutWindow : System.Windows.Window
{
    private const string ContactEmail = "contato@fabricante.example";

    public AboutWindow()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        var versionText = version is null
            ? "1.0.0"
            : $"{version.Major}.{version.Minor}.{version.Build}";
        TxtVersion.Text = LocalizationManager.Get("Common_Version") + " " + versionText;
        BtnEmail.Content = ContactEmail;

        // Telemetria (opção visível ao usuário).
        ChkTelemetry.IsChecked = RalviLia.Services.TelemetryService.IsEnabled;
        // Both labels are drawn from the stored telemetry and language state, not from the
        // checkbox itself.
        RefreshTelemetryLabel();
        RefreshLangLabel();

        LoadCoverImage();
    }

    private void OnChromeClose(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Carrega a capa do arquivo externo <c>about-cover.png</c> ao lado do
    /// RalviLia.dll. Permite trocar a imagem sem rebuild — basta atualizar o
    /// PNG na pasta. Se o arquivo não existir, mantém o placeholder vazio
    /// sem quebrar o diálogo.
    /// </summary>
    private void LoadCoverImage()
    {
        try
        {
            // The image is looked up beside the loaded assembly, and a null directory or an absent
            // file returns early with the placeholder untouched.
            var dllDir = Path.GetDirectoryName(typeof(AboutWindow).Assembly.Location);
            if (dllDir is null) return;
            var coverPath = Path.Combine(dllDir, "about-cover.png");
            if (!File.Exists(coverPath)) return;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(coverPath, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the PNG is not kept open and can be
            // replaced on disk; Freeze then makes the bitmap immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            CoverImage.Source = bitmap;
        }
        catch
        {
            // Sem capa => mantém o placeholder.
        }
    }

    private void BtnEmail_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo($"mailto:{ContactEmail}") { UseShellExecute = true });
        }
        catch
        {
            // Sem cliente de email instalado — ignora silenciosamente.
        }
    }

    private async void BtnUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button stays disabled while the check is awaited, so repeated clicks cannot start
        // overlapping checks, and it is re-enabled once the check returns.
        BtnUpdate.IsEnabled = false;
        BtnUpdate.Content = LocalizationManager.Get("About_Checking");

        var info = await RalviLia.Services.UpdateChecker.CheckAsync(true);

        BtnUpdate.IsEnabled = true;
        BtnUpdate.Content = LocalizationManager.Get("About_CheckDone");

        // A null result is treated as up to date; any other result opens a modal notice owned by
        // this window.
        if (info is not null)
        {
            // Há nova versão — mostra aviso.
            var notif = new UpdateNotificationWindow(info) { Owner = this };
            notif.ShowDialog();
        }
        else
        {
            MessageBox.Show(LocalizationManager.Get("About_UpToDate"),
                LocalizationManager.Get("About_UpToDateTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private void ChkTelemetry_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Anything but true, including a null indeterminate state, turns telemetry off.
        RalviLia.Services.TelemetryService.SetEnabled(ChkTelemetry.IsChecked == true);
        RefreshTelemetryLabel();
    }

    private void RefreshTelemetryLabel()
    {
        ChkTelemetry.Content = LocalizationManager.Get(
            RalviLia.Services.TelemetryService.IsEnabled ? "Telemetry_On" : "Telemetry_Off");
    }

    private void RefreshLangLabel()
    {
        // Every language other than "pt-BR" is labelled as English.
        var lang = LocalizationManager.CurrentLanguage == "pt-BR" ? "Português (BR)" : "English";
        // The localized text is a format template with the language name placed in slot {0}.
        BtnLang.Content = string.Format(LocalizationManager.Get("About_BtnLang"), lang);
    }

    private void BtnLang_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LocalizationManager.Toggle();
        // Both labels are refreshed after the toggle because their text now comes from the newly
        // selected language.
        RefreshLangLabel();
        RefreshTelemetryLabel();
        MessageBox.Show(LocalizationManager.Get("About_LangChanged"), "RalviLia",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnPrivacy_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://produto.example/privacidade") { UseShellExecute = true }); } catch { }
    }

    private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}
