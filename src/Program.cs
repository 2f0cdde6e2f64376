/*
 * Starts the WinForms host with diagnostic logging attached before the main form runs. Every log
 * line is appended with a timestamp to data/webview2-host.log, under a runtime directory found by
 * probing upward from the executable.
 */
namespace MelraBex.WebView2;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // These handlers are registered before the MainForm is built, so failures during its
        // construction also reach the log.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => AppDiagnostics.Log($"Unhandled exception: {args.ExceptionObject}");
        Application.ThreadException += (_, args) => AppDiagnostics.Log($"UI thread exception: {args.Exception}");
        Application.ApplicationExit += (_, _) => AppDiagnostics.Log("ApplicationExit");
        AppDiagnostics.Log("Application starting (.NET native API)");
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        AppDiagnostics.Log("Application.Run returned");
    }
}

internal static class AppDiagnostics
{
    public static void Log(string message)
    {
        // Every error is swallowed, so a missing, locked or unwritable log file cannot take the
        // host down.
        try
        {
            var root = FindRuntimeDirectory();
            var dataDir = Path.Combine(root, "data");
            Directory.CreateDirectory(dataDir);
            File.AppendAllText(Path.Combine(dataDir, "webview2-host.log"), $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    internal static string FindRuntimeDirectory()
    {
        // Probes the base directory and up to four parent levels; for example, with a base of
        // app/bin/x the third candidate resolves to app/runtime.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "runtime"),
            Path.Combine(AppContext.BaseDirectory, "..", "runtime"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "runtime"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "runtime"),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "runtime")
        };

        foreach (var candidate in candidates)
        {
            var full = Path.GetFullPath(candidate);
            // A candidate counts only if it holds a dist folder. The first match wins, and if none
            // matches the base directory itself is used.
            if (Directory.Exists(Path.Combine(full, "dist"))) return full;
        }

        return AppContext.BaseDirectory;
    }
}
