/*
 * Registers STEELXLOGIN, which does nothing without an active document and otherwise hands the
 * login flow to LicenseGuard.TriggerLogin.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using RalviLia.Licensing;

namespace RalviLia.Commands
{
    public class LoginCommand
    {
        /// <summary>Abre a janela de Login (não força verificação).</summary>
        [CommandMethod("STEELXLOGIN", CommandFlags.Modal)]
        public void Login()
        {
            if (Application.DocumentManager.MdiActiveDocument == null) return;
            LicenseGuard.TriggerLogin();
        }
    }
}
