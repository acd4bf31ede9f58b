/*
 * Starts the launcher in one of two roles. With the apply arguments it acts as the self-update
 * helper and exits without a window; otherwise it records how the launcher was started and shows
 * the main window. ConfirmLauncherUpdate later acts once on that record.
 */
using System.Windows;
using EvraVo.Launcher.Core;

namespace EvraVo.Launcher;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Holds the outcome of the startup arguments from OnStartup until ConfirmLauncherUpdate
    /// consumes it.
    /// </summary>
    private LauncherUpdateStartupContext startupContext = LauncherUpdateStartupContext.None;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (LauncherSelfUpdater.TryReadApplyCommand(e.Args, out LauncherUpdateApplyCommand? command))
        {
            LauncherSelfUpdater.Apply(command);
            Shutdown();
            return;
        }

        startupContext = LauncherSelfUpdater.ReadStartupContext(e.Args);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>
    /// Returns true when the previous launcher update was rolled back, after telling the user.
    /// Otherwise, when a token was passed, it writes the confirmation the waiting helper polls for.
    /// Resetting the context makes any further call do nothing and return false.
    /// </summary>
    public bool ConfirmLauncherUpdate()
    {
        bool failed = startupContext.Failed;
        if (failed)
        {
            LauncherUiText text = new(LauncherLanguage.Text("fr", "en"));
            System.Windows.MessageBox.Show(
                MainWindow,
                text.LauncherUpdateFailed(text.Text(
                    "Le nouveau launcher n'a pas confirmé son démarrage ; la version précédente a été remise en place.",
                    "The new launcher did not confirm its start; the previous version was put back.")),
                text.ErrorTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        else if (startupContext.ConfirmationToken is not null)
        {
            LauncherSelfUpdater.Confirm(startupContext);
        }

        startupContext = LauncherUpdateStartupContext.None;
        return failed;
    }
}
