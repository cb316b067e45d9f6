using System;
using System.Windows;
using Ralmelix.Core;

namespace Ralmelix
{
    /// <summary>
    /// The program's start: a splash screen while the first instance starts up, then the App.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var app = new App();
            app.InitializeComponent();

            // A second launch only signals the running instance, and a minimized start shows no
            // window, so neither shows the splash. It closes once the main window has shown, or on exit.
            if (!App.IsAnotherInstanceRunning() && !AppUtil.HasLaunchMinimizedArgument(args))
            {
                var splash = new SplashScreen("Resources/Images/Blank.png");
                splash.Show(false);
                app.SetStartupSplash(splash);
            }

            return app.Run();
        }
    }
}
