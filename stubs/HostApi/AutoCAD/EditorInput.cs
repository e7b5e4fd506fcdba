// Stand-in for the CAD host's API: Autodesk.AutoCAD.EditorInput (the editor: messages, prompts, selections,
// file name prompt). Prompts are scripted: each takes its answer from the next line of HostInput.Reader.
using System.IO;
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus
{
    Cancel = -5002,
    Error = -5001,
    None = 5000,
    OK = 5100,
}

public abstract class PromptOptions
{
    internal PromptOptions(string message) { Message = message ?? ""; }
    internal string Message { get; }
}

public sealed class PromptEntityOptions : PromptOptions
{
    public PromptEntityOptions(string message) : base(message) { }
    internal string? RejectMessage { get; private set; }
    public void SetRejectMessage(string message) => RejectMessage = message;
    public bool AllowNone { get; set; }
}

public sealed class KeywordCollection
{
    internal readonly List<string> Names = new();
    public string? Default { get; set; }
}

public sealed class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
    {
        // Keywords come only from the space-separated global list. Unlike the host, this stub does
        // not scan the message for a bracketed keyword list.
        Keywords.Names.AddRange((globalKeywords ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
    public bool AllowNone { get; set; }
    public KeywordCollection Keywords { get; } = new();
}

public sealed class PromptSelectionOptions
{
    public bool AllowDuplicates { get; set; }
    public string MessageForAdding { get; set; } = "";
}

public sealed class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }
    public bool AllowNone { get; set; }
}

public sealed class PromptStringOptions : PromptOptions
{
    public PromptStringOptions(string message) : base(message) { }
    public bool AllowSpaces { get; set; }
}

public sealed class PromptSaveFileOptions : PromptOptions
{
    public PromptSaveFileOptions(string message) : base(message) { }
    public string Filter { get; set; } = "";
    public string InitialDirectory { get; set; } = "";
    public string InitialFileName { get; set; } = "";
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId id, Point3d picked) : base(status, "") { ObjectId = id; PickedPoint = picked; }
    public ObjectId ObjectId { get; }
    public Point3d PickedPoint { get; }
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value) : base(status, "") { Value = value; }
    public Point3d Value { get; }
}

public sealed class PromptFileNameResult : PromptResult
{
    internal PromptFileNameResult(PromptStatus status, string fileName) : base(status, fileName) { }
}

public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value) { Status = status; Value = value!; }
    public PromptStatus Status { get; }
    public SelectionSet Value { get; }
}

public sealed class SelectedObject
{
    internal SelectedObject(ObjectId id) { ObjectId = id; }
    public ObjectId ObjectId { get; }
}

public sealed class SelectionSet : IEnumerable
{
    readonly List<ObjectId> _ids;
    internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }
    public int Count => _ids.Count;
    public ObjectId[] GetObjectIds() => _ids.ToArray();
    public IEnumerator GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
}

public sealed class SelectionFilter
{
    public SelectionFilter(TypedValue[] value) { Values = value ?? Array.Empty<TypedValue>(); }
    internal TypedValue[] Values { get; }
}

public sealed class Editor
{
    readonly Document _doc;
    internal Editor(Document doc) { _doc = doc; }

    /// <summary>Every string written with WriteMessage, in order.</summary>
    internal List<string> Messages { get; } = new();

    /// <summary>The whole message log as one string.</summary>
    internal string MessageLog => string.Concat(Messages);

    public void WriteMessage(string message)
    {
        Messages.Add(message);
        // Messages go to the console and to the Messages log rather than to a command line.
        Console.Out.Write(message);
    }

    /// <summary>Nothing is drawn and no command reads the pickfirst set in the stand-in: both do nothing.</summary>
    public void Regen() { }

    public void SetImpliedSelection(ObjectId[] selectedObjects) { }

    // ---- scripted prompts ----

    /// <summary>Shows the prompt, reads the answer line (echoed); null at the end of input or on "&lt;esc&gt;".</summary>
    static string? Ask(string prompt)
    {
        Console.Out.Write(prompt);
        var line = HostInput.ReadLine();
        if (line == null) { Console.Out.WriteLine("*Cancel*"); return null; }
        line = line.Trim();
        Console.Out.WriteLine(line);
        return line.Equals("<esc>", StringComparison.OrdinalIgnoreCase) ? null : line;
    }

    /// <summary>Entities of this drawing named by hex handles separated by spaces or commas; unknown ones are reported.</summary>
    internal List<ObjectId> ResolveHandles(string line)
    {
        var ids = new List<ObjectId>();
        foreach (var tok in line.Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (long.TryParse(tok, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)
                && _doc.Database.Objects.TryGetValue(h, out var o) && !o.Erased && o is Entity)
                ids.Add(o.Id);
            else WriteMessage($"\n'{tok}' was not found.");
        }
        return ids;
    }

