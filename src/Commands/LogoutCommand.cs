/*
 * Registers the STEELXLOGOUT command. After the user answers Yes to a confirmation box, it awaits
 * the license logout, refreshes the ribbon's dynamic buttons and prints a completion message on
 * the active document's command line.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;
using RalviLia.UI;
using RalviLia.UI.Localization;
using RalviLia.Licensing;
using System.Windows;

namespace RalviLia.Commands
{
    public class LogoutCommand
    {
        [CommandMethod("STEELXLOGOUT")]
        public async void Execute()
        {
            if (MessageBox.Show(
                LocalizationManager.Get("Logout_Confirm").Replace("\\n", "\n"),
                LocalizationManager.Get("Logout_Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await LicenseService.LogoutAsync();

            // This runs after the await, so the ribbon refresh happens only once the logout has
            // completed.
            RibbonLoader.UpdateDynamicButtons();

            // Sucesso
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Both null checks let the command end quietly when no drawing is open.
            doc?.Editor?.WriteMessage("\n" + LocalizationManager.Get("Logout_Done") + "\n");
        }
    }
}
