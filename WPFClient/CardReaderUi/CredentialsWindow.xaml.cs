using System.Windows;

namespace CardReaderUi
{
    /// <summary>
    /// Asks again for the login to one hub; the password is read from signInInfo.
    /// </summary>
    public sealed partial class CredentialsWindow : Window
    {
        public CredentialsWindow(string hubUrl)
        {
            this.InitializeComponent();
            this.urlLabel.Content = hubUrl;
        }

        public string getLoginName()
        {
            return this.loginName.Text;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
