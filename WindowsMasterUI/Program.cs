/*
 * Starts the desktop UI. It first sets up services, telemetry and crash handlers, then refuses to
 * run elevated, relaunching itself through the shell user's token when it can. It then waits
 * briefly for the background service, loads the Windows App SDK when unpackaged, and lets only one
 * process own the "main" key before XAML starts. Later processes forward their activation to that
 * owner and return. Fatal paths record telemetry, show a message box and leave through Exit so
 * pending telemetry can be sent.
 */
namespace WindowsMasterUI;

using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.WIC.Common;
using Microsoft.WIC.WindowsMaster.Common.Extensions;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Microsoft.WIC.WindowsMaster.Common.Navigation;
using Microsoft.WIC.WindowsMaster.Proto.BasicService;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using PInvoke;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using File = System.IO.File;
using Process = System.Diagnostics.Process;

public static partial class Program
{
    /// <summary>
    /// Win32 access-right bits passed to OpenProcess, OpenProcessToken and DuplicateTokenEx in
    /// StartAsUnelevated.
    /// </summary>
    private const uint ProcessQueryInformation = 0x0400;
    private const uint TokenAssignPrimary = 0x0001;
    private const uint TokenDuplicate = 0x0002;
    private const uint TokenQuery = 0x0008;
    private const uint TokenAdjustDefault = 0x0080;
    private const uint TokenAdjustSessionId = 0x0100;

    /// <summary>
    /// Resolved at the top of Main from the IoC container; the crash handlers and every startup
    /// step read them, so they must be set before SetUnhandledExceptionHandler runs.
    /// </summary>
    private static TelemetryClient s_telemetryClient;
    private static ILogger<Application> s_logger;

    [DllImport("Microsoft.ui.xaml.dll")]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    static void Main()
    {
        // Must run first: the telemetry client, the logger and the command-line options used below
        // are all resolved from the container.
        ConfigureIocService();
        s_telemetryClient = Ioc.Default.GetService<TelemetryClient>();
        s_logger = Ioc.Default.GetService<ILogger<Application>>();
        SetUnhandledExceptionHandler();
        // May end the process: an elevated run either relaunches unelevated and exits with 0, or
        // shows a message and exits with 1.
        CheckAndRunAsUnelevated();
        // Blocks for about one second at most; if registration has not finished by then, its retry
        // loop keeps running in the background.
        RegisterToService().Wait();
        // Must come before the XAML calls below, because an unpackaged build needs the
        // bootstrapper to make the App SDK runtime loadable.
        InitializeAppSdk();

        try
        {
            XamlCheckProcessRequirements();
            WinRT.ComWrappersSupport.InitializeComWrappers();
            // Result blocks the STA thread until a non-owning process has handed its activation to
            // the owner.
            if (!CheckUniqueOrRedirectActivation().Result)
            {
                // exactly one instance is allowed
                return;
            }
            // Only the process that owns the key reaches this, so only it rewrites the protocol
            // registration.
            RegisterActivation();
            Application.Start(p =>
            {
                // Installs a dispatcher-backed context so awaits started on the UI thread resume
                // on it.
                var context = new DispatcherQueueSynchronizationContext(
                    DispatcherQueue.GetForCurrentThread());
                SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
        }
        catch (Exception e)
        {
            s_telemetryClient.TrackException(e);
            s_telemetryClient.TrackEvent("WM_STARTUP_UnknownError", [
                "Message", e.Message
            ]);
            System.Windows.MessageBox.Show(
                $"初始化程序组件时遇到异常(0x{e.HResult:X8})，请重新安装程序。", 
                "程序启动错误",
                System.Windows.MessageBoxButton.OK, 
                System.Windows.MessageBoxImage.Error);
            // The exception's HResult becomes the process exit code.
            Exit(e.HResult);
        }
    }

    private static void Exit(int code)
    {
        s_telemetryClient?.Flush();
        // Gives the telemetry channel time to send what Flush queued before the process is torn
        // down.
        Thread.Sleep(1000);
        Environment.Exit(code);
    }

    private static void SetUnhandledExceptionHandler()
    {
        // Some exceptions are not possible to catch here, e.g. library code on
        // other thread. However we have a logger to trace these situation
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            Exception exception;
            string message;
            // ExceptionObject need not be an Exception; then only its type name is reported, or
            // "Unknown type" when it is null.
            if (e.ExceptionObject is Exception)
            {
                exception = e.ExceptionObject as Exception;
                message = exception.Message;
            }
            else
            {
                exception = null;
                message = e.ExceptionObject?.GetType().Name ?? "Unknown type";
            }
            DefaultExceptionHandler.HandleException(
                exception, message, e.IsTerminating,
                s_logger, s_telemetryClient);
        };
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            // Marking it observed keeps the faulted task from escalating, so it is reported as
            // non-terminating.
            e.SetObserved();
            DefaultExceptionHandler.HandleException(
                e?.Exception, e?.Exception?.Message, false,
                s_logger, s_telemetryClient);
        };
    }

