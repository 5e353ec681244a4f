/*
 * Turns app activations into work on the UI thread. OnActivated reads a protocol activation's path
 * as type and parameter and queues Handle with the parsed HandleArgs, or with null when the path
 * has no slash or names no HandleType. A launch whose arguments pass CheckOption("Activate", true)
 * queues Handle(null). Handle then restores the main window and asks DialogManagerViewModel for
 * the named dialog, applies the stored anti-hack rule sets for LockEdge, logs any other command,
 * or only restores the window for null.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.WIC.WindowsMaster.AntiHack;
using Microsoft.WIC.WindowsMaster.AntiHack.Client;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Microsoft.WIC.WindowsMaster.Common.Navigation;
using Microsoft.Windows.AppLifecycle;
using System;
using Windows.ApplicationModel.Activation;
using WindowsMasterUI;

namespace Microsoft.WIC.WindowsMaster.ActivationHandlers
{
    /// <summary>
    /// The names are matched against the first segment of the link path, ignoring case.
    /// </summary>
    public enum HandleType
    {
        Dialog,
        Command
    }

    public class HandleArgs
    {
        public HandleType Type { get; set; }
        /// <summary>
        /// Everything after the first slash of the path.
        /// </summary>
        public string Parameter { get; set; }
    }

    /// <summary>
    /// Turns launches, "ms-wm:" links (ms-wm:Dialog/AntiHackHomePage, ms-wm:Command/LockEdge) and
    /// tray items into dialogs, commands or the main window.
    /// </summary>
    public class ActivationHandler
    {
        private readonly ILogger<ActivationHandler> _logger;
        private readonly DialogManagerViewModel _dialogManagerViewModel;
        private readonly AntiHackClientService _antiHackClientService;
        private readonly AntiHackRuleSets _antiHackRuleSets;
        // First resolved in MainWindow's constructor: the UI thread, where Handle must run.
        private readonly DispatcherQueue _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

        public ActivationHandler(ILogger<ActivationHandler> logger, DialogManagerViewModel dialogManagerViewModel,
            AntiHackClientService antiHackClientService, AntiHackRuleSets antiHackRuleSets)
        {
            _logger = logger;
            _dialogManagerViewModel = dialogManagerViewModel;
            _antiHackClientService = antiHackClientService;
            _antiHackRuleSets = antiHackRuleSets;
        }

        public void OnActivated(AppActivationArguments activatedEventArgs)
        {
            if (activatedEventArgs.Kind == ExtendedActivationKind.Protocol
                && activatedEventArgs.Data is IProtocolActivatedEventArgs protocol)
            {
                // A limit of two splits only at the first slash: ms-wm:Dialog/AntiHackHomePage
                // gives Dialog and AntiHackHomePage, and Command/a/b keeps a/b as the parameter.
                var parts = protocol.Uri.AbsolutePath.Split('/', 2);
                // Enum.TryParse also accepts numeric text, so 1/LockEdge parses as Command.
                _dispatcherQueue.TryEnqueue(() => Handle(parts.Length == 2 && Enum.TryParse<HandleType>(parts[0], true, out var type)
                    ? new HandleArgs { Type = type, Parameter = parts[1] }
                    : null));
            }
            else if (activatedEventArgs.Data is ILaunchActivatedEventArgs launch
                && new CommandLineOptions(launch.Arguments.Split(' ')).CheckOption("Activate", true))
            {
                // An Activate launch only brings the main window back.
                _dispatcherQueue.TryEnqueue(() => Handle(null));
            }
        }

        /// <summary>
        /// Null arguments, or a parsed number outside the two names, fall to the default case.
        /// </summary>
        public void Handle(HandleArgs? args)
        {
            var app = (App)Application.Current;
            switch (args?.Type)
            {
                case HandleType.Dialog:
                    app.RestoreMainWindow();
                    // OpenDialog ignores names that are not registered, so an unknown dialog name
                    // only restores the window.
                    _dialogManagerViewModel.OpenDialog(args.Parameter);
                    break;
                // The match is case-sensitive: lockedge falls to the next case and is logged as
                // unknown. This command does not restore the window.
                case HandleType.Command when args.Parameter == "LockEdge":
                    // Locks the browser settings that the anti-hack rules name.
                    _antiHackClientService.ApplyAntiHackRuleInfos(_antiHackRuleSets.GetAntiHackRuleSets());
                    break;
                case HandleType.Command:
                    _logger.LogWarning("Unknown command {Command}", args.Parameter);
                    break;
                default:
                    app.RestoreMainWindow();
                    break;
            }
        }
    }
}
