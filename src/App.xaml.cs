/*
 * Starts the WPF launcher. On startup it registers two exception handlers, reads preview switches
 * from the command line, extracts runtime assets, and then creates and shows the main window. If
 * any of those steps throws, the error is written to a timestamped log file under local
 * application data, reported in a message box, and the app exits with code -1. Dispatcher
 * exceptions are logged, shown and marked handled, while app-domain exceptions are only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using TaldeRio.Launcher.Services;

namespace TaldeRio.Launcher;

public partial class App : Application
{
    /// <summary>
    /// Set only by ReadPreviewArguments; both path properties stay null when their switch is
    /// absent.
    /// </summary>
    public static bool IsStudioPreview { get; private set; }
    public static string PreviewConfigurationPath { get; private set; }
    public static string PreviewHeroPath { get; private set; }

    private static void ReadPreviewArguments(string[] args)
    {
        IsStudioPreview = args.Any(x => x.Equals("--studio-preview", StringComparison.OrdinalIgnoreCase));
        // The loop stops before the last argument, so args[index + 1] always exists, and a
        // trailing switch with no value is ignored. If a switch repeats, the last value wins:
        // ["--preview-hero", "a.png"] sets PreviewHeroPath to "a.png".
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (args[index].Equals("--preview-config", StringComparison.OrdinalIgnoreCase))
            {
                PreviewConfigurationPath = args[index + 1];
            }

            if (args[index].Equals("--preview-hero", StringComparison.OrdinalIgnoreCase))
            {
                PreviewHeroPath = args[index + 1];
            }
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Both handlers are registered before the try block, so failures after startup are also
        // logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        try
        {
            // Arguments are read before MainWindow is constructed, so the static preview
            // properties are already set when the window is built.
            ReadPreviewArguments(e.Args);
            RuntimeAssetService.EnsureExtracted();
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
        catch (Exception exception)
        {
            ShowStartupError(exception);
            Shutdown(-1);
        }
    }

    private static void OnDispatcherUnhandledException(object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        WriteErrorLog(e.Exception);
        MessageBox.Show(
            "Der Launcher hat einen unerwarteten Fehler festgestellt.\n\n" +
            e.Exception.Message +
            "\n\nEin Fehlerprotokoll wurde gespeichert.",
            "GARVAZO Freunde Launcher",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled lets the launcher keep running after the message box
        // closes.
        e.Handled = true;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may be a non-Exception object, which is not logged.
        if (e.ExceptionObject is Exception exception)
        {
            WriteErrorLog(exception);
        }
    }

    private static void ShowStartupError(Exception exception)
    {
        var path = WriteErrorLog(exception);
        MessageBox.Show(
            $"Der GARVAZO Freunde Launcher konnte nicht geöffnet werden.\n\n{exception.Message}\n\n" +
            $"Fehlerprotokoll:\n{path}",
            "Launcher-Startfehler",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    private static string WriteErrorLog(Exception exception)
    {
        var folder = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "GARVAZO Freunde", "Launcher", "Logs");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"LauncherError_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
        var content = new StringBuilder();
        content.AppendLine("GARVAZO Freunde Launcher 4.6.4.1");
        content.AppendLine($"Zeit: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        content.AppendLine($"System: {Environment.OSVersion}");
        content.AppendLine($".NET: {Environment.Version}");
        content.AppendLine();
        content.AppendLine(exception.ToString());
        File.WriteAllText(file, content.ToString(), Encoding.UTF8);
        return file;
    }
}
