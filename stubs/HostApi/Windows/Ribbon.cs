// Stand-in for the CAD host's API: the ribbon (Autodesk.Windows) - the component manager, the ribbon control,
// tabs, panels, panel sources and items. It holds what is put in it; nothing is drawn.
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

public static class ComponentManager
{
    /// <summary>The host's ribbon (present from the start in the stand-in).</summary>
    public static RibbonControl? Ribbon { get; } = new RibbonControl();

    /// <summary>The stand-in's ribbon is there from the start and builds no items later: never raised.</summary>
    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized { add { } remove { } }
}

public class RibbonItemEventArgs : EventArgs
{
    internal RibbonItemEventArgs() { }
}

public class RibbonControl
{
    public Collection<RibbonTab> Tabs { get; } = new();
    public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
}

public class RibbonTab
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public bool IsActive { get; set; }
    public Collection<RibbonPanel> Panels { get; } = new();
}

public class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public class RibbonPanelSource
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public Collection<RibbonItem> Items { get; } = new();
}

public enum RibbonItemSize
{
    Standard = 0,
    Large = 1,
}

public class RibbonItem
{
    public string? Id { get; set; }
    public string? Text { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public object? ToolTip { get; set; }
    public bool IsVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
}

public class RibbonButton : RibbonItem
{
    public ICommand? CommandHandler { get; set; }
}

public class RibbonSeparator : RibbonItem { }

public class RibbonRowBreak : RibbonItem { }

public class RibbonRowPanel : RibbonItem
{
    public Collection<RibbonItem> Items { get; } = new();
}
