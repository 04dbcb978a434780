// Stands in for WiX's BootstrapperApplication base class: the engine handle and the engine's events.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public abstract class BootstrapperApplication
    {
        protected IEngine engine;

        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<PlanCompleteEventArgs> PlanComplete;
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;

        // Raised per package and per Windows Installer message; the stand-in engine's chain is
        // empty, so it never raises these two.
#pragma warning disable CS0067
        public event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
        public event EventHandler<ExecuteMsiMessageEventArgs> ExecuteMsiMessage;
#pragma warning restore CS0067

        /// <summary>
        /// The application's own run; the engine starts it and it returns when the application is done.
        /// </summary>
        protected abstract void Run();

        internal void Start(IEngine withEngine)
        {
            engine = withEngine;
            Run();
        }

        internal void OnDetectComplete(DetectCompleteEventArgs args) => DetectComplete?.Invoke(this, args);
        internal void OnPlanComplete(PlanCompleteEventArgs args) => PlanComplete?.Invoke(this, args);
        internal void OnApplyComplete(ApplyCompleteEventArgs args) => ApplyComplete?.Invoke(this, args);
        internal void OnExecuteProgress(ExecuteProgressEventArgs args) => ExecuteProgress?.Invoke(this, args);
    }
}
