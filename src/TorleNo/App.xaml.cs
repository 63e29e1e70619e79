/*
 * Shows the single MainWindow instance when the WPF application starts, through a Startup handler
 * attached in the constructor.
 */
using SelraNex;
using Microsoft.Win32;
using System.Windows;

namespace TorleNo
{
    public partial class App : Application
    {
        public App()
        {
            Startup += new StartupEventHandler(App_Startup);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            TorleNo.MainWindow.Instance.Show();
        }
    }
}
