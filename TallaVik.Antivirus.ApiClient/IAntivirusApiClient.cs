using System;
using System.Threading;
using System.Threading.Tasks;
using Optional;
using TallaVik.Antivirus.ApiClient.EventArgs;

namespace TallaVik.Antivirus.ApiClient
{
    /// <summary>
    /// Client of the product's backend: device registration, installer events and installer
    /// downloads.
    /// </summary>
    public interface IAntivirusApiClient
    {
        /// <summary>
        /// Raised once per whole percent of a running installer download.
        /// </summary>
        event EventHandler<DownloadProgressEventArgs> InstallerDownloadProgress;

        Task SendRegisterDeviceAsync(string customerId, string partnerId, bool silentMode);

        Task SendTermsAcceptedEventAsync(string customerId);

        Task SendUninstalledEventAsync(string customerId);

        /// <summary>
        /// Downloads the artifact to a new temp file ending in .msix. None when the backend has no
        /// such artifact or the download fails; throws OperationCanceledException when cancelled.
        /// </summary>
        Task<Option<string>> DownloadInstaller(string customerId, bool isStableChannel, string artifactType, CancellationToken cancellationToken);
    }
}
