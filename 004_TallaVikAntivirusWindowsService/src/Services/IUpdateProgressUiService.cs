using TallaVik.Antivirus.WindowsService.Enums;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Shows the update progress window for the duration of a package update.
/// </summary>
public interface IUpdateProgressUiService
{
    /// <summary>
    /// Shows the progress window in the user's session.
    /// </summary>
    Task ShowAsync(string packagePath, string installDir, nint userToken);

    /// <summary>
    /// Moves the already-open window to the next stage.
    /// </summary>
    void SetStage(UpdateProgressStage stage);

    /// <summary>
    /// Marks the window for cleanup.
    /// </summary>
    void ScheduleCleanup();

    /// <summary>
    /// Dismisses the window.
    /// </summary>
    void Close();

    /// <summary>
    /// Progress windows currently open: one viewer pid per session, with that session's id.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<(int ProcessId, int SessionId)> FindOpenWindows();
}