    private static void CheckAndRunAsUnelevated()
    {
        WindowsPrincipal wp = new(WindowsIdentity.GetCurrent());

        if (wp.IsInRole(WindowsBuiltInRole.Administrator))
        {
            var commandLineOptions = Ioc.Default.GetRequiredService<CommandLineOptions>();

            try
            {
                // The relaunch appends --Unelevated=True, so a child that is still elevated skips
                // another relaunch and falls through to the message below.
                if (!commandLineOptions.CheckOption("Unelevated", false)
                    && StartAsUnelevated(Environment.GetCommandLineArgs()))
                {
                    s_telemetryClient.TrackEvent("WM_STARTUP_StartAsUnelevated");
                    Exit(0);
                }
            }
            catch (Exception e)
            {
                // A failed relaunch is only recorded; execution continues to the message and
                // Exit(1), so an elevated process never gets past this method.
                s_telemetryClient.TrackException(e);
            }

            s_telemetryClient.TrackEvent("WM_STARTUP_RunAsAdminUser");
            System.Windows.MessageBox.Show("您当前使用的是管理员权限，为了系统安全请尝试切换为普通用户后运行。", 
                "程序启动错误",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Exit(1);
        }
    }

    private static void InitializeAppSdk()
    {
        try
        {
            // Packaged installs get the runtime through their package dependency, so the
            // bootstrapper is used only when unpackaged.
            if (!CommonExtensions.IsAppPackaged())
            {
                // A nonzero HRESULT is turned into an exception so the catch below reports it and
                // exits with that code.
                Bootstrap.TryInitialize(0x00010008, "", out var hr);
                if (hr != 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
            }
        }
        catch (Exception e)
        {
            s_telemetryClient.TrackEvent("WM_STARTUP_MissingAppSDK", [
                "Message", e.Message
            ]);
            System.Windows.MessageBox.Show(
                $"安装失败(0x{e.HResult:X8})，请重新安装程序。",
                "程序启动错误",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            Exit(e.HResult);
        }
    }

    private static bool StartAsUnelevated(string[] args)
    {
        // The shell window belongs to the desktop shell process of the signed-in user, whose token
        // is borrowed for the relaunch.
        var hwnd = User32.GetShellWindow();
        if (hwnd == IntPtr.Zero)
        {
            throw new Exception("Could not find shell window");
        }

        User32.GetWindowThreadProcessId(hwnd, out var proc);

        // Query-information access on the shell process is enough to open its token with duplicate
        // rights.
        if (!AdvApi32.OpenProcessToken(Kernel32.OpenProcess((Kernel32.ACCESS_MASK)ProcessQueryInformation,
            false, proc).DangerousGetHandle(), (Kernel32.ACCESS_MASK)TokenDuplicate,
            out var shellToken))
        {
            throw new Win32Exception();
        }

        // The higher integrity level process cannot duplicate the token with fewer
        // rights. Use manual defined rights instead of TokenAccess.TOKEN_ALL_ACCESS.
        var tokenAccessRights =
            TokenQuery |
            TokenAssignPrimary |
            TokenDuplicate |
            TokenAdjustDefault |
            TokenAdjustSessionId;
        // CreateProcessWithTokenW needs a primary token, so the shell token is duplicated as one
        // with the reduced rights above.
        if (!AdvApi32.DuplicateTokenEx(shellToken, (Kernel32.ACCESS_MASK)tokenAccessRights,
            IntPtr.Zero, Kernel32.SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation,
            AdvApi32.TOKEN_TYPE.TokenPrimary, out var usertoken))
        {
            throw new Win32Exception();
        }

        WindowsIdentity idUser = new(usertoken.DangerousGetHandle());
        WindowsPrincipal ppUser = new(idUser);
        // If the shell itself is elevated, a child started with its token would still be admin, so
        // the caller falls back to the error message.
        if (ppUser.IsInRole(WindowsBuiltInRole.Administrator))
        {
            // already admin, not createprocess as user
            return false;
        }

        var executable = Process.GetCurrentProcess().MainModule.FileName;
        var commandline = new StringBuilder(1024);
        char quote = '\"';
        commandline.Append(quote).Append(executable).Append(quote);
        // Enumerable.Append adds the flag at the end, and Skip(1) drops the executable path in
        // args[0]; for args ["C:\a\app.exe", "-x"] the result is "C:\a\app.exe" "-x"
        // "--Unelevated=True".
        args.Append("--Unelevated=True")
            .Skip(1).Aggregate(commandline, (sb, arg) => sb.Append(' ').Append(quote).Append(arg).Append(quote));

        Kernel32.PROCESS_INFORMATION process = new();
        Kernel32.STARTUPINFO si = new()
        {
            cb = Marshal.SizeOf<Kernel32.STARTUPINFO>()
        };

        // Start the process on the user desktop
        if (!WindowNative.CreateProcessWithTokenW(
            usertoken.DangerousGetHandle(),
            WindowNative.LogonFlags.None, executable,
            commandline.ToString(), WindowNative.CreationFlags.None,
            IntPtr.Zero, null, ref si, out process))
        {
            throw new Win32Exception();
        }

        // True tells the caller the child has started and this elevated process can exit.
        return true;
    }

    /// <summary>
    /// Timeouts and exceptions are only logged, so startup always continues whether or not the
    /// service answers.
    /// </summary>
    private static async Task RegisterToService()
    {
        try
        {
            const int ConnectTimeoutMSec = 1000;
            var task = StartRegisterToServiceTask();
            // WhenAny returns whichever finishes first; if the delay wins, the registration task
            // is still retrying.
            if (ReferenceEquals(await Task.WhenAny(task, Task.Delay(ConnectTimeoutMSec)), task))
            {
                s_telemetryClient.TrackEvent("WM_STARTUP_ServiceOk");
            }
            else
            {
                s_logger.LogWarning("Service connection timeout");
                s_telemetryClient.TrackEvent("WM_STARTUP_ServiceTimeout");
            }
        }
        catch (Exception e)
        {
            s_logger.LogError(e, "Caught exception in RegisterToService");
            s_telemetryClient.TrackException(e);
        }
    }

    private static Task StartRegisterToServiceTask()
    {
        // We have to run the register task in another worker thread because after
        // the service is killed, the client might block in this call.
        return Task.Run(async () =>
        {
            var basicGrpcService = Ioc.Default.GetRequiredService<BasicServiceProto.BasicServiceProtoClient>();
            
            var telemetry = Ioc.Default.GetRequiredService<AppTelemetry>();
            // Sent to the service so the version it returns can be compared against it.
            var clientVersion = telemetry?.Version;

            var request = new BasicServiceGetServiceVersionRequest
            {
                ClientVersion = clientVersion
            };
            int fail = 0;
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    var response = await basicGrpcService.GetServiceVersionAsync(request);
                    // A null response counts as a failed attempt but logs nothing.
                    if (response != null)
                    {
                        sw.Stop();
                        s_telemetryClient.TrackMetric("WM_STARTUP_RegisterToServiceInMs", sw.ElapsedMilliseconds);
                        s_telemetryClient.TrackEvent("WM_STARTUP_ServiceConnected");

                        var serviceVersion = response.ServiceVersion;
                        s_logger.LogInformation("Service Version {ServiceVersion}", serviceVersion);
                        if(serviceVersion != clientVersion)
                        {
                            s_logger.LogWarning("Service version mismatches: ClientVersion {ClientVersion}, ServiceVersion {ServiceVersion}", clientVersion, serviceVersion);
                            s_telemetryClient.TrackEvent("WM_STARTUP_ServiceVersionMismatch", [
                                "ClientVersion", clientVersion,
                                "ServiceVersion", serviceVersion
                                ]
                            );
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Only the first exception is logged, so repeated retries don't flood the log
                    // with the same error.
                    if (fail == 0)
                    {
                        s_logger.LogError(e, "Caught exception in StartRegisterToServiceTask");
                        s_telemetryClient.TrackEvent("WM_STARTUP_RegisterToServiceException", [
                            "Message", e.Message
                        ]);
                    }
                }
                // Post-increment: fail is 0 at the first failure, so the loop stops when it reads
                // 6, after the seventh failed attempt, with ten-second waits between attempts.
                if (fail++ > 5)
                {
                    s_logger.LogError("Cannot register to service after retry");
                    s_telemetryClient.TrackEvent("WM_STARTUP_RegisterToServiceError");
                    break;
                }

                // sleep then retry
                await Task.Delay(10000);
            }
        });
    }

    private static async Task<bool> CheckUniqueOrRedirectActivation()
    {
        // The first process to register "main" owns it; every later process sees IsCurrent as
        // false.
        AppInstance keyInstance = AppInstance.FindOrRegisterForKey("main");
        if (!keyInstance.IsCurrent)
        {
            var activatedEventArgs = AppInstance.GetCurrent().GetActivatedEventArgs();
            // The owner receives this process's activation, such as an ms-wm protocol launch;
            // returning false makes Main return without starting XAML.
            await keyInstance.RedirectActivationToAsync(activatedEventArgs);
            return false;
        }

        return true;
    }

    private static void RegisterActivation()
    {
        // We MUST unregister this activation at the end of the program
        var exePath = Assembly.GetExecutingAssembly().Location
            .Replace(".dll", ".exe");
        // The executable path followed by ",1" is the icon resource reference passed to the
        // registration.
        var iconPath = exePath + ",1";

        // Registrations of ms-wm that point at other executables are removed before this one is
        // added.
        RemoveIllegalRegisteredActivation("ms-wm", exePath);
        ActivationRegistrationManager.RegisterForProtocolActivation(
            "ms-wm", iconPath, "微软电脑管家", exePath);
    }

    /// <summary>
    /// Walks every subkey under the current user's WindowsAppRuntimeApplications key. Where a
    /// subkey's UrlAssociations maps the protocol to a ProgID whose open command resolves to an
    /// executable other than exePath (compared case-insensitively), that executable's protocol
    /// activation is unregistered. Entries without the protocol, without a resolvable command, or
    /// already pointing at exePath are left alone.
    /// </summary>
    private static void RemoveIllegalRegisteredActivation(string protocol, string exePath)
    {
        const string applicationsPath = 
            @"SOFTWARE\Microsoft\WindowsAppRuntimeApplications";
        using var regKey = Registry.CurrentUser.OpenSubKey(applicationsPath);
        if (regKey == null)
        {
            return;
        }

        var names = regKey.GetSubKeyNames();
        names.ForEach(name =>
        {
            var urlPath = name + @"\Capabilities\UrlAssociations";
            using var regUrl = regKey.OpenSubKey(urlPath, false);
            // regUrl is null when a subkey has no UrlAssociations; progId is then null and the
            // entry is skipped.
            var progId = (string)regUrl?.GetValue(protocol);
            if (progId != null)
            {
                var path = GetCommandPath(progId);
                if (path != null && !exePath.Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // This will remove the reg setting only
                        ActivationRegistrationManager.UnregisterForProtocolActivation(protocol, path);
                    }
                    catch // In case the path is incorrect
                    {
                    }
                }
            }
        });
    }

    /// <summary>
    /// Returns the executable path from the progId's open command, with environment variables
    /// expanded, or null when no command key or no command exists.
    /// </summary>
    private static string GetCommandPath(string progId)
    {
        var cmdPath = progId + @"\shell\open\command";
        using var regCmd = Registry.ClassesRoot.OpenSubKey(cmdPath, false);
        if (regCmd == null)
        {
            return null;
        }

        var command = (string)regCmd.GetValue("");
        if (command == null)
        {
            return null;
        }

        // Get first token
        var regex = new Regex("\"([^\"]+exe)\"", RegexOptions.IgnoreCase);
        // First looks for a quoted path ending in exe; for "C:\App\a.exe" "%1" this yields
        // C:\App\a.exe.
        var match = regex.Match(command);
        string path;
        if (match.Success)
        {
            path = match.Groups[1].Value;
        }
        else
        {
            var parts = command.Split(' ');
            List<string> targets = new();
            // Any stops at the first token ending in .exe, so targets keeps the tokens up to and
            // including it; C:\Program Files\a.exe %1 becomes C:\Program Files\a.exe. If no token
            // ends in .exe, the whole command is rebuilt.
            parts.Any(item =>
            {
                targets.Add(item);
                return item.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            });
            path = string.Join(' ', targets);
        }

        // Expands variables such as %ProgramFiles% so the result can be compared with the real
        // executable path.
        return Environment.ExpandEnvironmentVariables(path);
    }
}
