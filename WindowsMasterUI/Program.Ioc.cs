/*
 * Builds the one service provider behind Ioc.Default from command-line options, telemetry, a gRPC
 * client for the basic service, start-up services, anti-hack services, dialogs and view models. It
 * must run before anything is resolved from Ioc.Default, which accepts a single configuration.
 */
namespace WindowsMasterUI;

using CommunityToolkit.Mvvm.DependencyInjection;
using Grpc.Net.Client;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.WIC.WindowsMaster.ActivationHandlers;
using Microsoft.WIC.WindowsMaster.AntiHack;
using Microsoft.WIC.WindowsMaster.AntiHack.Client;
using Microsoft.WIC.WindowsMaster.AntiHack.Services;
using Microsoft.WIC.WindowsMaster.Boost.Services;
using Microsoft.WIC.WindowsMaster.Common;
using Microsoft.WIC.WindowsMaster.Common.Interfaces;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Microsoft.WIC.WindowsMaster.Common.Navigation;
using Microsoft.WIC.WindowsMaster.Common.Telemetry;
using Microsoft.WIC.WindowsMaster.Proto.BasicService;
using Microsoft.WIC.WindowsMaster.SystemUpdate.ViewModels;
using System;
using System.Collections.Generic;

public static partial class Program
{
    private static void ConfigureIocService()
    {
        // Environment.GetCommandLineArgs includes the program path as its first element, unlike
        // Main's args.
        var commandLineOptions = new CommandLineOptions(Environment.GetCommandLineArgs());
        var telemetryConfiguration = TelemetryConfiguration.CreateDefault();
        var processInfoModule = new ProcessInfoTelemetryModule();
        var softwareInfoModule = new SoftwareInfoTelemetryModule();
        // Both modules are initialized on the same configuration before the TelemetryClient is
        // built from it.
        processInfoModule.Initialize(telemetryConfiguration);
        softwareInfoModule.Initialize(telemetryConfiguration);

        // CommonStartup and UserProfileService are each registered as themselves and again as
        // IInitializable through a factory, so both registrations give the same instance.
        // GetSingletons<IInitializable>() yields CommonStartup and then UserProfileService, in
        // registration order. AntiHackHomePage is transient, so each resolve builds a new dialog.
        // The dialog table key, nameof(AntiHackHomePage), is the name that
        // ms-wm:Dialog/AntiHackHomePage passes to OpenDialog.
        Ioc.Default.ConfigureServices(new ServiceCollection()
            .AddLogging(builder => builder.AddDebug())
            .AddSingleton(telemetryConfiguration)
            .AddSingleton(processInfoModule)
            .AddSingleton(softwareInfoModule)
            .AddSingleton(new TelemetryClient(telemetryConfiguration))
            .AddSingleton(commandLineOptions)
            .AddSingleton<AppTelemetry>()
            // The basic service's address is a setting: --BasicServiceAddress=http://localhost:5101
            .AddSingleton(new BasicServiceProto.BasicServiceProtoClient(GrpcChannel.ForAddress(
                commandLineOptions.GetOption("BasicServiceAddress", "http://localhost:5101"))))
            .AddSingleton<CommonStartup>()
            .AddSingleton<IInitializable>(x => x.GetRequiredService<CommonStartup>())
            .AddSingleton<UserProfileService>()
            .AddSingleton<IInitializable>(x => x.GetRequiredService<UserProfileService>())
            .AddSingleton<AntiHackRuleSets>()
            .AddSingleton<AntiHackClientService>()
            .AddSingleton<AntiHackService>()
            .AddTransient<AntiHackHomePage>()
            .AddSingleton(new DialogManagerViewModel(new Dictionary<string, Type>
            {
                [nameof(AntiHackHomePage)] = typeof(AntiHackHomePage)
            }))
            .AddSingleton<NavigationViewModel>()
            .AddSingleton<ActivationHandler>()
            .AddSingleton<BoostService>()
            .AddSingleton<SystemUpdateViewModel>()
            .BuildServiceProvider());
    }
}
