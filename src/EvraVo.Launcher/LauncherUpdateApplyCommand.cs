/*
 * Holds one process id and four strings as an immutable value.
 */
namespace EvraVo.Launcher;

/// <summary>
/// Equality compares all five components by value.
/// </summary>
internal sealed record LauncherUpdateApplyCommand(
    int ParentProcessId,
    string TargetPath,
    string ExpectedVersion,
    string ExpectedSha256,
    string ConfirmationToken);
