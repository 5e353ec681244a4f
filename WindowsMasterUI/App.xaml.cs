/*
 * Starts and hosts the WinUI application. The constructor pulls the logger, telemetry client and
 * command-line options from Ioc.Default and attaches a handler that logs and reports every
 * unhandled exception, then ends the process. OnLaunched runs the IInitializable singletons. If
 * any fails, it shows an error page in a small window. Otherwise it loads the navigation page,
 * sizes and centers the window, and starts rule and model loading on background tasks. It also
 * starts a notification helper process that is relaunched each time it exits. The launch
 * activation and every later one both pass through ActivationHandler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Windows.AppLifecycle;
using Microsoft.WIC.Common;
using Microsoft.WIC.WindowsMaster.ActivationHandlers;
using Microsoft.WIC.WindowsMaster.AntiHack;
using Microsoft.WIC.WindowsMaster.AntiHack.Client;
using Microsoft.WIC.WindowsMaster.AntiHack.Services;
using Microsoft.WIC.WindowsMaster.Common.Extensions;
using Microsoft.WIC.WindowsMaster.Common.Interfaces;
using Microsoft.WIC.WindowsMaster.Common.Models;
using CommunityToolkit.Mvvm.DependencyInjection;
using PInvoke;
using WinRT;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace WindowsMasterUI
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Microsoft.UI.Xaml.Application, IXamlMetadataProvider
    {
        private readonly ILogger<App> _logger;
        private readonly TelemetryClient _telemetryClient;
        private readonly CommandLineOptions _commandLineOptions;
        /// <summary>
        /// Handle to the helper process most recently started by LaunchNotificationExe; it is
        /// replaced on each relaunch.
        /// </summary>
        private Process? _notificationProcess;

        /// <summary>
        /// Only its StartTime is read, to measure elapsed startup time for telemetry.
        /// </summary>
        private readonly Process _currentProcess;
        private MainWindow m_window;
        /// <summary>
        /// Native window handle taken in OnLaunched; it stays zero until then, so RestoreMainWindow
        /// and WindowHandle are only meaningful afterwards.
        /// </summary>
        private IntPtr m_windowHandle;

        private AntiHackService? _antiHackService;
        private ActivationHandler _activationHandler;

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            // These services must already be registered in Ioc.Default when App is constructed,
            // because GetRequiredService throws otherwise.
            _logger = Ioc.Default.GetRequiredService<ILogger<App>>();
            _telemetryClient = Ioc.Default.GetRequiredService<TelemetryClient>();
            _commandLineOptions = Ioc.Default.GetRequiredService<CommandLineOptions>();

            _currentProcess = Process.GetCurrentProcess();

            _logger.LogInformation("App starting");

            SetUnhandledExceptionHandler();

            this.InitializeComponent();
            // Milliseconds from process start to this point; for example, a start at 10:00:00.000
            // and a current time of 10:00:01.250 record 1250.
            _telemetryClient.TrackMetric("AppInitilizationTime", (DateTime.Now.Subtract(_currentProcess.StartTime)).TotalMilliseconds);
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used such as when the application is launched to open a specific file.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // All stops at the first Initialize that returns false, so later initializers are
            // skipped and the error path below is taken.
            bool initialized = Ioc.Default.GetSingletons<IInitializable>().All(x => x.Initialize());

            m_window = new MainWindow();
            // The WinUI window exposes its native handle only through this COM interface; the
            // User32 calls below need that handle.
            IWindowNative windowNative = m_window.As<IWindowNative>();
            m_windowHandle = windowNative.WindowHandle;
            m_window.Title = "微软电脑管家";
            if (!initialized)
            {
                _telemetryClient.TrackEvent("WM_STARTUP_InitializeFail");
                m_window.Content = new ExitDialog("发生错误，请稍后再试");
                // A 450 by 200 logical-pixel window, always activated, since the error page is the
                // only thing shown.
                SetWindowSize(m_windowHandle, 450, 200, true);
                m_window.Activate();
            }
            else
            {
                m_window.RootFrameContent = new Navigation.NavigationRootPage();
                // The result decides whether SetWindowSize shows and activates the window or only
                // positions it without activating.
                var activate = _commandLineOptions.CheckOption("Activate", true);
                SetWindowSize(m_windowHandle, 936, 588, activate);

                // These run on the thread pool and are not awaited, so the window is up while
                // rules and model data load.
                Task.Run(InitializeAntiHackRuleInfos);
                LaunchNotificationExe();

                _antiHackService = Ioc.Default.GetRequiredService<AntiHackService>();
                Task.Run(()=> _antiHackService.InitModelData());

                // This must be assigned before the OnActivated call below, which dereferences it.
                _activationHandler = Ioc.Default.GetRequiredService<ActivationHandler>();
                var currentInstance = AppInstance.GetCurrent();
                var activatedEventArgs = currentInstance.GetActivatedEventArgs();

                // The launch arguments are handled at once, and later activations raised on this
                // instance take the same path.
                OnActivated(activatedEventArgs);
                AppInstance.GetCurrent().Activated += (sender, e) => OnActivated(e);

                // Properties are passed as a flat name, value, name, value array.
                _telemetryClient.TrackEvent("WM_START", new[] { "StartTimeInMS", DateTime.Now.Subtract(_currentProcess.StartTime).TotalMilliseconds.ToString(), "Activate", activate.ToString() });
            }
            // Runs on both the success path and the failure path.
            var appSdkVersion = CommonExtensions.GetAppSdkVersion();
            _telemetryClient.TrackEvent("WM_App_Sdk_Version", new[] { "version", appSdkVersion });
        }

        /// <summary>
        /// Un-minimizes the main window and brings it to the foreground, using the handle stored in
        /// OnLaunched.
        /// </summary>
        public void RestoreMainWindow()
        {
            User32.ShowWindow(m_windowHandle, User32.WindowShowStyle.SW_RESTORE);
            WindowNative.SetForegroundWindow(m_windowHandle);
        }

        private void OnActivated(AppActivationArguments activatedEventArgs)
        {
            _activationHandler.OnActivated(activatedEventArgs);
        }

        /// <summary>
        /// Scales the logical size by dpi/96 and centers the result on the primary screen. At 144
        /// dpi the factor is 1.5, so 936x588 becomes 1404x882, and on a 1920x1080 screen x = 258
        /// and y = 99.
        /// </summary>
        private void SetWindowSize( IntPtr hwnd,int width, int height,bool activate)
        {
            var dpi = User32.GetDpiForWindow(hwnd);
            var scalingFactor = (float)dpi / 96;
            width = (int)(width * scalingFactor);
            height = (int)(height * scalingFactor);

            // Centering always uses the primary screen's bounds, whichever monitor holds the
            // window; a window larger than the screen gets a negative offset.
            var x = (Screen.PrimaryScreen.Bounds.Width - width) / 2;
            var y = (Screen.PrimaryScreen.Bounds.Height - height) / 2;
            User32.SetWindowPos(
                hwnd,
                User32.SpecialWindowHandles.HWND_TOP,
                x,
                y,
                width,
                height,
                activate ? User32.SetWindowPosFlags.SWP_SHOWWINDOW : User32.SetWindowPosFlags.SWP_NOACTIVATE);
        }

        private void SetUnhandledExceptionHandler()
        {
            UnhandledException += (s, e) =>
            {
                // Passing true for isTerminating means every exception reaching this event ends
                // the process.
                DefaultExceptionHandler.HandleException(e?.Exception, e?.Message, true, _logger, _telemetryClient);
            };
        }

        private void LaunchNotificationExe()
        {
            // Any running notification processes are killed before a new one starts. Failures, for
            // example when a process already exited or access is denied, are swallowed so that
            // startup continues.
            CommonExtensions.GetProcessesByNameAndSession("WindowsMaster.Notification", null).ForEach(x =>
            {
                try
                {
                    using (x)
                    {
                        if (!x.HasExited)
                        {
                            x.Kill();
                        }
                    }
                }
                catch
                { }
            });

            var workDir = CommonExtensions.GetAppPath();
            // The helper executable is expected in the application directory, and it runs with
            // that directory as its working directory.
            var psi = new ProcessStartInfo(Path.Combine(workDir, "WindowsMaster.Notification.exe"))
            {
                WorkingDirectory = workDir
            };

            _notificationProcess =Process.Start(psi);
            // When the helper exits, its exit code is reported, the old handle is disposed, and
            // after a 2-second pause a fresh instance is launched, so the cycle lasts as long as
            // the app.
            _notificationProcess.Exited += (s, e) => 
            {
                _telemetryClient.TrackEvent("WM_App_NotificationExited", new[] { "ExitCode", _notificationProcess.ExitCode.ToString() });
                _notificationProcess.Dispose();
                Thread.Sleep(2000);
                LaunchNotificationExe();
            };
            // Exited is only raised once EnableRaisingEvents is true.
            _notificationProcess.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on the thread pool: fetches the configured rule sets and hands them to the client
        /// service.
        /// </summary>
        private void InitializeAntiHackRuleInfos()
        {
            var clientService = Ioc.Default.GetRequiredService<AntiHackClientService>();
            var ruleSets = Ioc.Default.GetRequiredService<AntiHackRuleSets>();
            clientService.ApplyAntiHackRuleInfos(ruleSets.GetAntiHackRuleSets());
        }

        /// <summary>
        /// COM interface with a fixed IID that WinUI windows implement; its single property returns
        /// the HWND.
        /// </summary>
        [ComImport]
        [Guid("EECDBF0E-BAE9-4CB6-A68E-9598E1CB57BB")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IWindowNative
        {
            IntPtr WindowHandle { get; }
        }

        /// <summary>
        /// 获取当前窗体句柄
        /// </summary>
        public IntPtr WindowHandle => m_windowHandle;
    }


    /// <summary>
    /// Shared last-chance handler: it logs and reports an exception and can optionally end the
    /// process.
    /// </summary>
    public static class DefaultExceptionHandler
    {
        public static void HandleException(Exception ex, string message, bool isTerminating, ILogger logger, TelemetryClient telemetryClient)
        {
            // Logging and telemetry errors are swallowed so that they can never block the exit
            // step below.
            try
            {
                if (ex == null)
                {
                    logger?.LogCritical("Caught unhandle exception: exception object is unknown: {Message}", message);
                    telemetryClient?.TrackEvent("WM_APP_UnhandledException", new[] { "IsTerminating", isTerminating.ToString(), "Message", message });
                }
                else
                {
                    logger?.LogCritical(ex, "Caught unhandle exception: {Message}", message);
                    telemetryClient?.TrackException(ex, new[] { "Message", message });
                }
            }
            catch
            { }

            if (isTerminating)
            {
                // Flush plus a 2-second wait gives buffered telemetry time to be sent before the
                // process dies.
                if (telemetryClient != null)
                {
                    telemetryClient.Flush();
                    Thread.Sleep(2000);
                }
                // The exit code is the exception's HResult, or -1 when no exception object was
                // supplied.
                Environment.Exit(ex?.HResult ?? -1);
            }
        }
    }
}
