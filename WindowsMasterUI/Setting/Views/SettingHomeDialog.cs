/*
 * A dialog with three switches for the Settings preferences held by UserProfileService. Each time
 * the dialog opens, it loads the stored Settings into the switches, or defaults when nothing is
 * stored. The primary button reads Settings again, overwrites its three fields from the switches
 * and saves them with AddOrUpdate. The close button has no handler, so it drops any changes made
 * to the switches.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.WIC.WindowsMaster.Common;
using Microsoft.WIC.WindowsMaster.Common.Models;
using Microsoft.WIC.WindowsMaster.Common.Views.Controls;

namespace Microsoft.WIC.WindowsMaster.Setting.Views
{
    /// <summary>
    /// Shows the Settings preferences and saves them through UserProfileService.
    /// </summary>
    public class SettingHomeDialog : DialogWindow
    {
        public SettingHomeDialog()
        {
            // Resolved from Ioc.Default in the constructor, so the dialog must not be created
            // before Program configures Ioc.
            var profiles = Ioc.Default.GetRequiredService<UserProfileService>();
            var selfStart = new ToggleSwitch { Header = "开机自动启动" };
            var autoUpdate = new ToggleSwitch { Header = "自动更新" };
            var experienceImprovement = new ToggleSwitch { Header = "加入用户体验改善计划" };

            Title = "设置";
            PrimaryButtonText = "保存";
            CloseButtonText = "取消";
            Content = new StackPanel { Children = { selfStart, autoUpdate, experienceImprovement } };

            Opened += (sender, e) =>
            {
                var settings = profiles.Get<Settings>() ?? new Settings();
                selfStart.IsOn = settings.SelfStart;
                autoUpdate.IsOn = settings.AutoUpdate;
                experienceImprovement.IsOn = settings.ExperienceImprovement;
            };
            PrimaryButtonClick += (sender, e) =>
            {
                // Fields of Settings other than these three are saved as Get returns them.
                var settings = profiles.Get<Settings>() ?? new Settings();
                settings.SelfStart = selfStart.IsOn;
                settings.AutoUpdate = autoUpdate.IsOn;
                settings.ExperienceImprovement = experienceImprovement.IsOn;
                profiles.AddOrUpdate(settings);
            };
        }
    }
}
