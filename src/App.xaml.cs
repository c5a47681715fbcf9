using System.Windows;
using System.Windows.Threading;
using GameTrainer.Core;

namespace GameTrainer.App;

/// <summary>The start: takes the single instance (a second start forwards its catalog link and exits), shows the
/// main window, and reports unhandled exceptions through the registered telemetry client.</summary>
public partial class App : Application
{
    static SingleInstance? _instance;
    static TelemetryClient? _telemetry;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instance = SingleInstance.TryAcquire(CatalogProtocol.FindImportId(e.Args) ?? "");
        if (_instance is null)
        {
            Shutdown();
            return;
        }
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Report(a.ExceptionObject as Exception, "app_domain");
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    /// <summary>Keeps the client the unhandled-exception handlers report through; null before it is disposed.</summary>
    public static void RegisterTelemetry(TelemetryClient? telemetry) => _telemetry = telemetry;

    public static void ReleaseSingleInstance()
    {
        _instance?.Release();
        _instance = null;
    }

    void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) => Report(e.Exception, "dispatcher");

    static void Report(Exception? ex, string context)
    {
        if (ex is null || _telemetry is not { } telemetry) return;
        try
        {
            telemetry.TrackException(ex, context, fatal: true);
            telemetry.FlushBlocking(1500);
        }
        catch { /* reporting must never throw from the crash handler */ }
    }
}
