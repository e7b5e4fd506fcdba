// Stand-in for the CAD host's API: Autodesk.AutoCAD.Runtime (command attributes, the extension application
// interface, runtime classes, the progress meter). No Exception type here on purpose (callers use System.Exception).
namespace Autodesk.AutoCAD.Runtime;

[Flags]
public enum CommandFlags
{
    Modal = 0,
}

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
    public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    internal string GlobalName { get; }
    internal CommandFlags Flags { get; }
}

public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

/// <summary>Runtime class of a database object.</summary>
public sealed class RXClass
{
    internal RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
    public string Name { get; }
    public string DxfName { get; }
}

/// <summary>Progress meter of the status bar; here it writes its caption and progress to the console.</summary>
public sealed class ProgressMeter : IDisposable
{
    int _limit, _pos;
    internal string? Caption { get; private set; }
    public void Start(string displayString) { Caption = displayString; _pos = 0; Console.Out.WriteLine(displayString); }
    public void SetLimit(int max) => _limit = max;
    public void MeterProgress() => _pos = Math.Min(_pos + 1, Math.Max(_limit, _pos + 1));
    public void Stop() => Caption = null;
    public void Dispose() => Stop();
}
