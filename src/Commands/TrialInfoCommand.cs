/*
 * Shows the trial days left in the current license session in a message box and, on OK, opens the
 * product site through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using RalviLia.Licensing;
using RalviLia.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RalviLia.Commands;

public class TrialInfoCommand
{
    const string SiteUrl = "https://product-site.example";

    [CommandMethod("STEELXTRIALINFO")]
    public void TrialInfo()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        var data = LicenseService.Current;
        // Whole days, truncated and floored at zero: 3.7 days gives 3, while a past end date or no
        // end date gives 0 and the ended-trial text.
        int daysLeft = data.TrialEndsAt.HasValue
            ? Math.Max(0, (int)(data.TrialEndsAt.Value - DateTime.UtcNow).TotalDays)
            : 0;

        string msg;
        if (daysLeft > 0)
        {
            msg = $"Seu trial termina em {daysLeft} dia(s).\n\n" +
                  $"Deseja assinar o RalviLia? Acesse {SiteUrl} para escolher seu plano.";
        }
        else
        {
            msg = $"Seu trial encerrou. Acesse {SiteUrl} para continuar usando o RalviLia.";
        }

        var result = System.Windows.MessageBox.Show(
            msg,
            "RalviLia — Informações do Trial",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Information);

        // Cancel, or closing the box, skips opening the site.
        if (result != MessageBoxResult.OK)
            return;

        try
        {
            Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true });
        }
        catch
        {
            // Falha silenciosa — usuário navega manualmente.
        }
    }
}
