/*
 * Follows the launcher's startup after setup: settings are saved and loaded, checked against the
 * shipped configuration, and used to build the install paths, logger and installation manager.
 * Other tests cover settings that must count as incomplete or invalid, and the configuration's
 * per-language pages and address rules.
 */
namespace EvraVo.Launcher.Core.Tests;

public sealed class SetupAndStartupTests
{
    /// <summary>
    /// Loaded anew on every access, with a loopback base address.
    /// </summary>
    private static LauncherConfiguration Configuration => UpdateHost.LoadShippedConfiguration("http://127.0.0.1:5080");

    /// <summary>
    /// Builds the settings the setup step saves; the language is given as "EN" and normalized.
    /// </summary>
    private static LauncherUserSettings SetupResult(string installRoot, string termsVersion = "1") => new()
    {
        SchemaVersion = 1,
        Language = LauncherLanguage.Normalize("EN"),
        InstallRoot = LauncherUserSettings.NormalizeInstallRoot(installRoot),
        AcceptedTermsVersion = termsVersion,
        AcceptedTermsAtUtc = DateTimeOffset.UtcNow
    };

    [Fact]
    public void SettingsSavedBySetupStartTheLauncher()
    {
        string root = Directory.CreateTempSubdirectory("evravo-").FullName;
        string settingsPath = Path.Combine(root, "settings", "launcher-settings.json");
        // The trailing separator checks that normalization drops it, so the game path asserted
        // below has no doubled separator.
        SetupResult(Path.Combine(root, "EvraVo") + Path.DirectorySeparatorChar).Save(settingsPath);

        LauncherUserSettings settings = LauncherUserSettings.LoadIfPresent(settingsPath)!;
        Assert.True(settings.IsCompleteFor(Configuration));
        InstallationPaths paths = new(settings.GetNormalizedInstallRoot());
        paths.EnsureWorkingDirectories();
        LauncherLogger logger = new(paths.Logs);
        InstallationManager manager = new(Configuration, paths, new ArchiveInstaller(), logger);
        manager.RecoverInterruptedInstallation();
        logger.Info("Launcher initialisé.");

        // Nothing is installed yet, so there is no build info.
        Assert.Null(manager.GetInstalledBuildInfo());
        Assert.Equal(Path.Combine(root, "EvraVo", "Game"), paths.Game);
        Assert.Contains("[INFO] Launcher initialisé.", File.ReadAllText(Path.Combine(paths.Logs, "launcher.log")));
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public void SettingsAreIncompleteWhenTheyDoNotMatchTheConfiguration()
    {
        string installRoot = Path.Combine(Path.GetTempPath(), "EvraVo");
        LauncherUserSettings settings = SetupResult(installRoot);

        // Each of these differs from the complete settings in one way: an older terms version,
        // schema version 2, the language "de", or a relative install root.
        Assert.False(SetupResult(installRoot, termsVersion: "0").IsCompleteFor(Configuration));
        Assert.False(new LauncherUserSettings { SchemaVersion = 2, Language = "fr", InstallRoot = installRoot, AcceptedTermsVersion = "1" }.IsCompleteFor(Configuration));
        Assert.False(new LauncherUserSettings { SchemaVersion = 1, Language = "de", InstallRoot = installRoot, AcceptedTermsVersion = "1" }.IsCompleteFor(Configuration));
        Assert.False(new LauncherUserSettings { SchemaVersion = 1, Language = "fr", InstallRoot = "Games", AcceptedTermsVersion = "1" }.IsCompleteFor(Configuration));
        Assert.True(settings.IsCompleteFor(Configuration));
    }

    [Fact]
    public void MissingOrUnreadableSettingsAndInvalidInstallRootsAreReported()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("evravo-").FullName, "launcher-settings.json");

        // A missing file gives null, while a malformed one throws. A blank root is an argument
        // error, and a relative root raises a LauncherException.
        Assert.Null(LauncherUserSettings.LoadIfPresent(path));
        File.WriteAllText(path, "{ not json");
        Assert.Throws<LauncherException>(() => LauncherUserSettings.LoadIfPresent(path));
        Assert.Throws<ArgumentException>(() => LauncherUserSettings.NormalizeInstallRoot("  "));
        Assert.Throws<LauncherException>(() => LauncherUserSettings.NormalizeInstallRoot("Games/EvraVo"));
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    [Fact]
    public void ConfigurationGivesPagesPerLanguageAndRefusesInsecureAddresses()
    {
        // Page addresses are built from the base address with the language in the file name.
        // Remote https addresses are allowed, while a plain http address to a non-loopback host
        // makes loading the configuration fail.
        Assert.Equal("http://127.0.0.1:5080/changelog-en.html", Configuration.GetChangelogUri("en").AbsoluteUri);
        Assert.Equal("http://127.0.0.1:5080/terms-fr.html", Configuration.GetTermsUri("fr").AbsoluteUri);
        Assert.True(Configuration.IsAllowedRemoteUri(new Uri("https://evravo.example/manifest.json")));
        Assert.Throws<LauncherException>(() => UpdateHost.LoadShippedConfiguration("http://evravo.example"));
    }
}
