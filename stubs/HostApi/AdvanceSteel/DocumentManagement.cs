// Stand-in for the CAD host's API: the steel add-on's document access (Autodesk.AdvanceSteel.DocumentManagement).
// The steel current document is the drawing side's active document; its lock is the same lock.
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadDocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Autodesk.AdvanceSteel.DocumentManagement;

public sealed class Document
{
    internal Document(AcadDocument doc) { AcadDoc = doc; }
    internal AcadDocument AcadDoc { get; }
}

public static class DocumentManager
{
    /// <summary>The active drawing's steel document; null when no drawing is open.</summary>
    public static Document GetCurrentDocument()
        => (AcadApplication.DocumentManager.MdiActiveDocument is { } d ? new Document(d) : null)!;

    public static void LockCurrentDocument()
    {
        if (AcadApplication.DocumentManager.MdiActiveDocument is { } d) d.LockCount++;
    }

    public static void UnlockCurrentDocument()
    {
        if (AcadApplication.DocumentManager.MdiActiveDocument is { LockCount: > 0 } d) d.LockCount--;
    }
}
