using TallaVik.Antivirus.WindowsService.Enums;

namespace TallaVik.Antivirus.WindowsService.Models;

/// <summary>
/// Everything the service knows about one update's progress window.
///
/// Holds the event handles used to signal the window, and the local staging
/// folder the window runs from.
/// </summary>
internal sealed class ProgressSession : IDisposable
{
    private EventWaitHandle _closeEvent;
    private Dictionary<UpdateProgressStage, EventWaitHandle> _stageEvents;
    /// <summary>
    /// Cancelled by ScheduleCleanup. StageAndLaunch checks it once staging ends, to drop work that
    /// finished too late.
    /// </summary>
    private readonly CancellationTokenSource _stagingCancellation;

    public ProgressSession(
        EventWaitHandle closeEvent,
        Dictionary<UpdateProgressStage, EventWaitHandle> stageEvents)
    {
        _closeEvent = closeEvent;
        _stageEvents = stageEvents;
        _stagingCancellation = new CancellationTokenSource();
    }

    /// Local directory the viewer runs from; null until staging has finished.
    public string? StagingDir { get; set; }

    /// PID of the viewer process; 0 when not started yet.
    public int ViewerProcessId { get; set; }

    public void SignalStage(UpdateProgressStage stage)
    {
        // Stages without an event are ignored. After Dispose the map is empty, so every stage is
        // ignored.
        if (_stageEvents.TryGetValue(stage, out var stageEvent))
            stageEvent.Set();
    }

    public void CancelStaging() => _stagingCancellation.Cancel();

    public bool IsStagingCancelled => _stagingCancellation.IsCancellationRequested;

    public void RequestClose() => _closeEvent.Set();

    /// <summary>
    /// The session owns every handle passed to it and releases them all here.
    /// </summary>
    public void Dispose()
    {
        foreach (var stageEvent in _stageEvents.Values)
            stageEvent.Dispose();
        _stageEvents.Clear();

        _closeEvent.Dispose();
        _stagingCancellation.Dispose();
    }
}
