using FENSAREN.Launcher.App;
using FENSAREN.Launcher.Core.Install;

namespace FENSAREN.Launcher.App;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Must run before the first window is created, because WinForms rejects
        // SetCompatibleTextRenderingDefault after that.
        ApplicationConfiguration.Initialize();
        // Install opens the setup window, Uninstall asks what may be removed,
        // a handoff runs the removal it carries, and anything else opens the
        // main window.
        var launch = LaunchArguments.Parse(args, Environment.ProcessPath);

        switch (launch.Mode)
        {
            case LauncherMode.Setup:
                // Not owned, so the wizard shows in the taskbar and is centred on the screen.
                Application.Run(new SetupForm(false));
                break;
            case LauncherMode.Uninstall:
                UninstallFlow.Ask();
                break;
            case LauncherMode.HandleUninstall:
                // A handoff carries the folder and what was chosen.
                UninstallFlow.Run(launch.UninstallFolder, launch.RemoveSettings);
                break;
            default:
                Application.Run(new MainForm(launch));
                break;
        }
    }
}
