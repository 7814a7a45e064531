/*
 * Starts the WPF application under a single-instance lock: a later start forwards its command-line
 * arguments to the running one and shuts down at once. The first instance registers the .gpx
 * association if the settings ask for it, shows the main window with the first argument as its
 * start file, and then runs a server whose callback opens the first forwarded path and brings the
 * window forward. OnExit stops the server and releases the lock.
 */
using System.IO;
using System.Windows;
using Sofa.Util.AppLifecycle;
using Sofa.Util.Assoc;
using TrackBoy.Services;

namespace TrackBoy;

/// <summary>
/// The program's start: one instance at a time, which a later start hands its arguments to.
/// </summary>
public partial class App : Application
{
    private const string AppName = "TrackBoy";
    private SingleInstance? singleInstance;
    private SingleInstanceServer? server;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        singleInstance = new SingleInstance(AppName);
        if (!singleInstance.IsFirstInstance)
        {
            singleInstance.SendArguments(e.Args);
            Shutdown();
            return;
        }

        if (AppSettingsStore.Load().AssociateGpxExtension)
            AssociateGpxExtension();

        var window = new MainWindow(e.Args.FirstOrDefault());
        MainWindow = window;
        window.Show();

        server = new SingleInstanceServer(AppName);
        // The window and its view model belong to the UI thread, so the work goes through the
        // Dispatcher; Unwrap turns the returned Task<Task> into one that completes only when the
        // file has been opened.
        server.Start(args => Dispatcher.InvokeAsync(async () =>
        {
            if (args.Length > 0)
                await window.ViewModel.OpenTrackFileAsync(args[0]);
            window.Activate();
        }).Task.Unwrap());
    }

    protected override void OnExit(ExitEventArgs e)
    {
        server?.Stop();
        singleInstance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Leaves a read-only association, or one that already opens this executable, as it is.
    /// </summary>
    private static void AssociateGpxExtension()
    {
        var extension = new FileExtension("gpx");
        var executable = new FileInfo(Environment.ProcessPath!);
        var association = FileAssociation.Get(extension);
        if (association.IsReadOnly
            || string.Equals(association.ExecutableFile?.FullName, executable.FullName, StringComparison.OrdinalIgnoreCase))
            return;

        FileAssociation.CleanSettings(extension, executable);
        FileAssociation.Set(extension, executable);
    }
}
