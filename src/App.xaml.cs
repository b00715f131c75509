/*
 * Starts the application by creating a named mutex that stays open while the process runs, then
 * showing the main window and, if a command-line argument is given, opening it as a model. The
 * mutex is closed on exit.
 */
using System.Windows;

namespace ModelViewer
{
    public partial class App : Application
    {
        System.Threading.Mutex? installerMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Passing false means the mutex is created without this thread owning it, so nothing
            // has to be released.
            installerMutex = new System.Threading.Mutex(false, @"3dModelViewer.Personal.{7295A90E-1584-49A4-9743-A427B2F7E298}");
            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();
            // Only the first argument is opened, and only after the window has been shown. Any
            // further arguments are ignored.
            if (e.Args.Length != 0)
                window.OpenModel(e.Args[0]);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            installerMutex?.Close();
        }
    }
}
