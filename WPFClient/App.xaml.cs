using System.Windows;

namespace WPFClient
{
    /// <summary>
    /// The program's start: opens the main window, unless its constructor already hid it to the
    /// tray (it does so when the store holds connections).
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var window = new CardReaderUi.MainWindow();
            if (window.Visibility != Visibility.Hidden)
            {
                window.Show();
            }
        }
    }
}
