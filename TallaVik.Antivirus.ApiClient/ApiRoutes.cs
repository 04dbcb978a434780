namespace TallaVik.Antivirus.ApiClient
{
    /// <summary>
    /// The backend's routes, relative to the base address (ApiBasePath); plain JSON over HTTP.
    /// </summary>
    public static class ApiRoutes
    {
        /// <summary>
        /// POST of a <see cref="DeviceRegistration"/>.
        /// </summary>
        public const string Devices = "api/devices";

        /// <summary>
        /// POST of an <see cref="InstallerEvent"/>.
        /// </summary>
        public const string Events = "api/events";

        /// <summary>
        /// GET with the query parameters channel (stable or beta) and customerId; answers the
        /// artifact's bytes with their length, or not-found.
        /// </summary>
        public const string Installers = "api/installers/{artifactType}";
    }

    public record DeviceRegistration(string CustomerId, string PartnerId, bool SilentMode);

    public record InstallerEvent(string Type, string CustomerId);
}
