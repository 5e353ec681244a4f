using Microsoft.UI.Xaml.Controls;

namespace Microsoft.WIC.WindowsMaster.Common.Views.Controls
{
    /// <summary>
    /// A dialog of the program; the one that is open is kept, since one ContentDialog at a time
    /// may be shown.
    /// </summary>
    public class DialogWindow : ContentDialog
    {
        public static DialogWindow OpenedDialog { get; private set; }

        public DialogWindow()
        {
            Opened += (sender, e) => OpenedDialog = this;
            Closed += (sender, e) =>
            {
                if (OpenedDialog == this)
                {
                    OpenedDialog = null;
                }
            };
        }
    }
}
