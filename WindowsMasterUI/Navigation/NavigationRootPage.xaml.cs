/*
 * Hosts the app's root frame and turns view-model property changes into page navigation and dialog
 * display. The constructor resolves its services from the shared container and subscribes to the
 * navigation and dialog view models' PropertyChanged events. It then builds the XAML before
 * requesting the default page, so the frame exists if that request raises a selection change. It
 * also records a page view and, once loaded, the startup time.
 */
using Microsoft.ApplicationInsights;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.WIC.WindowsMaster.Boost.Services;
using Microsoft.WIC.WindowsMaster.SystemUpdate.ViewModels;
using Microsoft.WIC.WindowsMaster.Common.Navigation;
using System;
using System.ComponentModel;
using System.Diagnostics;
using Windows.Foundation.Metadata;

namespace WindowsMasterUI.Navigation
{
    public sealed partial class NavigationRootPage : Page
    {
        private readonly TelemetryClient _client;
        private readonly BoostService _boostService;
        private readonly SystemUpdateViewModel _systemUpdateViewModel;

        private readonly NavigationViewModel NavigationViewModel;
        private readonly DialogManagerViewModel DialogManagerViewModel;
        private Process _currentProcess;

        public NavigationRootPage()
        {
            _client = Ioc.Default.GetRequiredService<TelemetryClient>();
            _client.TrackPageView("NavigationRootPage");

            _boostService = Ioc.Default.GetRequiredService<BoostService>();
            _systemUpdateViewModel = Ioc.Default.GetRequiredService<SystemUpdateViewModel>();

            NavigationViewModel = Ioc.Default.GetRequiredService<NavigationViewModel>();
            // The handler uses rootFrame?., so a selection change raised before
            // InitializeComponent creates the frame is dropped instead of throwing.
            NavigationViewModel.PropertyChanged += OnSelectedNavigationItemChange;
            
            DialogManagerViewModel = Ioc.Default.GetRequiredService<DialogManagerViewModel>();
            DialogManagerViewModel.PropertyChanged += OnSelectedDialogItemChange;

            _currentProcess = Process.GetCurrentProcess();
            
            Loaded += (sender, e) =>
            {
                // This is wall-clock time from process start to the Loaded event; for example, a
                // start at 10:00:00.000 and a load at 10:00:01.250 give 1250.
                _client.TrackMetric("PageLoadedTime",
                    DateTime.Now.Subtract(_currentProcess.StartTime).TotalMilliseconds);
            };
            
            InitializeComponent();

            NavigateToDefaultPage();
        }

        private void OnSelectedNavigationItemChange(object sender, PropertyChangedEventArgs e)
        {
            // Other property notifications are ignored, and the suppressed transition means pages
            // swap without animation.
            if (e.PropertyName == nameof(NavigationViewModel.SelectedNavigationItem))
                rootFrame?.Navigate(NavigationViewModel.SelectedNavigationItem.TargetPage, null,
                    new SuppressNavigationTransitionInfo());
        }

        private void OnSelectedDialogItemChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DialogManagerViewModel.SelectedDialogItem))
            {
                // When the dialog type is unregistered, GetService returns null and nothing is
                // shown.
                var contentDialog = (ContentDialog)Ioc.Default.GetService(DialogManagerViewModel.SelectedDialogItem.DialogType);
                
                if (contentDialog != null)
                {
                    // WinUI needs XamlRoot set before ShowAsync, or the dialog cannot be
                    // displayed.
                    contentDialog.XamlRoot = XamlRoot;
                    // The task is discarded, so the dialog's result is not observed here.
                    _ = contentDialog.ShowAsync();
                }
                    
            }
        }

        private void NavigateToDefaultPage()
        {
            // The default page is chosen by its type name as a string.
            NavigationViewModel.Navigate(nameof(Microsoft.WIC.WindowsMaster.HealthCheck.Views.HealthCheckRootPage));
        }

        private void OnRootFrameNavigated(object sender, NavigationEventArgs e)
        {
        }
    }
}
