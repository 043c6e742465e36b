using System.Diagnostics;
using System.Reflection;
using System.Windows;
using GreenPDF.Services;

namespace GreenPDF;

/// <summary>Interaction logic for App.xaml</summary>
public partial class App : Application
{
    /// <summary>
    /// Drops any "+metadata" suffix from the informational version. For example, "1.2.3+abc"
    /// becomes "1.2.3". Without the attribute, it falls back to "0.0.0".
    /// </summary>
    public static readonly string AppVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                                  ?.InformationalVersion?.Split('+')[0] ?? "0.0.0";
    public static SettingsService Settings { get; private set; } = null!;
    public static SingleInstanceService SingleInstance { get; private set; } = null!;

    private static Microsoft.Web.WebView2.Core.CoreWebView2Environment? _env;
    private static readonly SemaphoreSlim _envLock = new(1, 1);
    private static bool _restartedForGpu;

    private static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GreenPDF", "WebView2");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Handle thumbnail server mode (hidden background process for multi-file PDF thumbnails)
        if (e.Args.Any(a => a.Equals("--thumbnail-server", StringComparison.OrdinalIgnoreCase)))
        {
            ShellPreview.ThumbnailServer.Run();
            Shutdown();
            return;
        }

        Settings = SettingsService.Load();

        if (!IsWebView2RuntimeAvailable())
        {
            MessageBox.Show(
                "GreenPDF needs the Microsoft Edge WebView2 Runtime to display PDF files.\n\nIt will now open the official download page. After installing, start GreenPDF again.",
                "WebView2 Runtime Required", MessageBoxButton.OK, MessageBoxImage.Information);
            Process.Start(new ProcessStartInfo("https://developer.microsoft.com/en-us/microsoft-edge/webview2/") { UseShellExecute = true });
            Shutdown();
            return;
        }

        // Single instance check
        SingleInstance = new SingleInstanceService();
        // Only existing .pdf paths are kept. The same list is used both for forwarding to the
        // primary instance and for opening tabs locally.
        var pdfArgs = e.Args.Where(a => a.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(a)).ToList();

        if (!SingleInstance.TryBecomePrimary())
        {
            // Forward file paths to the existing instance
            if (pdfArgs.Count > 0)
                SingleInstanceService.ForwardToPrimary(pdfArgs);
            else
                SingleInstanceService.ForwardToPrimary([]); // just activate window
            Shutdown();
            return;
        }

        // Defer WebView2 environment creation to when the first PDF tab is actually opened.
        // This avoids spawning WebView2 helper processes at startup when starting with no PDF.
        var window = new MainWindow();
        // Assigned explicitly so Restart can later find the window through
        // Application.Current.MainWindow and collect its open paths.
        MainWindow  = window;

        SingleInstance.FilesReceived += paths =>
        {
            // FilesReceived may be raised off the UI thread, so window access is marshalled onto
            // the dispatcher.
            Dispatcher.Invoke(() =>
            {
                bool wasMinimized = window.WindowState == WindowState.Minimized;
                if (wasMinimized) window.WindowState = WindowState.Normal;

                window.Activate();
                // Setting Topmost on and then off brings the window to the front without leaving
                // it pinned above other windows.
                window.Topmost = true;
                window.Topmost = false;

                foreach (var path in paths)
                    if (File.Exists(path) && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        window.OpenPdfTab(path);
            });
        };
        // The listener starts only after the handler is attached, so an early forward cannot
        // arrive with no subscriber.
        SingleInstance.StartListening();

        // Open files passed via command line
        foreach (var arg in pdfArgs)
            window.OpenPdfTab(arg);

        // Show window with a fast fade-in — native title bar appears instantly, body fades in
        window.Opacity = 0;
        window.Show();

        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        fadeIn.Completed += (_, _) =>
        {
            // The animation is cleared before Opacity is set to 1. A completed animation keeps
            // holding the property, so a plain assignment would otherwise have no effect.
            window.BeginAnimation(UIElement.OpacityProperty, null);
            window.Opacity = 1;
            window.WindowState = WindowState.Maximized;
        };
        window.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }

