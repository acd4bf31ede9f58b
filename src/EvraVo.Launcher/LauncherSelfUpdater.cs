/*
 * Replaces the running launcher with a prepared newer one through a helper process. StartApplying
 * starts the prepared executable with the apply arguments. That helper, in Apply, waits for the
 * old launcher to exit and checks its own version and SHA-256 against the expected values. It then
 * moves the old executable to a ".previous" backup, copies itself over it and starts the result
 * with a confirmation token. The new launcher calls Confirm, which writes the token to a file
 * named after the helper's process id. If no matching token appears before the launcher exits or
 * two minutes pass, the helper kills it, puts the backup back and restarts the launcher with the
 * failure flag.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using EvraVo.Launcher.Core;

namespace EvraVo.Launcher;

internal static class LauncherSelfUpdater
{
    private const string ApplyArgument = "--apply-launcher-update";
    private const string ConfirmArgument = "--confirm-launcher-update";
    private const string FailedArgument = "--launcher-update-failed";
    private static readonly TimeSpan ParentExitTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromMinutes(2);

    public static string CurrentVersion { get; } = typeof(LauncherSelfUpdater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// A "LauncherUpdates" folder beside the user settings file.
    /// </summary>
    public static string UpdateRoot { get; } = Path.Combine(Path.GetDirectoryName(LauncherUserSettings.GetDefaultPath())!, "LauncherUpdates");

    /// <summary>
    /// The caller's own process id and path tell the helper which process to wait for and which
    /// file to replace. A fresh token ties the later confirmation to this one attempt.
    /// </summary>
    public static void StartApplying(PreparedLauncherUpdate prepared)
    {
        LauncherUpdateApplyCommand command = new(
            Environment.ProcessId,
            Environment.ProcessPath ?? throw new LauncherException(LauncherLanguage.Text(
                "Le chemin du launcher est introuvable.",
                "The launcher path cannot be found.")),
            prepared.Version,
            prepared.Sha256,
            Guid.NewGuid().ToString("N"));
        Start(
            prepared.ExecutablePath,
            ApplyArgument,
            command.ParentProcessId.ToString(CultureInfo.InvariantCulture),
            command.TargetPath,
            command.ExpectedVersion,
            command.ExpectedSha256,
            command.ConfirmationToken);
    }

    public static bool TryReadApplyCommand(string[] args, [NotNullWhen(true)] out LauncherUpdateApplyCommand? command)
    {
        // The list pattern requires exactly six arguments in this order, and a non-integer process
        // id yields no command.
        command = args is [ApplyArgument, var parent, var target, var version, var sha256, var token]
            && int.TryParse(parent, CultureInfo.InvariantCulture, out int parentProcessId)
            ? new LauncherUpdateApplyCommand(parentProcessId, target, version, sha256, token)
            : null;
        return command is not null;
    }

    public static LauncherUpdateStartupContext ReadStartupContext(string[] args)
    {
        // The confirm arguments must number exactly four, with an integer helper id, and the
        // failure flag must stand alone. Anything else, including no arguments, gives the empty
        // context.
        if (args is [ConfirmArgument, var token, var helper, var updateDirectory]
            && int.TryParse(helper, CultureInfo.InvariantCulture, out int helperProcessId))
        {
            return new LauncherUpdateStartupContext(token, helperProcessId, updateDirectory, false);
        }

        return args is [FailedArgument]
            ? LauncherUpdateStartupContext.None with { Failed = true }
            : LauncherUpdateStartupContext.None;
    }

    public static void Confirm(LauncherUpdateStartupContext context)
    {
        string confirmationPath = GetConfirmationPath(context.UpdateDirectory, context.HelperProcessId);
        string temporaryPath = confirmationPath + ".tmp";
        // Writing a temporary file and then renaming it means the helper, which reads the whole
        // file and compares it with the token, sees either no file or the complete token.
        File.WriteAllText(temporaryPath, context.ConfirmationToken);
        File.Move(temporaryPath, confirmationPath, overwrite: true);
    }

    // Runs in the helper: the prepared launcher, started by StartApplying from the update root.
    public static void Apply(LauncherUpdateApplyCommand command)
    {
        // If the old launcher is still running after the timeout, the helper leaves without
        // changing anything.
        if (!WaitForExit(command.ParentProcessId))
        {
            return;
        }

        // The helper is itself the new launcher, so its own file is what gets hashed and copied.
        string helperPath = Environment.ProcessPath!;
        string updateDirectory = Path.GetDirectoryName(helperPath)!;
        string backupPath = command.TargetPath + ".previous";
        bool replaced = false;
        Process? launcher = null;
        try
        {
            string sha256 = UpdateClient.ComputeSha256Async(helperPath, CancellationToken.None).GetAwaiter().GetResult();
            // Both checks ignore case, so upper- and lower-case hex hashes match.
            if (!CurrentVersion.Equals(command.ExpectedVersion, StringComparison.OrdinalIgnoreCase)
                || !sha256.Equals(command.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new LauncherException(LauncherLanguage.Text(
                    "Le nouveau launcher ne correspond pas à la version ou au SHA-256 attendus.",
                    "The new launcher does not match the expected version or SHA-256."));
            }

            File.Move(command.TargetPath, backupPath, overwrite: true);
            // Set only once the backup exists, so the restore below never moves a backup that was
            // not made.
            replaced = true;
            File.Copy(helperPath, command.TargetPath);
            launcher = Start(
                command.TargetPath,
                ConfirmArgument,
                command.ConfirmationToken,
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                updateDirectory);
            if (WaitForConfirmation(GetConfirmationPath(updateDirectory, Environment.ProcessId), command.ConfirmationToken, launcher))
            {
                File.Delete(backupPath);
                return;
            }

            launcher.Kill();
            // Waiting for the exit ensures the launcher process has ended before the backup is
            // moved back over its executable.
            launcher.WaitForExit();
        }
        catch (Exception exception) when (exception is LauncherException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
        finally
        {
            launcher?.Dispose();
        }

        if (replaced)
        {
            // Reached on every failure path that got past the backup step; the backup is moved
            // back over the new copy.
            File.Move(backupPath, command.TargetPath, overwrite: true);
        }

        // Disposing releases only the process handle; the restarted launcher keeps running and
        // shows the failure notice.
        Start(command.TargetPath, FailedArgument).Dispose();
    }

    private static string GetConfirmationPath(string updateDirectory, int helperProcessId)
        => Path.Combine(updateDirectory, $"confirmed-{helperProcessId}.txt");

    /// <summary>
    /// Returns false only when the process is still running after the timeout. GetProcessById
    /// throws ArgumentException when no process has that id, which counts as already exited.
    /// </summary>
    private static bool WaitForExit(int processId)
    {
        try
        {
            using Process parent = Process.GetProcessById(processId);
            return parent.WaitForExit(ParentExitTimeout);
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    /// <summary>
    /// Polls every 500 ms, so about 240 checks in two minutes. A launcher that exits without
    /// writing the token ends the wait at once.
    /// </summary>
    private static bool WaitForConfirmation(string confirmationPath, string token, Process launcher)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (!File.Exists(confirmationPath) || File.ReadAllText(confirmationPath) != token)
        {
            if (launcher.HasExited || stopwatch.Elapsed > ConfirmationTimeout)
            {
                return false;
            }

            Thread.Sleep(500);
        }

        return true;
    }

    private static Process Start(string executablePath, params string[] arguments)
    {
        // The argument-list constructor passes each argument as given, including paths with
        // spaces. A start failure becomes a LauncherException that names the path.
        ProcessStartInfo startInfo = new(executablePath, arguments) { UseShellExecute = false };
        try
        {
            return Process.Start(startInfo)!;
        }
        catch (Win32Exception exception)
        {
            throw new LauncherException(LauncherLanguage.Text(
                $"Impossible de démarrer {executablePath}.",
                $"Unable to start {executablePath}."), exception);
        }
    }
}
