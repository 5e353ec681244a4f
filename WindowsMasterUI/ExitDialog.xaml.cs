using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace WindowsMasterUI
{
    public sealed partial class ExitDialog:Page 
    {
        public ExitDialog(string message)
        {
            // The page shows the given message. Its only action ends the whole application.
            this.InitializeComponent();
            this.information.Text = message;
        }

        private void confirmButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Exit();
        }
    }
}
