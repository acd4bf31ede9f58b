/*
 * Confirms an uninstall, optionally with character deletion. Ticking the delete-characters box
 * reveals a warning and a confirmation box, and the confirm button stays disabled until the
 * trimmed input matches the required word exactly. On confirm, DeleteCharacters records the choice
 * and the dialog closes with true; cancelling closes with false.
 */
using System.Windows;

namespace EvraVo.Launcher;

public partial class UninstallWindow : Window
{
    /// <summary>
    /// Compared ordinally after trimming, so " suppression " passes but "Suppression" does not.
    /// </summary>
    private const string RequiredConfirmation = "suppression";
    private readonly LauncherUiText text;

    internal UninstallWindow(LauncherUiText text)
    {
        this.text = text ?? throw new ArgumentNullException(nameof(text));
        InitializeComponent();
        ApplyLanguage();
        RefreshConfirmationState();
    }

    /// <summary>
    /// Set only on confirm, so it stays false after cancelling.
    /// </summary>
    public bool DeleteCharacters { get; private set; }

    private void DeleteCharactersCheckBox_Changed(object sender, RoutedEventArgs e)
        => RefreshConfirmationState();

    private void ConfirmationTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => RefreshConfirmationState();

    private void RefreshConfirmationState()
    {
        var deleteCharacters = DeleteCharactersCheckBox.IsChecked == true;
        var visibility = deleteCharacters ? Visibility.Visible : Visibility.Collapsed;
        DeleteCharactersWarningText.Visibility = visibility;
        ConfirmationPromptText.Visibility = visibility;
        ConfirmationTextBox.Visibility = visibility;
        // With the box unticked, no confirmation text is needed; with it ticked, the exact word is
        // required.
        ConfirmButton.IsEnabled = !deleteCharacters
            || string.Equals(
                ConfirmationTextBox.Text.Trim(),
                RequiredConfirmation,
                StringComparison.Ordinal);
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var deleteCharacters = DeleteCharactersCheckBox.IsChecked == true;
        // Repeats the enable check at click time, so the outcome does not depend on the button
        // state alone.
        if (deleteCharacters
            && !string.Equals(
                ConfirmationTextBox.Text.Trim(),
                RequiredConfirmation,
                StringComparison.Ordinal))
        {
            return;
        }

        DeleteCharacters = deleteCharacters;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ApplyLanguage()
    {
        Title = text.UninstallWindowTitle;
        TitleText.Text = text.UninstallTitle;
        ExplanationText.Text = text.UninstallExplanation;
        DeleteCharactersCheckBox.Content = text.DeleteCharacters;
        DeleteCharactersWarningText.Text = text.DeleteCharactersWarning;
        ConfirmationPromptText.Text = text.TypeSuppression;
        CancelButton.Content = text.Cancel;
        ConfirmButton.Content = text.Uninstall;
    }
}