    static bool TryParsePoint(string s, out Point3d p)
    {
        p = default;
        var parts = s.Split(',');
        if (parts.Length is < 2 or > 3) return false;
        var v = new double[3];
        for (int i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
        p = new Point3d(v[0], v[1], v[2]);
        return true;
    }

    /// <summary>Answer: a hex handle, optionally followed by the picked point "x,y,z"; "" cancels, "~" is Enter.</summary>
    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        while (true)
        {
            var line = Ask(options.Message);
            if (string.IsNullOrEmpty(line)) return new(PromptStatus.Cancel, default, default);
            if (line == "~")
            {
                if (options.AllowNone) return new(PromptStatus.None, default, default);
                continue;
            }
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var ids = ResolveHandles(parts[0]);
            if (ids.Count != 1) { WriteMessage(options.RejectMessage ?? "\nInvalid selection."); continue; }
            Point3d picked;
            if (parts.Length == 2) { if (!TryParsePoint(parts[1], out picked)) { WriteMessage("\nInvalid point."); continue; } }
            else
            {
                // With no point in the answer, the stub uses the centre of the entity's geometric
                // extents as the picked point. If the extents throw InvalidOperationException, it
                // uses the origin instead of a clicked location. For example, a line from (0,0,0)
                // to (4,2,0) gives (2,1,0).
                var ent = (Entity)ids[0].Resolve()!;
                try { var e = ent.GeometricExtents; picked = new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, (e.MinPoint.Z + e.MaxPoint.Z) / 2); }
                catch (InvalidOperationException) { picked = default; }
            }
            return new(PromptStatus.OK, ids[0], picked);
        }
    }

    /// <summary>Answer: a keyword (case-insensitive, or a unique prefix); "" or "~" is Enter (None, the default keyword).</summary>
    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        while (true)
        {
            var line = Ask(options.Message);
            if (line == null) return new(PromptStatus.Cancel, "");
            if (line is "" or "~")
            {
                if (options.AllowNone) return new(PromptStatus.None, options.Keywords.Default ?? "");
                continue;
            }
            var names = options.Keywords.Names;
            var match = names.FirstOrDefault(k => k.Equals(line, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                var pref = names.Where(k => k.StartsWith(line, StringComparison.OrdinalIgnoreCase)).ToList();
                if (pref.Count == 1) match = pref[0];
            }
            if (match != null) return new(PromptStatus.OK, match);
            WriteMessage("\nInvalid option keyword.");
        }
    }

    /// <summary>Answer: hex handles separated by spaces or commas; "" cancels; "~" is Enter with nothing selected (Error).</summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions options)
    {
        var line = Ask(string.IsNullOrEmpty(options.MessageForAdding) ? "\nSelect objects: " : options.MessageForAdding);
        if (string.IsNullOrEmpty(line)) return new(PromptStatus.Cancel, null);
        if (line == "~") return new(PromptStatus.Error, null);
        var ids = ResolveHandles(line);
        if (!options.AllowDuplicates) ids = ids.Distinct().ToList();
        return ids.Count == 0 ? new(PromptStatus.Error, null) : new(PromptStatus.OK, new SelectionSet(ids));
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    /// <summary>Answer: "x,y,z" or "x,y"; "" or "~" is Enter (None).</summary>
    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        while (true)
        {
            var line = Ask(options.Message);
            if (line == null) return new(PromptStatus.Cancel, default);
            if (line is "" or "~") return new(PromptStatus.None, default);
            if (TryParsePoint(line, out var p)) return new(PromptStatus.OK, p);
            WriteMessage("\nInvalid point.");
        }
    }

    /// <summary>Answer: the string (up to the first space unless AllowSpaces).</summary>
    public PromptResult GetString(PromptStringOptions options)
    {
        var line = Ask(options.Message);
        if (line == null) return new(PromptStatus.Cancel, "");
        if (!options.AllowSpaces) line = line.Split(' ')[0];
        return new(PromptStatus.OK, line);
    }

    /// <summary>Answer: the path (relative to InitialDirectory when given); "" cancels.</summary>
    public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
    {
        var line = Ask(options.Message);
        if (string.IsNullOrEmpty(line)) return new(PromptStatus.Cancel, "");
        if (!Path.IsPathRooted(line) && !string.IsNullOrEmpty(options.InitialDirectory))
            line = Path.Combine(options.InitialDirectory, line);
        return new(PromptStatus.OK, line);
    }

    /// <summary>Every entity of model space and the layouts whose DXF name (code 0) is the filter's.</summary>
    public PromptSelectionResult SelectAll(SelectionFilter filter)
    {
        var db = _doc.Database;
        var ents = db.LayoutsByTab()
            .Select(l => l.BlockTableRecordId.Resolve()).OfType<BlockTableRecord>()
            .SelectMany(b => b.Entities).Select(i => i.Resolve()).OfType<Entity>().Where(e => !e.Erased);
        // Only type code 0 (DxfCode.Start) filters here, matched case-insensitively against
        // DxfName. The host also applies other codes such as layer or colour, which this stub
        // ignores, so such filters still select every entity of the named type.
        foreach (var tv in filter.Values)
            if (tv.TypeCode == (short)DxfCode.Start) ents = ents.Where(e => string.Equals(e.DxfName, tv.Value?.ToString(), StringComparison.OrdinalIgnoreCase));
        var ids = ents.Select(e => e.Id).ToList();
        return ids.Count == 0 ? new(PromptStatus.Error, null) : new(PromptStatus.OK, new SelectionSet(ids));
    }
}
