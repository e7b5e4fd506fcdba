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
    public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { }
    internal string GlobalName { get; }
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

/// <summary>Progress meter of the status bar; here it writes its caption to the console and shows no bar.</summary>
public sealed class ProgressMeter : IDisposable
{
    public void Start(string displayString) => Console.Out.WriteLine(displayString);
    public void SetLimit(int max) { }
    public void MeterProgress() { }
    public void Stop() { }
    public void Dispose() { }
}