    private static bool IsWebView2RuntimeAvailable()
    {
        try
        {
            // A missing runtime can appear either as an exception or as an empty version string,
            // and both are treated as unavailable.
            return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch
        {
            return false;
        }
    }

    public static async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> GetWebView2EnvironmentAsync()
    {
        // The lock makes concurrent first-tab opens share one environment instead of each creating
        // its own against the same user data folder. It is released in finally on every path,
        // including rethrow.
        await _envLock.WaitAsync();
        try
        {
            // Once created, the environment is reused for the life of the process, so a later
            // change to disable_gpu only takes effect after a restart.
            if (_env != null) return _env;

            bool disableGpu = Settings.GetBool("disable_gpu");
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                disableGpu ? "--disable-gpu --disable-gpu-compositing --disable-software-rasterizer=false" : null);

            Directory.CreateDirectory(UserDataFolder);
            _env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, UserDataFolder, options);
            return _env;
        }
        catch
        {
            // If GPU environment creation fails, retry once with software rendering pre-enabled
            if (!Settings.GetBool("disable_gpu"))
            {
                Settings.Set("disable_gpu", true);
                Settings.Save();
                try
                {
                    var swOpts = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(
                        "--disable-gpu --disable-gpu-compositing --disable-software-rasterizer=false");
                    _env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, UserDataFolder, swOpts);
                    return _env;
                }
                catch { }
            }
            // Rethrows the original creation failure, not the exception from the software retry,
            // which is swallowed.
            throw;
        }
        finally
        {
            _envLock.Release();
        }
    }

    /// <summary>
    /// Called when a PdfViewerTab fails to initialise. Unless software rendering is already on,
    /// switches to it and restarts the app once.
    /// </summary>
    public static void HandleWebView2Failure(Exception ex)
    {
        // _restartedForGpu limits this process to one automatic restart. The saved disable_gpu
        // setting stops a restart loop across launches.
        if (!Settings.GetBool("disable_gpu") && !_restartedForGpu)
        {
            _restartedForGpu = true;
            Settings.Set("disable_gpu", true);
            Settings.Save();
            MessageBox.Show(
                "GreenPDF's PDF viewer hit a graphics (GPU) problem.\n\n" +
                "The app will restart once in software-rendering mode, which is stable on all systems.\n\n" +
                "Details: " + ex.Message,
                "Rendering Fallback", MessageBoxButton.OK, MessageBoxImage.Warning);
            Restart();
        }
        else
        {
            MessageBox.Show(
                "Failed to initialize the PDF viewer:\n" + ex.Message,
                "WebView2 Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Called when a PDF tab reports a WebView2 process failure. If the failure kind looks
    /// rendering-related, restarts the app once in software-rendering mode (setting
    /// disable_gpu=true first); otherwise does nothing.
    /// </summary>
    public static void HandleWebView2ProcessFailed(Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e)
    {
        // GPU-related failure kinds
        bool gpuRelated =
            e.ProcessFailedKind == Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.BrowserProcessExited ||
            e.ProcessFailedKind == Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessExited ||
            e.ProcessFailedKind == Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessUnresponsive ||
            e.ProcessFailedKind == Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.FrameRenderProcessExited;

        // Any other failure kind is ignored here. A second qualifying failure in the same process
        // also does nothing, because a restart was already triggered.
        if (!gpuRelated || _restartedForGpu) return;

        _restartedForGpu = true;
        Settings.Set("disable_gpu", true);
        Settings.Save();

        MessageBox.Show(
            "The PDF viewer's rendering process stopped unexpectedly (usually a GPU/driver issue).\n\n" +
            "GreenPDF will restart in stable software-rendering mode. Your open documents will be re-opened.",
            "Renderer Crashed", MessageBoxButton.OK, MessageBoxImage.Warning);
        Restart();
    }

    /// <summary>
    /// Relaunches the app and exits the current instance. Open PDF tabs are passed as command-line
    /// arguments so the new instance re-opens them automatically.
    /// </summary>
    private static void Restart()
    {
        string? exe = Environment.ProcessPath;
        // Without a known executable path there is no way to relaunch, so the app just exits and
        // the open tabs are not reopened.
        if (string.IsNullOrEmpty(exe)) { Application.Current.Shutdown(); return; }

        // Gather currently open PDF paths to re-open in the new instance
        string args = "";
        if (Application.Current.MainWindow is MainWindow mw)
        {
            var paths = mw.GetOpenPdfPaths();
            if (paths.Count > 0)
                args = string.Join(' ', paths.Select(p => $"\"{p}\""));
        }

        // The new process starts before this one shuts down. Its TryBecomePrimary call can
        // therefore run while this instance still holds primary status.
        Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
        Application.Current.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstance?.Dispose();
        base.OnExit(e);
    }
}
