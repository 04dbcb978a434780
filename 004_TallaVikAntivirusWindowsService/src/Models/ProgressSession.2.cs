using TallaVik.Antivirus.WindowsService.Enums;
using System.Threading;

namespace TallaVik.Antivirus.WindowsService.Models
{
    /// <summary>
    /// Represents the current state of the progress window, including the staging directory and the named events used to signal progress updates from the service to the viewer
    /// </summary>
    internal sealed class ProgressSession : IDisposable
    {
        /// <summary>
        /// Disposed by this session in Dispose, so the caller hands over ownership of every handle
        /// passed to the constructor.
        /// </summary>
        private readonly EventWaitHandle _closeEvent;
        /// <summary>
        /// Stages with no entry here are silently skipped by SignalStage.
        /// </summary>
        private readonly Dictionary<UpdateProgressStage, EventWaitHandle> _stageEvents;
        private readonly CancellationTokenSource _stagingCancellation;

        public ProgressSession(
            EventWaitHandle closeEvent,
            Dictionary<UpdateProgressStage, EventWaitHandle> stageEvents)
        {
            _closeEvent = closeEvent;
            _stageEvents = stageEvents;
            // Created here and owned by the session; only cancellation is exposed, never the token
            // itself.
            _stagingCancellation = new CancellationTokenSource();
        }

        public string? StagingDir { get; set; }
        public int ViewerProcessId { get; set; }

        /// <summary>
        /// Returns true when <see cref="CancelStaging"/> has been called.
        /// </summary>
        public bool IsStagingCancelled => _stagingCancellation.IsCancellationRequested;

        /// <summary>
        /// Signals the progress window event for the specified stage to signal the progress window to show relevant update progress
        /// </summary>
        /// <param name="stage">The stage for which to signal the progress window</param>
        public void SignalStage(UpdateProgressStage stage)
        {
            // A stage missing from the map is a no-op rather than an error.
            if (_stageEvents.TryGetValue(stage, out var evt))
                evt.Set();
        }

        public void CancelStaging() => _stagingCancellation.Cancel();
        public void RequestClose() => _closeEvent.Set();

        /// <summary>
        /// Disposes of the EventWaitHandle and CancellationTokenSource objects
        /// </summary>
        public void Dispose()
        {
            // Every stage handle and the close handle are disposed; calling SignalStage or
            // RequestClose afterwards uses disposed handles.
            foreach (var evt in _stageEvents.Values)
                evt.Dispose();

            // Cleared so a second Dispose finds no stage handles to dispose again.
            _stageEvents.Clear();
            _closeEvent.Dispose();
            _stagingCancellation.Dispose();
        }
    }
}
