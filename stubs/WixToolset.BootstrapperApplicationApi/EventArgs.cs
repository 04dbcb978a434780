// Stands in for the Burn engine's event arguments that a bootstrapper application reads or sets.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    /// <summary>
    /// Status is an HRESULT: negative means failure.
    /// </summary>
    public class DetectCompleteEventArgs : EventArgs
    {
        public DetectCompleteEventArgs(int status) => Status = status;

        public int Status { get; }
    }

    public class PlanCompleteEventArgs : EventArgs
    {
        public PlanCompleteEventArgs(int status) => Status = status;

        public int Status { get; }
    }

    public class ApplyCompleteEventArgs : EventArgs
    {
        public ApplyCompleteEventArgs(int status) => Status = status;

        public int Status { get; }
    }

    /// <summary>
    /// Setting Cancel stops the apply.
    /// </summary>
    public class ExecuteProgressEventArgs : EventArgs
    {
        public ExecuteProgressEventArgs(int overallPercentage) => OverallPercentage = overallPercentage;

        public int OverallPercentage { get; }

        public bool Cancel { get; set; }
    }

    public class ExecutePackageBeginEventArgs : EventArgs
    {
        public string PackageId { get; }
    }

    /// <summary>
    /// A Windows Installer message from a package being applied; Result is the application's answer.
    /// </summary>
    public class ExecuteMsiMessageEventArgs : EventArgs
    {
        public int MessageType { get; }

        public string Message { get; }

        public Result Result { get; set; }
    }
}
