using System.Diagnostics;
using TallaVik.Antivirus.WindowsService.Services;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Reason is "ok" when trusted. Otherwise it says why the client was refused.
    /// </summary>
    public readonly record struct ClientTrustResult(bool IsTrusted, string Reason);

    /// <summary>
    /// Decides whether the process at the other end of a connection may call the service.
    /// </summary>
    public static class SecurityValidator
    {
        private static readonly PublisherVerifier Publisher = new();

        /// <summary>
        /// Trusted when the image of process <paramref name="pid"/> carries a valid Authenticode
        /// signature of the publisher that signs this service. Throws when the process cannot be
        /// read, for example once it has exited.
        /// </summary>
        public static ClientTrustResult ValidateClient(int pid)
        {
            string? imagePath;
            using (var process = Process.GetProcessById(pid))
            {
                imagePath = process.MainModule?.FileName;
            }

            if (string.IsNullOrEmpty(imagePath))
            {
                return new ClientTrustResult(false, $"the image of process {pid} could not be read");
            }

            var result = Publisher.Verify(imagePath);
            return new ClientTrustResult(result.IsValid, result.Reason);
        }
    }
}
