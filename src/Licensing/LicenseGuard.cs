using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Autodesk.AutoCAD.EditorInput;
using RalviLia.Models;
using RalviLia.Services;
using RalviLia.UI;

namespace RalviLia.Licensing;

/// <summary>
/// Portão de licença das exportações, listas, IFC e AWP. The decision rests only on the members of
/// <see cref="LicenseService.Current"/>; nothing here grants a session the server didn't.
/// </summary>
public static class LicenseGuard
{
    internal enum Requirement { Any, Awp, AssemblyExport }

    /// <summary>An active paid plan or a running trial.</summary>
    public static bool Check(Editor? ed) => Gate(ed, Requirement.Any);

    /// <summary>That, and the Industrial plan.</summary>
    public static bool CheckAwp(Editor? ed) => Gate(ed, Requirement.Awp);

    /// <summary>That, and a plan with assembly export (BIM, Industrial).</summary>
    public static bool CheckAssemblyExport(Editor? ed) => Gate(ed, Requirement.AssemblyExport);

    /// <summary>Abre a janela de Login (não força verificação), modal sobre a janela do host.</summary>
    public static void TriggerLogin()
    {
        var win = new LoginWindow();
        SetHostOwner(win);
        win.ShowDialog();
    }

    /// <summary>Null when the session allows it, else why not (pt-BR, for the editor).</summary>
    internal static string? Refusal(LicenseSession s, Requirement req)
    {
        if (!s.IsActive)
        {
            return s.Status switch
            {
                LicenseSessionStatus.NotLoggedIn =>
                    "RalviLia: nenhuma licença ativa. Use STEELXLOGIN para entrar com sua conta.",
                LicenseSessionStatus.Inactive =>
                    "RalviLia: sua assinatura não está ativa.",
                LicenseSessionStatus.Error =>
                    "RalviLia: não foi possível validar sua licença com o servidor.",
                LicenseSessionStatus.Trial when s.ServerConfirmed =>
                    "RalviLia: seu trial encerrou.",
                _ =>
                    "RalviLia: licença ainda não validada pelo servidor.",
            };
        }
        if (req == Requirement.Awp && !s.CanSeeAwpInProps)
            return "RalviLia: os comandos AWP exigem o plano Industrial.";
        if (req == Requirement.AssemblyExport && !s.CanExportAssembly)
            return "RalviLia: a exportação por subconjunto exige o plano BIM ou Industrial.";
        return null;
    }

    private static bool Gate(Editor? ed, Requirement req)
    {
        var reason = Refusal(LicenseService.Current, req);
        if (reason == null) return true;

        // Nobody signed in: the welcome choice (trial or sign-in), then the decision is asked again.
        if (LicenseService.Current.Status == LicenseSessionStatus.NotLoggedIn)
        {
            OfferWelcome(ed);
            reason = Refusal(LicenseService.Current, req);
            if (reason == null) return true;
        }

        ed?.WriteMessage("\n" + reason + "\n");
        return false;
    }

    private static void OfferWelcome(Editor? ed)
    {
        var welcome = new WelcomeChoiceWindow();
        SetHostOwner(welcome);
        welcome.ShowDialog();

        if (welcome.Choice == WelcomeUserChoice.Login)
        {
            TriggerLogin();
        }
        else
        {
            // Blocking here is safe: StartTrialAsync awaits with ConfigureAwait(false) throughout.
            var (ok, reason) = LicenseService.StartTrialAsync().GetAwaiter().GetResult();
            if (ok)
                RibbonLoader.UpdateDynamicButtons();
            else
                ed?.WriteMessage("\nRalviLia: não foi possível iniciar o trial" +
                                 (reason == "timeout" ? " (tempo esgotado)." : ".") + "\n");
        }

        if (!TelemetryService.HasDecided)
        {
            var consent = new TelemetryConsentWindow();
            SetHostOwner(consent);
            consent.ShowDialog();
            TelemetryService.SetEnabled(consent.Accepted);
        }
    }

    private static void SetHostOwner(Window win)
    {
        // Owning the dialog by the host main window keeps it modal over the CAD window.
        new WindowInteropHelper(win).Owner = Process.GetCurrentProcess().MainWindowHandle;
    }
}
