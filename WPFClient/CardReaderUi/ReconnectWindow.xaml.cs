using System.Windows;

namespace CardReaderUi
{
    /// <summary>
    /// Asks for the credentials of the proxy that a hub URL is reached through.
    /// </summary>
    public sealed partial class ReconnectWindow : Window
    {
        public ReconnectWindow(string url)
        {
            this.InitializeComponent();
            this.urlLabel.Content = url;
        }

        public string GetLogin()
        {
            return this.login.Text;
        }

        public string GetPassword()
        {
            return this.password.Password;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
