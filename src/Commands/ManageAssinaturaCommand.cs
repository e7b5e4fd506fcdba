/*
 * Registers the STEELXMANAGEASSINATURA command. It asks for confirmation in an OK/Cancel box and
 * then passes the portal address to the operating system shell, so the default browser opens it.
 */
using System.Diagnostics;
using System.Windows;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace RalviLia.Commands
{
    /// <summary>
    /// Abre o portal de gestão de assinatura do Stripe no browser padrão.
    /// </summary>
    public class ManageAssinaturaCommand
    {
        private const string StripePortalUrl =
            "https://billing.stripe.com/p/login/YOUR_PORTAL_ID";

        [CommandMethod("STEELXMANAGEASSINATURA")]
        public void ManageAssinatura()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing the command returns before showing any box.
            if (doc == null) return;

            var r = MessageBox.Show(
                "Você será redirecionado ao portal de clientes para gerenciar sua assinatura.",
                "RalviLia — Gerenciar Assinatura",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Information);

            // Cancel, or closing the box, ends the command without launching anything.
            if (r != MessageBoxResult.OK) return;

            try
            {
                // UseShellExecute must be true so the shell resolves the address as a URL rather
                // than trying to run it as an executable.
                Process.Start(new ProcessStartInfo(StripePortalUrl)
                    { UseShellExecute = true });
            }
            catch { /* falha silenciosa se não conseguir abrir browser */ }
        }
    }
}
