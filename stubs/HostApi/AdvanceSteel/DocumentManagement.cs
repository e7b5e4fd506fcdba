// Stand-in for the CAD host's API: the steel add-on's document access (Autodesk.AdvanceSteel.DocumentManagement).
// The steel current document is the drawing side's active document; like the drawing side's lock (one thread), its
// lock has nothing to guard.
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Autodesk.AdvanceSteel.DocumentManagement;

public sealed class Document
{
    internal Document() { }
}

public static class DocumentManager
{
    /// <summary>The active drawing's steel document; null when no drawing is open.</summary>
    public static Document GetCurrentDocument()
        => (AcadApplication.DocumentManager.MdiActiveDocument != null ? new Document() : null)!;

    public static void LockCurrentDocument() { }

    public static void UnlockCurrentDocument() { }
}
