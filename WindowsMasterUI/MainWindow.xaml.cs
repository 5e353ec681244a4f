/*
 * Main application window: a fixed-border window with a custom title bar whose Frame holds the
 * page chosen by App. Closing, the close button and minimize never exit; they hide or minimize the
 * window through BaseWindow helpers. The feedback button shows one reused settings dialog. The
 * base Menu event passes integer codes that become ActivationHandler requests or a process exit.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.WIC.Common;
using Microsoft.WIC.WindowsMaster.ActivationHandlers;
using Microsoft.WIC.WindowsMaster.Common.Views.Controls;
using Microsoft.WIC.WindowsMaster.Setting.Views;
using WindowsMasterUI.Navigation;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.WIC.WindowsMaster.Common.Extensions;
using Microsoft.WIC.WindowsMaster.Common.Interfaces;
using Microsoft.WIC.WindowsMaster.AntiHack.Client;
using Microsoft.WIC.WindowsMaster.AntiHack;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using PInvoke;
using WinRT;
using Microsoft.ApplicationInsights;

namespace WindowsMasterUI
{
    public sealed partial class MainWindow : Microsoft.WIC.Common.BaseWindow
    {
        private readonly ActivationHandler _activationHandler;
        private ContentDialog _settingHomeDialog;

        public MainWindow()
        {
            _activationHandler = Ioc.Default.GetRequiredService<ActivationHandler>();
            // Runs before InitializeComponent and uses the base-class Hwnd; clearing the resize
            // border stops the user from drag-resizing.
            SetWindowSizeFixed();
            this.InitializeComponent();
            SetCustomTitleBar();
            // Menu is raised by the base window with an integer code, which OnMenu maps to an
            // action.
            this.Menu += OnMenu;
            this.Closing += (sender, e) => HideWindow();
        }

        /// <summary>
        /// App sets the navigation page here, which lets it swap pages without reaching into the
        /// frame.
        /// </summary>
        public object RootFrameContent
        {
            get => rootFrame.Content;
            set => rootFrame.Content = value;
        }

        private void SetWindowSizeFixed()
        {
            int style = User32.GetWindowLong(Hwnd, User32.WindowLongIndexFlags.GWL_STYLE);
            // Only the thick-frame bit is cleared; all other style bits are kept.
            style &= ~(int)User32.SetWindowLongFlags.WS_THICKFRAME;
            User32.SetWindowLong(Hwnd, User32.WindowLongIndexFlags.GWL_STYLE, (User32.SetWindowLongFlags)style);
        }

        public void SetCustomTitleBar()
        {
            // Content extends over the title bar, and only TitleBarDragRegion acts as the drag
            // area.
            this.ExtendsContentIntoTitleBar = true;
            SetTitleBar(this.TitleBarDragRegion);
        }

        /// <summary>
        /// Uses the same DPI scaling as App's centering version but keeps the current position,
        /// since SWP_NOMOVE ignores the 0,0 coordinates; for example, at 120 dpi, 800x600 becomes
        /// 1000x750.
        /// </summary>
        public void SetWindowSize(int width, int height)
        {
            var dpi = User32.GetDpiForWindow(Hwnd);
            var scalingFactor = (float)dpi / 96;
            width = (int)(width * scalingFactor);
            height = (int)(height * scalingFactor);

            User32.SetWindowPos(Hwnd, 
                User32.SpecialWindowHandles.HWND_TOP, 
                0, 
                0, 
                width, 
                height, 
                User32.SetWindowPosFlags.SWP_NOMOVE);
        }

        private async void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is created lazily once and reused on later clicks.
            if (_settingHomeDialog is null)
            {
                _settingHomeDialog = new SettingHomeDialog();
            }
            // When another DialogWindow dialog is already open, the click does nothing, because
            // WinUI allows only one ContentDialog open at a time.
            if (DialogWindow.OpenedDialog != null)
            {
                return;
            }
            DialogWindow.OpenedDialog?.Hide();
            // A ContentDialog needs a XamlRoot before ShowAsync; borrowing the title bar's root
            // places it in this window.
            _settingHomeDialog.XamlRoot = TitleBarDragRegion.XamlRoot;
            await _settingHomeDialog.ShowAsync();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            MinimizeWindow();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            HideWindow();
        }

        /// <summary>
        /// Codes 0, 1, 2 and 4 are handled; 3 and any other value are ignored.
        /// </summary>
        private void OnMenu(object sender, int args)
        {
            switch (args)
            {
                case 0:
                    _activationHandler.Handle(new HandleArgs() { Type = HandleType.Dialog, Parameter = "AntiHackHomePage" });
                    break;
                case 1://手动查杀
                    // Passes null, which leaves the default behavior to ActivationHandler.
                    _activationHandler.Handle(null);
                    break;
                case 2://专注模式
                    var handleArgs = new HandleArgs() { Type = HandleType.Command, Parameter = "LockEdge" };
                    _activationHandler.Handle(handleArgs);
                    break;
                case 4://退出
                    // Ends the process immediately with exit code 0, without the hide-on-close
                    // path.
                    Environment.Exit(0);
                    break;
                default:
                    break;
            }
        }
    }
}
