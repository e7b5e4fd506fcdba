using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace RalviLia.Commands;

/// <summary>
/// Comando de desenho de Treliça.
/// Dispara o comando nativo AstM4CrConByVb.
/// </summary>
public static class TrussCommand
{
    /// <summary>
    /// Starts the native Advance Steel command with the RalviLiaTruss argument, queued to run after
    /// this command returns.
    /// </summary>
    [CommandMethod("STEELXTRUSS")]
    public static void CreateTruss()
    {
        Services.TelemetryService.TrackCommand("STEELXTRUSS", true, 0);

        var doc = Application.DocumentManager.MdiActiveDocument;

        // MdiActiveDocument is used without a null check, so this command needs an open drawing.
        doc.SendStringToExecute("AstM4CrConByVb RalviLiaTruss\n", false, false, false);
    }
}
