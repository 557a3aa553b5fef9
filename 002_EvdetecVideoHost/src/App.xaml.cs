/*
 * Allows only one running copy by holding a named system mutex from startup until exit, and opens
 * the alternative window when the first argument is MEDIA_ELEMENTS.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading;

namespace EvdetecVideoHost
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {

        }

        static Mutex mutex = null;
        private object lcStartup = new object();

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            lock (lcStartup)
            {
                mutex = new Mutex(false, "EvdetecVideoWindow");
                // A zero timeout returns at once; false means another process already owns the
                // mutex.
                if (!mutex.WaitOne(0, false))
                {
                    //Program is already open!
                    mutex.Close();
                    // Clearing the field makes Application_Exit skip releasing a mutex this
                    // process never acquired.
                    mutex = null;
                    Shutdown();
                }

                // The match is exact and case-sensitive, and only the first argument is checked.
                if (e.Args.Count() > 0 && e.Args[0] == "MEDIA_ELEMENTS")
                {
                    StartupUri = new Uri("pack://application:,,,/MediaElementWindow.xaml");
                }
            }
        }
    }
}
