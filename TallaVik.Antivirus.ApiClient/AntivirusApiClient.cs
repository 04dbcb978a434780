/*
 * Sends requests to the backend through an injected HttpClient. Device registration and two
 * installer events are posted as JSON, and the installer package is streamed into a randomly named
 * .msix file in the temp folder. The posts throw when the status is not a success. The download
 * gives None on a bad status or on any failure other than the caller's own cancellation, and
 * deletes any partial file first. Download progress goes out through an event as whole
 * percentages, and each value is raised only once.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Optional;
using TallaVik.Antivirus.ApiClient.EventArgs;

namespace TallaVik.Antivirus.ApiClient
{
    internal class AntivirusApiClient : IAntivirusApiClient
    {
        private const string TermsAcceptedEventType = "TermsAccepted";
        private const string UninstalledEventType = "Uninstalled";

        private readonly HttpClient httpClient;

        public AntivirusApiClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public event EventHandler<DownloadProgressEventArgs>? InstallerDownloadProgress;

        public Task SendRegisterDeviceAsync(string customerId, string partnerId, bool silentMode) =>
            PostAsync(ApiRoutes.Devices, new DeviceRegistration(customerId, partnerId, silentMode));

        public Task SendTermsAcceptedEventAsync(string customerId) =>
            PostAsync(ApiRoutes.Events, new InstallerEvent(TermsAcceptedEventType, customerId));

        public Task SendUninstalledEventAsync(string customerId) =>
            PostAsync(ApiRoutes.Events, new InstallerEvent(UninstalledEventType, customerId));

        public async Task<Option<string>> DownloadInstaller(string customerId, bool isStableChannel, string artifactType, CancellationToken cancellationToken)
        {
            // The artifact type fills the {artifactType} slot, and both caller values are escaped.
            // For example, customer "a b" on the beta channel gives
            // ...?channel=beta&customerId=a%20b.
            var route = ApiRoutes.Installers.Replace("{artifactType}", Uri.EscapeDataString(artifactType)) +
                        $"?channel={(isStableChannel ? "stable" : "beta")}&customerId={Uri.EscapeDataString(customerId)}";
            // The File.Delete calls in the handlers below do not throw when this file was never
            // created, for example when the request itself fails.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".msix");

            try
            {
                // Headers only, so the body is read below in chunks and progress can be reported.
                using var response = await httpClient
                    .GetAsync(route, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                // A status that is not a success gives None before any file is created.
                if (!response.IsSuccessStatusCode)
                {
                    return Option.None<string>();
                }

                // Without a Content-Length header the length is 0, so every chunk computes 0 and
                // only one event, with 0, is raised.
                var length = response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                // The target is disposed before the method completes, so the file is closed when
                // the caller opens the returned path.
                await using var target = File.Create(path);
                var buffer = new byte[81920];
                long received = 0;
                // Starting at -1 makes the first chunk always raise an event, even at 0 percent.
                var reported = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;

                    // Each event makes a round trip to the installer UI, so it is raised only when
                    // the whole percent changes.
                    var percentage = length > 0 ? (int)(received * 100 / length) : 0;
                    // For example, 1,000,000 bytes read in full 81,920-byte chunks gives 8, 16, 24
                    // and so on, up to 100 on the last chunk. The product is taken in long, so
                    // large files do not overflow int.
                    if (percentage != reported)
                    {
                        reported = percentage;
                        // Handlers run inline on the download's thread. If a handler cancels the
                        // token, the download ends at the next write or read.
                        InstallerDownloadProgress?.Invoke(this, new DownloadProgressEventArgs(percentage));
                    }
                }

                return Option.Some(path);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                File.Delete(path);
                throw;
            }
            catch (Exception)
            {
                File.Delete(path);
                return Option.None<string>();
            }
        }

        /// <summary>
        /// Shared by the three Send methods. The body is serialised as JSON, and
        /// EnsureSuccessStatusCode throws HttpRequestException to the caller, unlike the download
        /// path.
        /// </summary>
        private async Task PostAsync<T>(string route, T body)
        {
            using var response = await httpClient.PostAsJsonAsync(route, body).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
        }
    }
}
