using System.Windows;

namespace WPFClient
{
    /// <summary>
    /// The program's start: opens the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new CardReaderUi.MainWindow().Show();
        }
    }
}
