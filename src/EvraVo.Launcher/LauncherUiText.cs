/*
 * Supplies the launcher's user-facing strings in French or English, with the language fixed once
 * from a code passed to the constructor. Each property or formatting method hands a French and an
 * English variant to Text, which returns the English one only when that code was "en" in any
 * letter case; any other code, including a regional one such as "en-US", yields French. Fixed
 * labels are properties that rebuild their choice on each access. Messages that carry values are
 * methods that interpolate caller-formatted values into both variants before one is picked.
 * Instances hold no state beyond the language flag.
 */
namespace EvraVo.Launcher;

internal sealed class LauncherUiText
{
    /// <summary>
    /// The language argument must not be null, since Equals is called on it directly. It is
    /// compared ordinally and ignoring case, so "EN" or "En" select English while "en-GB" falls
    /// back to French. Switching language requires a new instance.
    /// </summary>
    public LauncherUiText(string language)
    {
        English = language.Equals("en", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Set once in the constructor and read by Text for every string, so all text from one instance
    /// is in the same language.
    /// </summary>
    public bool English { get; }
    /// <summary>
    /// Both variants are identical, so the window title does not change with the language; the same
    /// holds for Messages and the launcher progress line.
    /// </summary>
    public string WindowTitle => Text("EvraVo — Launcher", "EvraVo — Launcher");
    public string LauncherSubtitle => Text("LAUNCHER WINDOWS", "WINDOWS LAUNCHER");
    public string InstalledVersion => Text("VERSION INSTALLÉE", "INSTALLED VERSION");
    public string AvailableVersion => Text("VERSION DISPONIBLE", "AVAILABLE VERSION");
    public string Loading => Text("Chargement…", "Loading…");
    public string NotChecked => Text("Non vérifiée", "Not checked");
    public string Initializing => Text("Initialisation du launcher…", "Starting the launcher…");
    public string Check => Text("Vérifier", "Check");
    public string Install => Text("Installer", "Install");
    public string Update => Text("Mettre à jour", "Update");
    public string Play => Text("Jouer", "Play");
    public string Logs => Text("Ouvrir les journaux", "Open logs");
    public string GameFolder => Text("DOSSIER DU JEU", "GAME FOLDER");
    public string OpenFolder => Text("Ouvrir le dossier", "Open folder");
    public string Changelog => Text("Journal des modifications", "Changelog");
    public string Messages => Text("MESSAGES", "MESSAGES");
    public string NoMessages => Text("- Pas de message", "- No messages");
    public string Uninstall => Text("Désinstaller", "Uninstall");
    public string UninstallWindowTitle => Text("Désinstaller EvraVo", "Uninstall EvraVo");
    public string UninstallTitle => Text("Désinstaller le jeu", "Uninstall the game");
    public string UninstallExplanation => Text(
        "Cette opération supprime le jeu installé, les téléchargements et les fichiers temporaires. Le launcher, ses journaux et vos personnages sont conservés par défaut.",
        "This removes the installed game, downloads, and temporary files. The launcher, its logs, and your characters are preserved by default.");
    public string DeleteCharacters => Text("Supprimer les personnages", "Delete characters");
    public string DeleteCharactersWarning => Text(
        "Cette option supprime définitivement toutes les sauvegardes de personnages. Cette action est irréversible.",
        "This option permanently deletes every character save. This action cannot be undone.");
    /// <summary>
    /// The word to type stays "suppression" in the English variant too, so the confirmation keyword
    /// is the same whichever language is shown.
    /// </summary>
    public string TypeSuppression => Text(
        "Tapez exactement « suppression » pour autoriser la suppression complète :",
        "Type exactly “suppression” to authorize complete deletion:");
    public string Cancel => Text("Annuler", "Cancel");
    public string UninstallComplete => Text(
        "Le jeu a été désinstallé. Le launcher reste disponible.",
        "The game has been uninstalled. The launcher remains available.");
    public string UninstallCompleteWithCharacters => Text(
        "Le jeu et tous les personnages ont été supprimés.",
        "The game and all characters have been deleted.");
    public string UninstallFailed => Text(
        "La désinstallation n'a pas pu être terminée.",
        "The uninstall operation could not be completed.");

    public string NotInstalled => Text("Non installé", "Not installed");
    public string InitializationFailed => Text(
        "Le launcher n'a pas pu être initialisé.",
        "The launcher could not be initialized.");
    public string Searching => Text(
        "Recherche de la dernière version…",
        "Checking for the latest version…");
    public string CheckingLauncherUpdate => Text(
        "Vérification de la version du launcher…",
        "Checking the launcher version…");
    public string RestartingLauncher => Text(
        "Mise à jour vérifiée. Redémarrage du launcher…",
        "Update verified. Restarting the launcher…");
    public string GameNotInstalled => Text(
        "Le jeu n'est pas encore installé.",
        "The game is not installed yet.");
    public string UpToDate => Text(
        "Le jeu est à jour.",
        "The game is up to date.");
    public string UpdateReady => Text(
        "Une nouvelle version est prête à être installée.",
        "A new version is ready to install.");
    public string Unavailable => Text(
        "Indisponible",
        "Unavailable");
    public string OfflineAvailable => Text(
        "Serveur de mise à jour indisponible. La version installée peut être lancée hors ligne.",
        "The update server is unavailable. The installed version can still be played offline.");
    public string CloseGame => Text(
        "Fermez EvraVo avant d'installer la mise à jour.",
        "Close EvraVo before installing the update.");
    public string Downloading => Text(
        "Téléchargement de la release…",
        "Downloading the release…");
    public string Verifying => Text(
        "Vérification et installation…",
        "Verifying and installing…");
    public string InstallationComplete => Text(
        "Installation terminée",
        "Installation complete");
    public string ReadyToPlay => Text(
        "Le jeu est à jour et prêt à jouer.",
        "The game is up to date and ready to play.");
    public string UpdateFailed => Text(
        "La mise à jour a échoué. La version précédente a été conservée.",
        "The update failed. The previous version was preserved.");
    public string ErrorTitle => Text("EvraVo — Erreur", "EvraVo — Error");
    /// <summary>
    /// The version string is inserted verbatim; any prefix or formatting must already be applied by
    /// the caller.
    /// </summary>
    public string AvailableRelease(string version)
        => Text($"Release disponible — {version}", $"Available release — {version}");
    public string DownloadingLauncherUpdate(string version)
        => Text(
            $"Téléchargement automatique du launcher {version}…",
            $"Automatically downloading launcher {version}…");
    /// <summary>
    /// The fixed sentence comes first and the caller's details follow on their own line, separated
    /// by Environment.NewLine. Both variants are concatenated before Text picks one.
    /// </summary>
    public string LauncherUpdateFailed(string details)
        => Text(
            "La mise à jour automatique du launcher a échoué. La version actuelle reste utilisable." +
            Environment.NewLine + details,
            "The automatic launcher update failed. The current version remains usable." +
            Environment.NewLine + details);
    /// <summary>
    /// Details are appended after a colon on the same line, unlike LauncherUpdateFailed, which puts
    /// them on a new line.
    /// </summary>
    public string CheckFailed(string details)
        => Text(
            $"Impossible de vérifier les mises à jour : {details}",
            $"Unable to check for updates: {details}");
    /// <summary>
    /// The sizes and speed arrive already formatted, and "/s" is appended after the speed, so the
    /// speed string should carry its unit but no rate suffix. For example, "12 MB", "40 MB", "3 MB"
    /// and 4 give "Download — 12 MB / 40 MB — 3 MB/s — 4 connection(s)" in English.
    /// </summary>
    public string DownloadProgress(string received, string total, string speed, int connections)
        => Text(
            $"Téléchargement — {received} / {total} — {speed}/s — {connections} connexion(s)",
            $"Download — {received} / {total} — {speed}/s — {connections} connection(s)");
    /// <summary>
    /// The counts are printed as given with no percentage or range check; 3 and 10 give
    /// "Installation — 3 / 10 files" in English.
    /// </summary>
    public string InstallationProgress(int extracted, int total)
        => Text(
            $"Installation — {extracted} / {total} fichiers",
            $"Installation — {extracted} / {total} files");
    /// <summary>
    /// Same layout as DownloadProgress without the connection count, and identical in both
    /// languages.
    /// </summary>
    public string LauncherDownloadProgress(string received, string total, string speed)
        => Text(
            $"Launcher — {received} / {total} — {speed}/s",
            $"Launcher — {received} / {total} — {speed}/s");

    /// <summary>
    /// Both arguments are fully built by the caller before this runs, so every interpolation is
    /// evaluated even though only one result is kept.
    /// </summary>
    public string Text(string french, string english) => English ? english : french;
}
