/*
 * A WinUI window that stays open when the user closes it and owns a tray icon. A close request is
 * cancelled and Closing is raised instead. Each tray menu item raises Menu with its index in the
 * item list, on the window's dispatcher queue. The icon is disposed once the window's Closed event
 * fires.
 */
using H.NotifyIcon.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System;
using System.Drawing;

namespace Microsoft.WIC.Common
{
    /// <summary>
    /// The program's window: its native handle, hiding on close and the tray icon whose menu
    /// raises <see cref="Menu"/> with the index of the chosen item.
    /// </summary>
    public class BaseWindow : Window
    {
        private readonly TrayIconWithContextMenu _trayIcon;

        public event EventHandler<int> Menu;

        public event EventHandler Closing;

        public IntPtr Hwnd { get; }

        public BaseWindow()
        {
            Hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            AppWindow.Closing += (sender, e) =>
            {
                e.Cancel = true;
                Closing?.Invoke(this, EventArgs.Empty);
            };

            _trayIcon = new TrayIconWithContextMenu
            {
                Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath).Handle,
                ToolTip = "WindowsMaster",
                ContextMenu = new PopupMenu()
            };
            // Null becomes a separator but still takes an index, so the last item reports 4, not
            // 3.
            string[] items = ["防劫持", "手动查杀", "专注模式", null, "退出"];
            for (var i = 0; i < items.Length; i++)
            {
                // A C# for-loop variable is shared by all its closures; without this copy, every
                // item would report 5.
                var index = i;
                _trayIcon.ContextMenu.Items.Add(items[i] == null
                    ? new PopupMenuSeparator()
                    : new PopupMenuItem(items[i], (s, e) => DispatcherQueue.TryEnqueue(() => Menu?.Invoke(this, index))));
            }
            // The icon only appears in the tray after Create.
            _trayIcon.Create();
            Closed += (sender, e) => _trayIcon.Dispose();
        }

        public void MinimizeWindow()
        {
            (AppWindow.Presenter as OverlappedPresenter)?.Minimize();
        }

        public void HideWindow()
        {
            AppWindow.Hide();
        }
    }
}
