/*
 * Starts the application by showing a new MainWindow after the base startup has run.
 */
using System.Windows;

namespace DorleLia
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}
