/*
 * The page behind the health-check navigation entry. It shows a fixed heading above
 * SystemLibrary.OSName, with a margin of 24 on every side.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.WIC.WindowsMaster.Common;

namespace Microsoft.WIC.WindowsMaster.HealthCheck.Views
{
    /// <summary>
    /// The default page.
    /// </summary>
    public sealed class HealthCheckRootPage : Page
    {
        public HealthCheckRootPage()
        {
            Content = new TextBlock
            {
                Text = $"电脑体检\n{SystemLibrary.OSName}",
                Margin = new Thickness(24)
            };
        }
    }
}
