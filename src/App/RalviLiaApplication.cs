/*
 * Hooks the add-in into AutoCAD start-up and shutdown. Initialize registers an assembly resolver,
 * loads localization and the cached license session, and starts a background license check. It
 * then ties ribbon loading to ribbon item start-up, workspace switches and idle time. Background
 * work runs on the thread pool and returns to the UI through the dispatcher captured in
 * Initialize. Terminate flushes telemetry and detaches each handler Initialize attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using RalviLia.Licensing;
using RalviLia.Models;
using RalviLia.Services;
using RalviLia.UI;
using RalviLia.UI.Localization;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RalviLia.App;

public class RalviLiaApplication : IExtensionApplication
{
    /// <summary>
    /// Folder of this add-in's main assembly. The resolver looks for allowed dependencies only here
    /// and returns nothing while this is null.
    /// </summary>
    private static string? _contentsDir;
    private static AssemblyLoadContext? _loadContext;

    public void Initialize()
    {
        var logPath = Path.Combine(Path.GetTempPath(), "RalviLia_init.log");
        try
        {
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] Initialize() started\n");

            _contentsDir = Path.GetDirectoryName(typeof(RalviLiaApplication).Assembly.Location);
            // Uses the context that actually loaded this assembly, so dependencies load next to
            // it; Default is the fallback when no context is reported.
            _loadContext = AssemblyLoadContext.GetLoadContext(typeof(RalviLiaApplication).Assembly)
                           ?? AssemblyLoadContext.Default;
            _loadContext.Resolving += ResolveAssembly;
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] Resolver registrado em: {_loadContext.Name ?? "(default)"}\n");

            LocalizationManager.Initialize();

            // The cached session is set synchronously, so license-dependent UI has a value before
            // the network validation below finishes.
            LicenseService.Current = LicenseService.LoadCachedSession();

            // Captured on the thread running Initialize because the task below continues on the
            // thread pool, and ribbon and editor calls must be sent back through this dispatcher.
            var uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _ = Task.Run(async () =>
            {
                var data = await LicenseService.ValidateSessionAsync().ConfigureAwait(false);
                LicenseService.Current = data;

                uiDispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(RibbonLoader.UpdateDynamicButtons));

                if (data.Status == LicenseSessionStatus.Trial && data.TrialEndsAt.HasValue)
                {
                    // Truncates toward zero: 2.9 days left gives 2, and 0.5 days gives 0, which
                    // selects the expired message.
                    int daysLeft = (int)(data.TrialEndsAt.Value - DateTime.UtcNow).TotalDays;
                    var msg = daysLeft > 0
                        ? $"\n{string.Format(LocalizationManager.Get("License_TrialDaysLeft"), daysLeft)}\n"
                        : $"\n{LocalizationManager.Get("License_TrialExpired")}\n";

                    uiDispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            // Best effort: with no open drawing the null checks skip the write,
                            // and any other failure is swallowed.
                            try { Application.DocumentManager?.MdiActiveDocument?.Editor?.WriteMessage(msg); }
                            catch { }
                        }));
                }
            });

            // The ribbon may not exist yet, so Load is also run whenever ribbon items finish
            // initializing.
            ComponentManager.ItemInitialized += OnItemInitialized;

            var ribbon = ComponentManager.Ribbon;
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] Ribbon = {(ribbon == null ? "NULL" : "OK")}\n");

            // With no ribbon yet, loading waits for ItemInitialized, a workspace switch or the
            // idle handler.
            if (ribbon != null)
                RibbonLoader.Load();

            Application.SystemVariableChanged += OnSysVarChanged;

            Application.Idle += OnIdleLoad;

            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] Initialize() completed OK\n");
        }
        catch (System.Exception ex)
        {
            // Any failure skips the remaining steps, so later handlers may never be attached; the
            // error goes only to the temp log.
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] EXCEPTION: {ex}\n");
        }
    }

    /// <summary>
    /// Only these simple names, matched case-insensitively, are loaded from the add-in folder.
    /// Other requests get null, leaving them to other handlers or the runtime.
    /// </summary>
    private static readonly HashSet<string> AllowedAssemblies = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "ClosedXML", "DocumentFormat.OpenXml", "ExcelNumberFormat",
        "Irony", "SixLabors.Fonts", "RBush", "System.IO.Packaging",
        "Microsoft.Data.SqlClient", "Microsoft.Data.Sqlite",
        "SQLitePCLRaw.core", "SQLitePCLRaw.batteries_v2", "SQLitePCLRaw.provider.e_sqlite3",
        "System.Data.SQLite", "System.Data.SQLite.Core", "System.Management",
        "BouncyCastle.Cryptography",
    };

    private static Assembly? ResolveAssembly(AssemblyLoadContext context, AssemblyName name)
    {
        if (_contentsDir == null) return null;
        if (!AllowedAssemblies.Contains(name.Name!)) return null;
        // A request for a listed name N maps to N.dll in the add-in folder; the requested version
        // is not compared.
        var path = Path.Combine(_contentsDir, name.Name! + ".dll");
        return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
    }

    static void OnItemInitialized(object? sender, RibbonItemEventArgs e)
    {
        RibbonLoader.Load();
    }

    static void OnSysVarChanged(object? sender, SystemVariableChangedEventArgs e)
    {
        // A workspace switch can rebuild the ribbon, so the tab is loaded again.
        if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
            RibbonLoader.Load();
    }

    // Safety net: re-registers ribbon on first Idle in case workspace loaded after ItemInitialized
    static void OnIdleLoad(object? sender, EventArgs e)
    {
        try
        {
            if (ComponentManager.Ribbon == null) return;

            RibbonLoader.Load();

            // The handler stays attached until the tab exists, so Load is retried on each idle.
            // Once the tab is found, the handler detaches and the update check runs once.
            if (ComponentManager.Ribbon.FindTab("RALVILIA_ADDIN_TAB") != null)
            {
                Application.Idle -= OnIdleLoad;

                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                _ = Task.Run(async () =>
                {
                    // Checagem automática desativada: só a atualização obrigatória é exibida.
                    if (UpdateChecker.IsAutoCheckDisabled)
                    {
                        // With automatic checks disabled, only a forced minimum-version update
                        // reaches the user; any other result is dropped.
                        var critical = await UpdateChecker.CheckAsync(true).ConfigureAwait(false);
                        if (critical == null || !critical.IsMinVersionForced) return;
                        // Invoke blocks this pool thread until the modal dialog closes. The owner
                        // handle keeps the dialog above the main window.
                        dispatcher.Invoke(() =>
                        {
                            var win = new UpdateNotificationWindow(critical);
                            new System.Windows.Interop.WindowInteropHelper(win).Owner =
                                Process.GetCurrentProcess().MainWindowHandle;
                            win.ShowDialog();
                        });
                        return;
                    }

                    var info = await UpdateChecker.CheckAsync(false).ConfigureAwait(false);
                    if (info == null) return;
                    dispatcher.Invoke(() =>
                    {
                        var win = new UpdateNotificationWindow(info);
                        new System.Windows.Interop.WindowInteropHelper(win).Owner =
                            Process.GetCurrentProcess().MainWindowHandle;
                        win.ShowDialog();
                    });
                });
            }
        }
        catch { }
    }

    public void Terminate()
    {
        // The flush is waited on synchronously because Terminate is not async. Failures are
        // ignored so that the unhooking below still runs.
        try { TelemetryService.FlushAsync().GetAwaiter().GetResult(); } catch { /* não bloquear terminate */ }

        if (_loadContext != null)
            _loadContext.Resolving -= ResolveAssembly;
        ComponentManager.ItemInitialized -= OnItemInitialized;
        Application.SystemVariableChanged -= OnSysVarChanged;
        Application.Idle -= OnIdleLoad;
    }
}
