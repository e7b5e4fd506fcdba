/*
 * Builds a custom AutoCAD ribbon tab whose buttons each send a fixed command string to the active
 * drawing through RibbonCommandHandler. It keeps static references to the subscription-panel
 * buttons so that UpdateDynamicButtons can later change their visibility and text from the current
 * license session. Load needs ComponentManager.Ribbon to exist, and it stops early when the ribbon
 * is missing or the tab id is already present, so calling it again adds no duplicate tab.
 * UpdateDynamicButtons runs at the end of Load and can run again later, but it changes nothing
 * while the button fields are still null. Both classes append timestamped lines to the same temp
 * log file and ignore write failures.
 */
using Autodesk.Windows;
using System;
using System.Windows.Input;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RalviLia.UI
{
    /// <summary>
    /// Carrega o Ribbon do RalviLia dentro do AutoCAD.
    /// </summary>
    internal static class RibbonLoader
    {
        /// <summary>
        /// Ribbon ids. TabId is the key Load uses to find an existing tab, so changing it would let
        /// a second copy of the tab be added next to one built under the old id.
        /// </summary>
        private const string TabId = "RALVILIA_ADDIN_TAB";
        private const string PanelId = "RALVILIA_ADDIN_PANEL";
        private const string ButtonId = "RALVILIA_EXPORT_BTN";
        private const string WizardBtnId = "RALVILIA_WIZARD_BTN";
        private const string AboutBtnId = "RALVILIA_ABOUT_BTN";
        private const string ListBtnId = "RALVILIA_LIST_BTN";
        private const string AwpPanelId = "RALVILIA_BIM_PANEL";
        private const string AwpBtnId = "RALVILIA_AWP_BTN";
        private const string IfcBtnId = "RALVILIA_IFC_BTN";
        private const string LogoutBtnId = "RALVILIA_LOGOUT_BTN";
        private const string LoginBtnId = "RALVILIA_LOGIN_BTN";
        private const string LangBtnId = "RALVILIA_LANG_BTN";
        private const string UpdateSettingsBtnId = "RALVILIA_UPDATESETTINGS_BTN";
        private const string CotarPanelId = "RALVILIA_COTAR_PANEL";
        private const string CotarBtnId = "RALVILIA_COTAR_BTN";
        private const string AssiPanelId = "RALVILIA_ASSINATURA_PANEL";
        private const string ManageBtnId = "RALVILIA_MANAGE_BTN";
        private const string TrialBtnId = "RALVILIA_TRIAL_BTN";

        /// <summary>
        /// Set only by Load and read by UpdateDynamicButtons. They stay null until Load has built
        /// the tab, and each null check in UpdateDynamicButtons relies on that.
        /// </summary>
        private static RibbonButton? _awpButton;
        private static RibbonButton? _logoutButton;
        private static RibbonButton? _loginButton;
        private static RibbonButton? _manageButton;
        private static RibbonButton? _trialButton;
        private static RibbonButton? _tierLabel;
        private static RibbonPanel? _assinaturaPanel;

        /// <summary>
        /// Same file name that RibbonCommandHandler.Execute builds on its own, so ribbon and
        /// command entries end up interleaved in one log.
        /// </summary>
        private static readonly string LogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RalviLia_init.log");
        private static void Log(string msg)
        {
            // Any IO error is swallowed, so logging can never break ribbon setup. Each entry is
            // one line with an HH:mm:ss timestamp and a [Ribbon] tag.
            try { System.IO.File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] [Ribbon] {msg}\n"); } catch { }
        }

        public static void Load()
        {
            try
            {
                // The ribbon can be null while AutoCAD is still starting. In that case nothing is
                // built and a later call to Load can retry.
                RibbonControl? ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    Log("Load() chamado mas ribbon=NULL — adiando.");
                    return;
                }

                // Runs before this method's first LocalizationManager.Get lookup. It also runs on
                // calls that then stop because the tab already exists.
                Localization.LocalizationManager.EnsureMerged();
                // Guard against building the tab twice when Load is called more than once.
                if (ribbon.FindTab(TabId) != null)
                {
                    Log("Load(): tab RALVILIA_ADDIN_TAB ja existe — nada a fazer.");
                    return;
                }

                Log("Load(): construindo tab RalviLia...");
                // IsActive = false adds the tab without switching the user to it.
                RibbonTab tab = new RibbonTab { Id = TabId, Title = "RalviLia", IsActive = false };
                
                // Painel Exportação
                RibbonPanel panel = new RibbonPanel
                {
                    Source = new RibbonPanelSource { Id = PanelId, Title = Localization.LocalizationManager.Get("Ribbon_PanelExport") }
                };
                
                // The large buttons get both a 32px LargeImage and a 16px Image built by
                // IconFactory. The string given to RibbonCommandHandler is the command typed into
                // the drawing on click.
                panel.Source.Items.Add(new RibbonButton
                {
                    Id = WizardBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnWizard"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonWand(32, IconFactory.TextHi),
                    Image = IconFactory.RibbonWand(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Large,
                    CommandHandler = new RibbonCommandHandler("STEELXEXPORTWIZARD"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnWizardTip")
                });
                // Separators only add visual gaps between the three export buttons.
                panel.Source.Items.Add(new RibbonSeparator());
                panel.Source.Items.Add(new RibbonButton
                {
                    Id = ButtonId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnExcel"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonFileSpreadsheet(32, IconFactory.TextHi),
                    Image = IconFactory.RibbonFileSpreadsheet(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Large,
                    CommandHandler = new RibbonCommandHandler("STEELXEXPORTEXCEL"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnExcelTip")
                });
                panel.Source.Items.Add(new RibbonSeparator());
                panel.Source.Items.Add(new RibbonButton
                {
                    Id = ListBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnLists"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonList(32, IconFactory.TextHi),
                    Image = IconFactory.RibbonList(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Large,
                    CommandHandler = new RibbonCommandHandler("STEELXLISTAS"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnListsTip")
                });
                // The export panel is added first, so it is the leftmost panel of the tab.
                tab.Panels.Add(panel);

                // Painel Configurações (Sobre e Atualizar configurações)
                RibbonPanel configPanel = new RibbonPanel
                {
                    Source = new RibbonPanelSource { Id = "RALVILIA_CONFIG_PANEL", Title = Localization.LocalizationManager.Get("Ribbon_PanelConfig") }
                };

                // A row panel with RibbonRowBreak items stacks the two standard-size buttons on
                // top of each other instead of side by side.
                Autodesk.Windows.RibbonRowPanel configRow = new Autodesk.Windows.RibbonRowPanel();
                
                configRow.Items.Add(new RibbonButton
                {
                    Id = AboutBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnAbout"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonInfo(16, IconFactory.TextMute),
                    Image = IconFactory.RibbonInfo(16, IconFactory.TextMute),
                    Size = RibbonItemSize.Standard,
                    CommandHandler = new RibbonCommandHandler("STEELXABOUT"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnAboutTip")
                });
                configRow.Items.Add(new Autodesk.Windows.RibbonRowBreak());
                configRow.Items.Add(new RibbonButton
                {
                    Id = UpdateSettingsBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnUpdateSettings"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonRefreshCw(16, IconFactory.TextMute),
                    Image = IconFactory.RibbonRefreshCw(16, IconFactory.TextMute),
                    Size = RibbonItemSize.Standard,
                    CommandHandler = new RibbonCommandHandler("STEELXUPDATESETTINGS"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnUpdateSettingsTip")
                });

                // configPanel is built here but only added to the tab after the Cotar panel, so it
                // appears fourth.
                configPanel.Source.Items.Add(configRow);

                // Painel BIM
                RibbonPanel awpPanel = new RibbonPanel
                {
                    Source = new RibbonPanelSource { Id = AwpPanelId, Title = Localization.LocalizationManager.Get("Ribbon_PanelBim") }
                };
                var awpBtn = new RibbonButton
                {
                    Id = AwpBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnAwp"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonPackage(32, IconFactory.TextHi),
                    Image = IconFactory.RibbonPackage(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Large,
                    CommandHandler = new RibbonCommandHandler("STEELXAWP"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnAwpTip")
                };
                // Kept in a static field so it can be reached after Load returns. It is the same
                // instance added to the panel below.
                _awpButton = awpBtn;
                var ifcBtn = new RibbonButton
                {
                    Id = IfcBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnIfc"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonIfc(32, IconFactory.TextHi),
                    Image = IconFactory.RibbonIfc(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Large,
                    CommandHandler = new RibbonCommandHandler("STEELXIFC"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnIfcTip")
                };
                awpPanel.Source.Items.Add(_awpButton);
                awpPanel.Source.Items.Add(new RibbonSeparator());
                awpPanel.Source.Items.Add(ifcBtn);
                tab.Panels.Add(awpPanel);

                // Painel Cotação Rápida
                RibbonPanel cotarPanel = new RibbonPanel
                {
                    Source = new RibbonPanelSource { Id = CotarPanelId, Title = Localization.LocalizationManager.Get("Ribbon_PanelCotar") }
                };
                // Both quote buttons use the same ruler icon and differ only in text, tooltip and
                // command.
                cotarPanel.Source.Items.Add(new RibbonButton
                {
                    Id = CotarBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnCotar"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonRuler(32, IconFactory.TextHi),
                    Image = IconFactory.RibbonRuler(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Large,
                    CommandHandler = new RibbonCommandHandler("STEELXCOTAR"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnCotarTip")
                });
                cotarPanel.Source.Items.Add(new RibbonButton
                {
                    Id = "RALVILIA_COTARINCLINADA_BTN",
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnCotarInclinada"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonRuler(32, IconFactory.TextHi),
                    Image = IconFactory.RibbonRuler(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Large,
                    CommandHandler = new RibbonCommandHandler("STEELXCOTARINCLINADA"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnCotarInclinadaTip")
                });
                tab.Panels.Add(cotarPanel);

                tab.Panels.Add(configPanel);

                // Painel Assinatura
                RibbonPanel assinaturaPanel = new RibbonPanel
                {
                    Source = new RibbonPanelSource { Id = AssiPanelId, Title = Localization.LocalizationManager.Get("Ribbon_PanelAssinatura") }
                };
                // Login starts visible and the other subscription items start hidden. The
                // UpdateDynamicButtons call at the end of Load then resets them from the license
                // session.
                _loginButton = new RibbonButton
                {
                    Id = LoginBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnLogin"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonInfo(16, IconFactory.TextHi),
                    Image = IconFactory.RibbonInfo(16, IconFactory.TextHi),
                    Size = RibbonItemSize.Standard,
                    IsVisible = true,
                    CommandHandler = new RibbonCommandHandler("STEELXLOGIN"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnLoginTip")
                };
                _logoutButton = new RibbonButton
                {
                    Id = LogoutBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnLogout"),
                    ShowText = true,
                    ShowImage = true,
                    LargeImage = IconFactory.RibbonInfo(16, IconFactory.TextMute),
                    Image = IconFactory.RibbonInfo(16, IconFactory.TextMute),
                    Size = RibbonItemSize.Standard,
                    IsVisible = false,
                    CommandHandler = new RibbonCommandHandler("STEELXLOGOUT"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnLogoutTip")
                };
                _manageButton = new RibbonButton
                {
                    Id = ManageBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnManageAssinatura"),
                    ShowText = true,
                    ShowImage = false,
                    Size = RibbonItemSize.Standard,
                    IsVisible = false,
                    CommandHandler = new RibbonCommandHandler("STEELXMANAGEASSINATURA"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnManageAssinaturaTip")
                };
                _trialButton = new RibbonButton
                {
                    Id = TrialBtnId,
                    Text = Localization.LocalizationManager.Get("Ribbon_BtnTrialDays"),
                    ShowText = true,
                    ShowImage = false,
                    Size = RibbonItemSize.Standard,
                    IsVisible = false,
                    CommandHandler = new RibbonCommandHandler("STEELXTRIALINFO"),
                    ToolTip = Localization.LocalizationManager.Get("Ribbon_BtnTrialDaysTip")
                };
                // A disabled button with no command handler, used only to show the tier name as
                // text. Its Text is filled in by UpdateDynamicButtons.
                _tierLabel = new RibbonButton
                {
                    Id = "RALVILIA_TIER_LABEL",
                    ShowText = true,
                    ShowImage = false,
                    Size = RibbonItemSize.Standard,
                    IsVisible = false,
                    IsEnabled = false
                };
                // Three rows: login and logout (only one is visible at a time), then manage and
                // trial, then the tier label.
                var signRow = new Autodesk.Windows.RibbonRowPanel();
                signRow.Items.Add(_loginButton);
                signRow.Items.Add(_logoutButton);
                signRow.Items.Add(new Autodesk.Windows.RibbonRowBreak());
                signRow.Items.Add(_manageButton);
                signRow.Items.Add(_trialButton);
                signRow.Items.Add(new Autodesk.Windows.RibbonRowBreak());
                signRow.Items.Add(_tierLabel);
                assinaturaPanel.Source.Items.Add(signRow);
                // Stored like the button fields so the panel can be reached after Load returns.
                _assinaturaPanel = assinaturaPanel;
                tab.Panels.Add(assinaturaPanel);

                // Adding the tab to the ribbon is the last step. If an exception is thrown
                // anywhere above, the tab is never added and the next Load call starts over.
                ribbon.Tabs.Add(tab);
                Log($"Load(): tabs adicionadas. Total de tabs: {ribbon.Tabs.Count}.");
                UpdateDynamicButtons();
            }
            catch (System.Exception ex)
            {
                // Only the exception type and message are logged. The ribbon is left as it was
                // before this tab was added.
                Log("Load() EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the current license session and shows or hides the subscription buttons. It can be
        /// called many times, and every call recomputes all flags from the session.
        /// </summary>
        public static void UpdateDynamicButtons()
        {
            try
            {
                var s = Licensing.LicenseService.Current;
                // Login is always the exact inverse of logout, so exactly one of the two is
                // visible.
                bool visibleLogout = s.ShowLogout;
                bool visibleLogin = !visibleLogout;
                // Logged in needs both an active session and a non-empty email. For example,
                // IsActive true with an empty Email hides Manage and the tier label.
                bool isLoggedIn = s.IsActive && !string.IsNullOrEmpty(s.Email);
                bool isTrial = s.Status == Models.LicenseSessionStatus.Trial;

                if (_logoutButton != null) _logoutButton.IsVisible = visibleLogout;
                if (_loginButton != null) _loginButton.IsVisible = visibleLogin;
                if (_manageButton != null) _manageButton.IsVisible = isLoggedIn;
                if (_trialButton != null)
                {
                    _trialButton.IsVisible = isTrial;
                    // If the trial has no end date, the button is shown but keeps whatever text it
                    // had before.
                    if (isTrial && s.TrialEndsAt.HasValue)
                    {
                        // The cast truncates the remaining days. For example, 3.7 days left gives
                        // 3, and an end date already in the past gives a negative value that
                        // Math.Max clamps to 0.
                        int daysLeft = Math.Max(0, (int)(s.TrialEndsAt.Value - DateTime.UtcNow).TotalDays);
                        // The localized Ribbon_BtnTrialDays text is used as the format string,
                        // with daysLeft as argument 0. The same key gives the button its initial
                        // unformatted text in Load.
                        _trialButton.Text = string.Format(Localization.LocalizationManager.Get("Ribbon_BtnTrialDays"), daysLeft);
                    }
                }
                if (_tierLabel != null)
                {
                    // The tier is shown only for a logged-in session with a known tier. When it is
                    // hidden, the old text is kept but not displayed.
                    bool showTier = isLoggedIn && s.Tier != Models.LicenseTier.Unknown;
                    _tierLabel.IsVisible = showTier;
                    if (showTier)
                    {
                        _tierLabel.Text = s.TierDisplayName;
                    }
                }
            }
            catch
            {
                /* silent — Ribbon update must never crash */
            }
        }
    }

    /// <summary>
    /// ICommand bound to every ribbon button. It forwards its fixed command name to AutoCAD's
    /// command line in the active document.
    /// </summary>
    internal class RibbonCommandHandler : ICommand
    {
        /// <summary>
        /// The command name without a trailing newline. Execute adds one when sending it.
        /// </summary>
        private readonly string _command;
        public RibbonCommandHandler(string command) => _command = command;
        /// <summary>
        /// Returns true for every parameter, so WPF treats the button as always executable.
        /// </summary>
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            // Null when no drawing is open. Execute then only logs "doc=NULL" and sends nothing.
            var doc = AcApp.DocumentManager?.MdiActiveDocument;
            try
            {
                string logPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RalviLia_init.log");
                // Logs every click together with whether a document was available, which helps
                // when a button seems to do nothing.
                System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] [Cmd] Execute({_command}): doc={(doc == null ? "NULL" : "OK")}\n");
            } catch { }
            // The appended newline submits the command as if Enter were pressed. The flags
            // activate the document, do not wrap up an inactive one, and do not echo the command.
            doc?.SendStringToExecute(_command + "\n", true, false, false);
        }
        public event EventHandler? CanExecuteChanged;
    }
}
