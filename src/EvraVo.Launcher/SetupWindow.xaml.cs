/*
 * Runs a three-step first-run dialog: pick a language, pick an install root, then accept the
 * terms. One step counter decides which panel shows. Every step change or input event goes through
 * ShowStep, ApplyLanguage, RefreshInstallPathPreview and RefreshNavigation, which rebuild the
 * labels, the path preview and the Next button state. Choosing a supported language sets the
 * launcher-wide current language and creates the LauncherUiText used for labels. Finishing checks
 * that the folder is writable, then builds, saves and exposes a LauncherUserSettings and closes
 * with a true dialog result, while cancelling leaves Result null.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using EvraVo.Launcher.Core;

namespace EvraVo.Launcher;

public partial class SetupWindow : Window
{
    private readonly LauncherConfiguration configuration;
    private readonly string settingsPath;
    /// <summary>
    /// Null until a supported language is chosen; while it is null, labels show fixed bilingual
    /// text and error messages fall back to the raw exception message.
    /// </summary>
    private LauncherUiText? text;
    /// <summary>
    /// Current wizard step: 0 is language, 1 is install folder, 2 is terms; ShowStep keeps it in
    /// that range.
    /// </summary>
    private int step;
    /// <summary>
    /// Tag of the selected combo item, or empty when nothing or an untagged item is selected.
    /// </summary>
    private string language = string.Empty;

    public SetupWindow(
        LauncherConfiguration configuration,
        string settingsPath,
        LauncherUserSettings? existingSettings)
    {
        this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        this.settingsPath = settingsPath ?? throw new ArgumentNullException(nameof(settingsPath));

        InitializeComponent();
        // Prefers a non-blank saved install root, otherwise the configuration's expanded default.
        InstallPathTextBox.Text = existingSettings is not null && !string.IsNullOrWhiteSpace(existingSettings.InstallRoot)
            ? existingSettings.InstallRoot
            : configuration.GetExpandedInstallRoot();
        // Preselects the saved language only when it is supported; the match against item tags
        // ignores case.
        if (existingSettings is not null && LauncherLanguage.IsSupported(existingSettings.Language))
        {
            foreach (ComboBoxItem item in LanguageComboBox.Items)
            {
                if (string.Equals(item.Tag as string, existingSettings.Language, StringComparison.OrdinalIgnoreCase))
                {
                    LanguageComboBox.SelectedItem = item;
                    break;
                }
            }
        }

        // Renders step 0 so labels, the path preview and button states are set even before any
        // language is chosen.
        ShowStep(0);
    }

    /// <summary>
    /// Set only when the last step completes; it stays null after cancelling.
    /// </summary>
    public LauncherUserSettings? Result { get; private set; }

    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        language = (LanguageComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        // An unsupported or empty selection still overwrites language but keeps the previous text
        // and current language, and the refresh below then disables Next on step 0.
        if (LauncherLanguage.IsSupported(language))
        {
            LauncherLanguage.SetCurrent(language);
            text = new LauncherUiText(language);
            ApplyLanguage();
        }

        RefreshNavigation();
    }

    private void InstallPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshInstallPathPreview();
        RefreshNavigation();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = text?.Text("Choisir le dossier d'installation", "Choose the installation folder") ?? "EvraVo",
            Multiselect = false
        };

        try
        {
            // Opens the chooser at the typed folder only if that text normalizes and the folder
            // exists; otherwise the dialog picks its own starting place.
            var current = LauncherUserSettings.NormalizeInstallRoot(InstallPathTextBox.Text);
            if (Directory.Exists(current))
            {
                dialog.InitialDirectory = current;
            }
        }
        catch (Exception)
        {
            // The chooser can still be opened when the current text is not valid yet.
        }

        if (dialog.ShowDialog(this) == true)
        {
            InstallPathTextBox.Text = dialog.FolderName;
        }
    }

    private void OpenTermsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenTerms();
    }

    private void AcceptTermsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        RefreshNavigation();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (step > 0)
        {
            ShowStep(step - 1);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // Steps 0 and 1 only recheck the same condition that enables Next and then advance;
        // nothing is saved before the last step.
        if (step == 0)
        {
            if (!LauncherLanguage.IsSupported(language))
            {
                return;
            }

            ShowStep(1);
            return;
        }

        if (step == 1)
        {
            if (!TryGetInstallRoot(out _))
            {
                return;
            }

            ShowStep(2);
            return;
        }

        // On the last step, both the terms checkbox and the install root are checked again before
        // anything is written to disk.
        if (AcceptTermsCheckBox.IsChecked != true || !TryGetInstallRoot(out var installRoot))
        {
            return;
        }

        try
        {
            EnsureInstallRootIsWritable(installRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Goes back to the folder step first, because ShowStep re-validates the path and
            // clears the error label; setting the message afterwards keeps it visible.
            ShowStep(1);
            InstallPathErrorText.Text = text?.Text(
                "Impossible d'écrire dans ce dossier : " + exception.Message,
                "Unable to write to this folder: " + exception.Message)
                ?? exception.Message;
            return;
        }

        // Records the configuration's current terms version together with the UTC time of
        // acceptance.
        Result = new LauncherUserSettings
        {
            SchemaVersion = 1,
            Language = LauncherLanguage.Normalize(language),
            InstallRoot = installRoot,
            AcceptedTermsVersion = configuration.TermsVersion,
            AcceptedTermsAtUtc = DateTimeOffset.UtcNow
        };

        // Saving happens before DialogResult is set, so if Save throws, the window stays open even
        // though Result has already been assigned.
        Result.Save(settingsPath);
        DialogResult = true;
    }

    private void ShowStep(int newStep)
    {
        // Clamps out-of-range requests, so 3 becomes 2 and -1 becomes 0, and then shows only the
        // matching panel.
        step = Math.Clamp(newStep, 0, 2);
        LanguagePanel.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        InstallationPanel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        TermsPanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;

        ApplyLanguage();
        RefreshInstallPathPreview();
        RefreshNavigation();
    }

    private void ApplyLanguage()
    {
        // Without a chosen language, only the header and the three buttons get fixed bilingual
        // text; the other labels are left unchanged.
        if (text is null)
        {
            StepTitleText.Text = "Configuration / Setup";
            StepDescriptionText.Text = "Choisissez une langue pour continuer. / Choose a language to continue.";
            BackButton.Content = "Retour / Back";
            CancelButton.Content = "Annuler / Cancel";
            NextButton.Content = "Suivant / Next";
            return;
        }

        Title = text.Text("EvraVo — Configuration", "EvraVo — Setup");
        // Any step above 1 falls to the terms texts.
        StepTitleText.Text = step switch
        {
            0 => text.Text("Langue", "Language"),
            1 => text.Text("Dossier d'installation", "Installation folder"),
            _ => text.Text("Conditions d'utilisation", "Terms of use")
        };
        StepDescriptionText.Text = step switch
        {
            0 => text.Text(
                "La langue choisie sera utilisée par tout le launcher.",
                "The selected language will be used throughout the launcher."),
            1 => text.Text(
                "Le jeu et les fichiers de mise à jour resteront sur ce même disque.",
                "The game and update files will remain on the same drive."),
            _ => text.Text(
                "L'acceptation est obligatoire avant la première installation.",
                "You must accept the terms before the first installation.")
        };
        InstallPathLabelText.Text = text.Text(
            "Dossier principal du launcher",
            "Launcher root folder");
        BrowseButton.Content = text.Text("Parcourir…", "Browse…");
        FinalGamePathLabelText.Text = text.Text(
            "LE JEU SERA INSTALLÉ DANS",
            "THE GAME WILL BE INSTALLED IN");
        TermsInstructionText.Text = text.Text(
            "Utilisez le bouton ci-dessous pour ouvrir les conditions sur le site officiel, puis lisez-les avant de poursuivre.",
            "Use the button below to open the terms on the official website, then read them before continuing.");
        OpenTermsButton.Content = text.Text("Ouvrir les conditions", "Open the terms");
        AcceptTermsCheckBox.Content = text.Text(
            "J'accepte les conditions d'utilisation",
            "I accept the terms of use");
        BackButton.Content = text.Text("Retour", "Back");
        CancelButton.Content = text.Text("Annuler", "Cancel");
        NextButton.Content = text.Text("Suivant", "Next");
    }

    private void RefreshNavigation()
    {
        BackButton.IsEnabled = step > 0;
        // Next is enabled on step 0 for a supported language, on step 1 for a path that
        // normalizes, and on step 2 only when the terms box is ticked.
        NextButton.IsEnabled = step switch
        {
            0 => LauncherLanguage.IsSupported(language),
            1 => TryGetInstallRoot(out _),
            _ => AcceptTermsCheckBox.IsChecked == true
        };
    }

    private void RefreshInstallPathPreview()
    {
        // The preview is the root plus a Game subfolder, so D:\EvraVo gives D:\EvraVo\Game; an
        // invalid path blanks the preview and leaves the error message set by TryGetInstallRoot.
        if (TryGetInstallRoot(out var installRoot))
        {
            FinalGamePathText.Text = Path.Combine(installRoot, "Game");
            InstallPathErrorText.Text = string.Empty;
        }
        else
        {
            FinalGamePathText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Validates the current text through NormalizeInstallRoot and, as a side effect, sets or
    /// clears the error label. Only the listed exception types count as an invalid path; any other
    /// exception propagates.
    /// </summary>
    private bool TryGetInstallRoot(out string installRoot)
    {
        try
        {
            installRoot = LauncherUserSettings.NormalizeInstallRoot(InstallPathTextBox.Text);
            InstallPathErrorText.Text = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or LauncherException)
        {
            installRoot = string.Empty;
            InstallPathErrorText.Text = text?.Text(
                "Chemin invalide : " + exception.Message,
                "Invalid path: " + exception.Message) ?? exception.Message;
            return false;
        }
    }

    private void OpenTerms()
    {
        // No terms page opens until a supported language is chosen, because the terms link is
        // looked up per language.
        if (!LauncherLanguage.IsSupported(language))
        {
            return;
        }

        var termsUri = configuration.GetTermsUri(language);
        // UseShellExecute hands the URL to the system's default handler rather than starting it as
        // a program.
        Process.Start(new ProcessStartInfo
        {
            FileName = termsUri.AbsoluteUri,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Creates the folder if needed and writes one byte to a uniquely named temporary file.
    /// CreateNew refuses to reuse an existing file, DeleteOnClose removes the file when the stream
    /// is disposed, and the finally block deletes it if it still exists. IO and access errors
    /// propagate to the caller.
    /// </summary>
    private static void EnsureInstallRootIsWritable(string installRoot)
    {
        Directory.CreateDirectory(installRoot);
        var testPath = Path.Combine(installRoot, $".evravo-write-test-{Guid.NewGuid():N}.tmp");
        try
        {
            using var stream = new FileStream(
                testPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                1,
                FileOptions.DeleteOnClose);
            stream.WriteByte(0);
        }
        finally
        {
            if (File.Exists(testPath))
            {
                File.Delete(testPath);
            }
        }
    }
}
