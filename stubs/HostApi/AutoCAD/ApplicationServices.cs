// Stand-in for the CAD host's API: Autodesk.AutoCAD.ApplicationServices and .Core (the application object, the
// document collection, documents, system variables, alert and window display). Both Application classes share
// one DocumentCollection. No DocumentManager type here on purpose (the steel side has one).
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => DocumentCollection.Instance;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static event EventHandler? Idle { add => Core.Application.IdleHandlers += value; remove => Core.Application.IdleHandlers -= value; }
        /// <summary>No system variable the plug-in watches (WSCURRENT) changes in the stand-in: never raised.</summary>
        public static event EventHandler<SystemVariableChangedEventArgs>? SystemVariableChanged { add { } remove { } }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs() { }
        public string Name { get; } = "";
    }

    public sealed class DocumentCollection
    {
        internal static readonly DocumentCollection Instance = new();
        readonly List<Document> _docs = new();
        Document? _active;

        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value != null && !_docs.Contains(value)) _docs.Add(value);
                _active = value;
                HostApplicationServices._working = null;
            }
        }

        /// <summary>Reads a drawing file (throws on a missing or bad file) and makes it the active document.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var db = Persistence.Load(fileName);
            var doc = new Document(db);
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>An empty drawing (model space, a paper-space layout, layer "0", standard styles), made active.</summary>
        internal Document New(string fileName)
        {
            var db = Database.CreateEmpty();
            db.Filename = string.IsNullOrEmpty(fileName) ? "" : Path.GetFullPath(fileName);
            var doc = new Document(db);
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>Closes a document (tests, the host); the last one opened before it becomes active.</summary>
        internal void Close(Document doc)
        {
            _docs.Remove(doc);
            if (_active == doc) MdiActiveDocument = _docs.LastOrDefault();
        }

        internal IReadOnlyList<Document> All => _docs;
    }

    public sealed class Document
    {
        internal Document(Database db)
        {
            Database = db;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>Strings sent with SendStringToExecute, in order (the example host runs and clears them).</summary>
        internal List<string> SentStrings { get; } = new();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
            => SentStrings.Add(command);

        /// <summary>The stand-in runs on one thread: a lock has nothing to guard.</summary>
        public DocumentLock LockDocument() => new();
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        internal static EventHandler? IdleHandlers;

        public static DocumentCollection DocumentManager => DocumentCollection.Instance;

        /// <summary>Answers from the active document's state: DBMOD and CVPORT (shorts), the ones the plug-in reads.</summary>
        public static object GetSystemVariable(string name)
        {
            var db = DocumentCollection.Instance.MdiActiveDocument?.Database;
            if (db == null) return null!;
            return name.ToUpperInvariant() switch
            {
                "DBMOD" => db.Dbmod,
                "CVPORT" => db.Cvport,
                _ => null!,
            };
        }

        /// <summary>Writes the alert to the console (no dialog in the stand-in).</summary>
        public static void ShowAlertDialog(string message) => Console.Out.WriteLine("[alert] " + message);

        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();

        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();

        /// <summary>The host's idle event (the example host raises it after each command).</summary>
        internal static void RaiseIdle() => IdleHandlers?.Invoke(null, EventArgs.Empty);
    }
}
