using System.Runtime.InteropServices;
using GalvaLia.Engine.Contract;
using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace GalvaLia.ManagementUI;

/// <summary>
/// The start: one GUI per user session, whose window is brought back by a second launch, and the GUI's own log.
/// </summary>
public partial class App : Application
{
    // Key under which the running GUI registers; a second launch finds it and hands its activation over.
    private const string InstanceKey = "GalvaLia.ManagementUI";

    /// <summary>
    /// The GUI's log: one entry per line, a round-trip stamp, two spaces, then the text (UiLogForget reads it so).
    /// </summary>
    public static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalvaLia", "logs", "ui.log");

    private static readonly Lock LogGate = new();

    private MainWindow? _window;

    /// <summary>The main window's Win32 handle, for the dialogs that need an owner.</summary>
    public static IntPtr MainWindowHandle { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var main = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!main.IsCurrent)
        {
            // A GUI is already running: it is brought back (and maximized if this launch asked), and this one ends.
            Log("App: another GUI is running; this launch is handed to it.");
            await main.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
            Exit();
            return;
        }
        main.Activated += OnLaunchedAgain;

        _window = new MainWindow();
        MainWindowHandle = WinRT.Interop.WindowNative.GetWindowHandle(_window);
        _window.Activate();
        _window.MaximizeIfAsked(Environment.GetCommandLineArgs());
        Log($"App: started ({string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}).");
    }

    // Raised on a thread-pool thread when a second launch redirects here.
    private void OnLaunchedAgain(object? sender, AppActivationArguments args)
    {
        var commandLine = args.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch
            ? SplitCommandLine(launch.Arguments)
            : [];
        _window?.DispatcherQueue.TryEnqueue(() =>
        {
            // A window closed for real has cleared Instance; there is nothing to bring back then.
            if (MainWindow.Instance is not { } window)
            {
                return;
            }
            Log("App: launched again; the running window is brought back.");
            window.BringBack();
            window.MaximizeIfAsked(commandLine);
        });
    }

    /// <summary>Appends one entry to the GUI's log. A log that cannot be written never stops the GUI.</summary>
    public static void Log(string message)
    {
        try
        {
            using (LogGate.EnterScope())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:O}  {message}{Environment.NewLine}");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Debug.WriteLine($"GUI log not written ({error.Message}): {message}");
        }
    }

    /// <summary>Takes the entries about files the engine has forgotten out of the GUI's log.</summary>
    public static void ForgetLog(IReadOnlyList<ForgottenFile> forgotten)
    {
        try
        {
            int removed;
            using (LogGate.EnterScope())
            {
                removed = UiLogForget.Apply(LogPath, forgotten);
            }
            if (removed > 0)
            {
                Log($"App: {removed} log entr{(removed == 1 ? "y" : "ies")} about {forgotten.Count} forgotten file(s) removed.");
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log($"App: log entries about forgotten files NOT removed ({error.Message}).");
        }
    }

    // An unpackaged launch's Arguments is its whole command line, the executable first, as Windows splits it.
    private static string[] SplitCommandLine(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return [];
        }
        IntPtr argv = CommandLineToArgvW(commandLine, out int count);
        if (argv == IntPtr.Zero)
        {
            return [];
        }
        try
        {
            return Enumerable.Range(0, count).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, i * IntPtr.Size))!).ToArray();
        }
        finally
        {
            LocalFree(argv);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string commandLine, out int count);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
