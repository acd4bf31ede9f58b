/*
 * Runs the launcher's main window from start to finish. After the first render it loads the
 * embedded configuration and the stored user settings, opening a setup dialog when they are
 * missing or incomplete. It then builds the services, recovers any interrupted installation, and
 * checks for a launcher self-update before fetching the game manifest. The nullable fields hold
 * those services and the last known manifest and installed build. Together with the `initialized`
 * and `busy` flags they decide which buttons RefreshButtons enables. Every long operation sets
 * `busy` on entry and clears it in a `finally`, so buttons come back even after a failure.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using EvraVo.Launcher.Core;

namespace EvraVo.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts in French so that error text shown before the settings are read still has a language;
    /// InitializeAsync replaces it with the user's chosen language.
    /// </summary>
    private LauncherUiText text = new("fr");
    /// <summary>
    /// This and the following service fields stay null until InitializeAsync reaches them, which is
    /// why every handler null-checks what it uses and returns silently otherwise.
    /// </summary>
    private LauncherConfiguration? configuration;
    private InstallationPaths? paths;
    private LauncherLogger? logger;
    private UpdateClient? updateClient;
    private LauncherUpdateClient? launcherUpdateClient;
    private InstallationManager? installationManager;
    private GameUninstaller? gameUninstaller;
    private GameProcessService? gameProcessService;
    private ReleaseManifest? latestManifest;
    private BuildInfo? installedBuild;
    private LauncherUserSettings? userSettings;
    /// <summary>
    /// Set only after every service is built; the catch in InitializeAsync resets it, and
    /// RefreshButtons then disables every button.
    /// </summary>
    private bool initialized;
    private bool busy;

    public MainWindow()
    {
        InitializeComponent();
        // Initialization waits for the first render, so the window is already shown when it
        // becomes the Owner of the setup dialog or of error boxes.
        ContentRendered += MainWindow_ContentRendered;
        // Null-conditional because initialization may have failed before these clients were
        // created.
        Closed += (_, _) =>
        {
            updateClient?.Dispose();
            launcherUpdateClient?.Dispose();
        };
    }

    private async void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing first makes the initialization run only once, even if the event fires
        // again.
        ContentRendered -= MainWindow_ContentRendered;
        await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            // A missing resource becomes a LauncherException, which the outer catch logs and shows
            // to the user.
            using var configurationStream = typeof(MainWindow).Assembly.GetManifestResourceStream("EvraVo.Launcher.launcher.config.json")
                ?? throw new LauncherException(LauncherLanguage.Text("La configuration intégrée du launcher est introuvable.", "The embedded launcher configuration is missing."));
            configuration = LauncherConfiguration.Load(configurationStream, "EvraVo.Launcher.launcher.config.json");
            var settingsPath = LauncherUserSettings.GetDefaultPath();
            LauncherUserSettings? storedSettings = null;
            // An unreadable settings file counts as absent, so the user is sent through setup
            // again instead of initialization failing.
            try
            {
                storedSettings = LauncherUserSettings.LoadIfPresent(settingsPath);
            }
            catch (LauncherException)
            {
            }
            if (storedSettings is null || !storedSettings.IsCompleteFor(configuration))
            {
                var setupWindow = new SetupWindow(configuration, settingsPath, storedSettings) { Owner = this };
                // A cancelled setup shuts the application down before any service or working
                // directory is created.
                if (setupWindow.ShowDialog() != true || setupWindow.Result is null)
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                storedSettings = setupWindow.Result;
            }
            userSettings = storedSettings;
            // The language is applied globally and to the UI text before ApplyLanguage resets
            // every label to its placeholder.
            LauncherLanguage.SetCurrent(userSettings.Language);
            text = new LauncherUiText(userSettings.Language);
            ApplyLanguage();
            paths = new InstallationPaths(userSettings.GetNormalizedInstallRoot());
            paths.EnsureWorkingDirectories();
            InstallationLocationText.Text = paths.Game;
            InstallationLocationText.ToolTip = paths.Game;
            InstallationLocationBorder.Visibility = Visibility.Visible;
            logger = new LauncherLogger(paths.Logs);
            updateClient = new UpdateClient();
            launcherUpdateClient = new LauncherUpdateClient();
            installationManager = new InstallationManager(
                configuration,
                paths,
                new ArchiveInstaller(),
                logger);
            gameUninstaller = new GameUninstaller(paths, logger);
            gameProcessService = new GameProcessService(configuration, paths);
            // Recovery runs before the installed build is read, so the displayed version reflects
            // the state after recovery.
            installationManager.RecoverInterruptedInstallation();
            installedBuild = installationManager.GetInstalledBuildInfo();
            initialized = true;
            UpdateInstalledDisplay();
            logger.Info("Launcher initialisé.");
            // When App reports true here, the self-update check is skipped and only the game
            // manifest is checked.
            var launcherUpdateFailed = (System.Windows.Application.Current as App)?.ConfirmLauncherUpdate() == true;
            // A true result means a launcher update is being applied and shutdown was requested,
            // so the game check is skipped.
            if (!launcherUpdateFailed && await CheckForLauncherUpdateAsync())
            {
                return;
            }
            await CheckForUpdatesAsync();
        }
        catch (Exception exception)
        {
            // Any exception type lands here, unlike the narrower filters in the handlers below;
            // the finally block then disables every button.
            initialized = false;
            logger?.Error("Échec de l'initialisation du launcher.", exception);
            ShowError(exception.Message);
            StatusText.Text = text.InitializationFailed;
        }
        finally
        {
            RefreshButtons();
        }
    }


    /// <summary>
    /// Manual checks follow the same order as startup, with the launcher update first and the game
    /// manifest second.
    /// </summary>
    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        if (await CheckForLauncherUpdateAsync())
        {
            return;
        }
        await CheckForUpdatesAsync();
    }

    /// <summary>
    /// Returns true only after an update has been downloaded, handed to LauncherSelfUpdater and
    /// shutdown requested. It returns false when not initialized, when already current, or on one
    /// of the filtered failures.
    /// </summary>
    private async Task<bool> CheckForLauncherUpdateAsync()
    {
        if (!initialized || configuration is null || launcherUpdateClient is null)
        {
            return false;
        }

        var updateRequired = false;
        SetBusy(true);
        OperationProgress.Value = 0;
        ProgressText.Text = string.Empty;
        StatusText.Text = text.CheckingLauncherUpdate;
        try
        {
            // A single five-minute budget covers both the manifest request and the download.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var manifest = await launcherUpdateClient.GetLatestManifestAsync(
                configuration.GetLauncherUpdateManifestUri(),
                configuration,
                timeout.Token);
            if (!manifest.IsNewerThan(LauncherSelfUpdater.CurrentVersion))
            {
                logger?.Info($"Launcher {LauncherSelfUpdater.CurrentVersion} à jour.");
                return false;
            }

            // Separates failures: before an update is known, a failure is only logged; once one is
            // known, the user also sees an error.
            updateRequired = true;
            logger?.Info($"Mise à jour du launcher {LauncherSelfUpdater.CurrentVersion} vers {manifest.Version} disponible.");
            StatusText.Text = text.DownloadingLauncherUpdate(manifest.Version);
            var progress = new Progress<DownloadProgress>(value =>
            {
                OperationProgress.Value = value.Percentage;
                // The speed is cast to long, so fractional bytes per second are truncated before
                // formatting.
                ProgressText.Text = text.LauncherDownloadProgress(
                    FormatBytes(value.BytesReceived),
                    FormatBytes(value.TotalBytes),
                    FormatBytes((long)value.BytesPerSecond));
            });
            var preparedUpdate = await launcherUpdateClient.DownloadAndPrepareAsync(
                manifest,
                configuration,
                LauncherSelfUpdater.UpdateRoot,
                progress,
                timeout.Token);
            LauncherSelfUpdater.StartApplying(preparedUpdate);
            OperationProgress.Value = 100;
            StatusText.Text = text.RestartingLauncher;
            logger?.Info($"Mise à jour du launcher {manifest.Version} vérifiée ; redémarrage demandé.");
            // Returning true still runs the finally block, so `busy` is cleared while the
            // application closes.
            System.Windows.Application.Current.Shutdown();
            return true;
        }
        catch (Exception exception) when (
            exception is LauncherException or HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            logger?.Warning($"Vérification ou mise à jour du launcher impossible : {exception.Message}");
            if (updateRequired)
            {
                ShowError(text.LauncherUpdateFailed(exception.Message));
            }
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Fetches the game manifest and news messages and sets the status from how the installed
    /// version compares; on failure it clears latestManifest so the update button goes disabled.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (!initialized || configuration is null || updateClient is null)
        {
            return;
        }

        SetBusy(true);
        OperationProgress.Value = 0;
        ProgressText.Text = string.Empty;
        StatusText.Text = text.Searching;
        try
        {
            // Two minutes shared by the manifest request and the messages request.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            latestManifest = await updateClient.GetLatestManifestAsync(
                configuration.GetManifestUri(),
                configuration,
                timeout.Token);

            // A messages failure only empties the news panel; the manifest already loaded is kept.
            try
            {
                var messagesDocument = await updateClient.GetLauncherMessagesAsync(
                    latestManifest.GetMessagesUri(configuration),
                    configuration,
                    timeout.Token);
                // Falls back to "fr" when no settings are loaded, matching the initial UI
                // language.
                RenderLauncherMessages(messagesDocument.GetActiveMessages(userSettings?.Language ?? "fr", DateTimeOffset.UtcNow));
            }
            catch (Exception exception) when (exception is LauncherException or HttpRequestException or TaskCanceledException)
            {
                RenderLauncherMessages(Array.Empty<LocalizedLauncherMessage>());
                logger?.Warning($"Messages du launcher indisponibles : {exception.Message}");
            }
            AvailableVersionText.Text = latestManifest.Version;
            ReleaseTitleText.Text = text.AvailableRelease(latestManifest.Version);
            if (installedBuild is null)
            {
                StatusText.Text = text.GameNotInstalled;
            }
            else if (installedBuild.Version.Equals(latestManifest.Version, StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text = text.UpToDate;
            }
            else
            {
                StatusText.Text = text.UpdateReady;
            }
            logger?.Info($"Manifeste {latestManifest.Version} chargé.");
        }
        catch (Exception exception) when (exception is LauncherException or HttpRequestException or TaskCanceledException)
        {
            // Clearing the manifest makes RefreshButtons compute updateRequired as false,
            // disabling Install/Update.
            latestManifest = null;
            RenderLauncherMessages(Array.Empty<LocalizedLauncherMessage>());
            AvailableVersionText.Text = text.Unavailable;
            ReleaseTitleText.Text = string.Empty;
            logger?.Warning($"Vérification distante impossible : {exception.Message}");
            // With a build already installed, a failed check is reported as offline play being
            // available rather than as an error.
            StatusText.Text = installedBuild is null
                ? text.CheckFailed(exception.Message)
                : text.OfflineAvailable;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Downloads the package for latestManifest and installs it, reporting download and then
    /// extraction progress on the shared bar.
    /// </summary>
    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (!initialized || configuration is null || paths is null || updateClient is null || installationManager is null || gameProcessService is null || latestManifest is null)
        {
            return;
        }
        // Installing over a running game is refused before anything is downloaded.
        if (gameProcessService.IsGameRunning())
        {
            ShowError(text.CloseGame);
            return;
        }

        SetBusy(true);
        try
        {
            var downloadProgress = new Progress<DownloadProgress>(value =>
            {
                OperationProgress.Value = value.Percentage;
                ProgressText.Text = text.DownloadProgress(
                    FormatBytes(value.BytesReceived),
                    FormatBytes(value.TotalBytes),
                    FormatBytes((long)value.BytesPerSecond),
                    value.ActiveConnections);
            });
            StatusText.Text = text.Downloading;
            var packagePath = await updateClient.DownloadPackageAsync(
                latestManifest,
                configuration,
                paths,
                downloadProgress,
                CancellationToken.None);

            var extractionProgress = new Progress<ExtractionProgress>(value =>
            {
                OperationProgress.Value = value.Percentage;
                ProgressText.Text = text.InstallationProgress(value.FilesExtracted, value.TotalFiles);
            });
            StatusText.Text = text.Verifying;
            await installationManager.InstallAsync(packagePath, latestManifest, extractionProgress, CancellationToken.None);
            // Re-reads the installed build from disk rather than assuming the manifest version, so
            // the display and buttons match what was actually installed.
            installedBuild = installationManager.GetInstalledBuildInfo();
            UpdateInstalledDisplay();
            OperationProgress.Value = 100;
            ProgressText.Text = text.InstallationComplete;
            StatusText.Text = text.ReadyToPlay;
        }
        catch (Exception exception) when (exception is LauncherException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            logger?.Error("Échec de la mise à jour.", exception);
            StatusText.Text = text.UpdateFailed;
            ShowError(exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// No `initialized` check is made; the handler relies on the button being enabled only when a
    /// build is installed. Any exception from starting the game is shown.
    /// </summary>
    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (gameProcessService is null)
        {
            return;
        }

        try
        {
            gameProcessService.StartGame();
            logger?.Info("Jeu lancé.");
        }
        catch (Exception exception)
        {
            logger?.Error("Impossible de lancer le jeu.", exception);
            ShowError(exception.Message);
        }
    }

    private void LogsButton_Click(object sender, RoutedEventArgs e)
    {
        if (paths is null)
        {
            return;
        }
        OpenFolder(paths.Logs);
    }

    private void OpenInstallationFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (paths is null)
        {
            return;
        }

        // Falls back to the root directory when the game folder does not exist, for example after
        // an uninstall.
        OpenFolder(Directory.Exists(paths.Game) ? paths.Game : paths.Root);
    }

    private static void OpenFolder(string path)
    {
        // ArgumentList passes the path as a single argument, so paths containing spaces reach
        // explorer intact.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            UseShellExecute = true,
            ArgumentList = { path }
        });
    }

    private void ChangelogButton_Click(object sender, RoutedEventArgs e)
    {
        if (configuration is null || userSettings is null)
        {
            return;
        }

        OpenWebsite(configuration.GetChangelogUri(userSettings.Language));
    }

    /// <summary>
    /// Uninstalls after a confirmation dialog whose checkbox decides whether character saves are
    /// deleted too.
    /// </summary>
    private async void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (!initialized || configuration is null || gameUninstaller is null || gameProcessService is null)
        {
            return;
        }
        if (gameProcessService.IsGameRunning())
        {
            ShowError(text.CloseGame);
            return;
        }

        var confirmation = new UninstallWindow(text) { Owner = this };
        if (confirmation.ShowDialog() != true)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // The save directory is resolved on the UI thread. Only the uninstall itself runs on
            // the thread pool, so the window stays responsive.
            var characterSaveDirectory = configuration.GetCharacterSaveDirectory();
            await Task.Run(() => gameUninstaller.Uninstall(confirmation.DeleteCharacters, characterSaveDirectory));
            // Clearing the build makes the update button read Install and disables Play at the
            // next refresh.
            installedBuild = null;
            UpdateInstalledDisplay();
            OperationProgress.Value = 0;
            ProgressText.Text = string.Empty;
            StatusText.Text = confirmation.DeleteCharacters
                ? text.UninstallCompleteWithCharacters
                : text.UninstallComplete;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or LauncherException)
        {
            logger?.Error("Échec de la désinstallation.", exception);
            StatusText.Text = text.UninstallFailed;
            ShowError(exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Play is also enabled in RefreshButtons, which additionally requires `initialized`.
    /// </summary>
    private void UpdateInstalledDisplay()
    {
        InstalledVersionText.Text = installedBuild?.Version ?? text.NotInstalled;
        PlayButton.IsEnabled = installedBuild is not null && !busy;
    }

    private void SetBusy(bool value)
    {
        busy = value;
        RefreshButtons();
    }

    /// <summary>
    /// Recomputes every button from `initialized`, `busy`, latestManifest and installedBuild, so it
    /// must run after any of them changes.
    /// </summary>
    private void RefreshButtons()
    {
        CheckButton.IsEnabled = initialized && !busy;
        LogsButton.IsEnabled = initialized && !busy;
        OpenInstallationFolderButton.IsEnabled = initialized && !busy;
        ChangelogButton.IsEnabled = initialized && !busy;
        // A null uninstaller compares unequal to true, so the button stays disabled before
        // initialization.
        UninstallButton.IsEnabled = initialized && !busy && gameUninstaller?.HasManagedGameData() == true;
        PlayButton.IsEnabled = initialized && !busy && installedBuild is not null;
        // An update is required only when a manifest is known and either nothing is installed or
        // the versions differ.
        var updateRequired = latestManifest is not null &&
                             (installedBuild is null ||
                              !installedBuild.Version.Equals(latestManifest.Version, StringComparison.OrdinalIgnoreCase));
        UpdateButton.IsEnabled = initialized && !busy && updateRequired;
        UpdateButton.Content = installedBuild is null ? text.Install : text.Update;
    }

    /// <summary>
    /// Values below 1 GiB are always shown in MiB: 524288000 becomes "500.0 MiB" and 524288 becomes
    /// "0.5 MiB". 1610612736 becomes "1.50 GiB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes >= 1024L * 1024L * 1024L
            ? $"{bytes / 1024d / 1024d / 1024d:0.00} {LauncherLanguage.Text("Gio", "GiB")}"
            : $"{bytes / 1024d / 1024d:0.0} {LauncherLanguage.Text("Mio", "MiB")}";
    }

    private void ShowError(string message)
    {
        System.Windows.MessageBox.Show(this, message, text.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Resets every label to its localized placeholder; InitializeAsync calls it once, after
    /// settings load and before any service runs.
    /// </summary>
    private void ApplyLanguage()
    {
        Title = text.WindowTitle;
        LauncherSubtitleText.Text = $"{text.LauncherSubtitle} · v{LauncherSelfUpdater.CurrentVersion}";
        InstalledVersionLabelText.Text = text.InstalledVersion;
        AvailableVersionLabelText.Text = text.AvailableVersion;
        InstalledVersionText.Text = text.Loading;
        AvailableVersionText.Text = text.NotChecked;
        StatusText.Text = text.Initializing;
        InstallationLocationLabelText.Text = text.GameFolder;
        CheckButton.Content = text.Check;
        UpdateButton.Content = text.Install;
        PlayButton.Content = text.Play;
        ChangelogButton.Content = text.Changelog;
        MessagesHeadingText.Text = text.Messages;
        // Leaves the news panel showing its "no messages" placeholder until a manifest check fills
        // it.
        RenderLauncherMessages(Array.Empty<LocalizedLauncherMessage>());
        UninstallButton.Content = text.Uninstall;
        OpenInstallationFolderButton.Content = text.OpenFolder;
        LogsButton.Content = text.Logs;
    }

    /// <summary>
    /// Rebuilds the news panel from scratch on each call; the panel stays visible, and an empty
    /// list shows an italic placeholder.
    /// </summary>
    private void RenderLauncherMessages(IReadOnlyList<LocalizedLauncherMessage> messages)
    {
        MessagesPanel.Children.Clear();
        MessagesHeadingText.Visibility = Visibility.Visible;
        MessagesBorder.Visibility = Visibility.Visible;
        if (messages.Count == 0)
        {
            MessagesPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text.NoMessages,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(140, 123, 107)),
                FontStyle = System.Windows.FontStyles.Italic
            });
            return;
        }

        foreach (var message in messages)
        {
            // Severity matching is exact and case-sensitive; any other value, including null, gets
            // the default accent colour.
            var color = message.Severity switch
            {
                "critical" => System.Windows.Media.Color.FromRgb(224, 91, 91),
                "warning" => System.Windows.Media.Color.FromRgb(224, 161, 91),
                _ => System.Windows.Media.Color.FromRgb(215, 180, 122)
            };
            var border = new System.Windows.Controls.Border
            {
                BorderBrush = new SolidColorBrush(color),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(12, 7, 8, 9),
                Margin = new Thickness(0, 0, 0, 9),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 25, 29))
            };
            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = message.Title,
                Foreground = new SolidColorBrush(color),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            content.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = message.Body,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 221, 200)),
                TextWrapping = TextWrapping.Wrap
            });
            border.Child = content;
            MessagesPanel.Children.Add(border);
        }
    }

    private static void OpenWebsite(Uri uri)
    {
        // The shell opens the absolute URI with the system's default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        });
    }
}
