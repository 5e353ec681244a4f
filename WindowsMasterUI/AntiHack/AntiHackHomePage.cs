/*
 * A dialog that lists every rule in AntiHackService.Rules as key\valuename = value and, on its
 * primary button, writes the rules through AntiHackClientService.
 */
using Microsoft.WIC.WindowsMaster.AntiHack.Client;
using Microsoft.WIC.WindowsMaster.AntiHack.Services;
using Microsoft.UI.Xaml.Controls;
using Microsoft.WIC.WindowsMaster.Common.Views.Controls;
using System.Linq;

namespace Microsoft.WIC.WindowsMaster.AntiHack
{
    /// <summary>
    /// The anti-hack dialog: lists the rules and applies them again.
    /// </summary>
    public class AntiHackHomePage : DialogWindow
    {
        public AntiHackHomePage(AntiHackService antiHackService, AntiHackClientService antiHackClientService)
        {
            Title = "防劫持";
            PrimaryButtonText = "立即修复";
            CloseButtonText = "关闭";
            // The list is filled once, from Rules as they stand when the page is built.
            Content = new ListView
            {
                ItemsSource = antiHackService.Rules.Select(x => $@"{x.Key}\{x.ValueName} = {x.Value}").ToList()
            };
            // Rules is read again at click time.
            PrimaryButtonClick += (sender, e) => antiHackClientService.ApplyAntiHackRuleInfos(antiHackService.Rules);
        }
    }
}
