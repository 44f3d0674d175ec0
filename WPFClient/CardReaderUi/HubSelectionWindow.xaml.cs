/*
 * A dialog that opens with a login and password filled in and, once OK closes it, gives back the
 * hub URLs and credentials entered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CardReaderUi
{
    /// <summary>
    /// Asks for the hub URLs to connect to and the proxy's credentials.
    /// </summary>
    public sealed partial class HubSelectionWindow : Window
    {
        public HubSelectionWindow(string login, string password)
        {
            this.InitializeComponent();
            this.login.Text = login;
            this.password.Password = password;
        }

        public List<string> GetHubUrls()
        {
            // Takes one URL a line: "a\r\n\r\n b " splits into "a" and " b ", which trim to "a"
            // and "b".
            return this.hubUrls.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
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
            // Setting DialogResult closes the window and makes ShowDialog return true.
            this.DialogResult = true;
        }
    }
}
