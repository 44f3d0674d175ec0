using System.Windows;

namespace CardReaderUi
{
    /// <summary>
    /// Asks for the card ID and password that sign in to the hubs.
    /// </summary>
    public sealed partial class ClientCreateWindow : Window
    {
        public ClientCreateWindow(string url)
        {
            this.InitializeComponent();
            this.urlLabel.Content = url;
        }

        public string getCardIdInfo()
        {
            return this.cardId.Text;
        }

        public string getPasswordInfo()
        {
            return this.password.Password;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
