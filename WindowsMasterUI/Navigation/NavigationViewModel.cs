/*
 * Holds the navigation entries, currently one for the health-check page, and the selected entry,
 * which Navigate sets by the target page's type name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media;
using Microsoft.WIC.WindowsMaster.HealthCheck.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.WIC.WindowsMaster.Common.Navigation
{
    /// <summary>
    /// Only HasWarning raises a change notification; the other properties do not notify bindings
    /// when set.
    /// </summary>
    public class NavigationItem : ObservableObject
    {
        private bool _hasWarning;

        public ImageSource Icon { get; set; }
        public bool HasWarning { get => _hasWarning; set => SetProperty(ref _hasWarning, value); }
        public string LocalizedName { get; set; }
        public Type TargetPage { get; set; }
    }

    /// <summary>
    /// The pages of the navigation list and the one that is selected.
    /// </summary>
    public class NavigationViewModel : ObservableObject
    {
        private NavigationItem _selectedNavigationItem;

        public ObservableCollection<NavigationItem> NavigationItemsList { get; } = new()
        {
            new NavigationItem { LocalizedName = "电脑体检", TargetPage = typeof(HealthCheckRootPage) }
        };

        /// <summary>
        /// Null until Navigate or a binding sets it.
        /// </summary>
        public NavigationItem SelectedNavigationItem
        {
            get => _selectedNavigationItem;
            set => SetProperty(ref _selectedNavigationItem, value);
        }

        public void Navigate(string pageName)
        {
            // Matches Type.Name, the class name without its namespace:
            // Navigate("HealthCheckRootPage") selects the entry. An unknown name assigns the
            // current item back, and SetProperty raises nothing.
            SelectedNavigationItem = NavigationItemsList.FirstOrDefault(x => x.TargetPage.Name == pageName) ?? SelectedNavigationItem;
        }
    }
}
