namespace TallaVik.Antivirus.Installer1.CustomActions.Enums
{
    /// <summary>
    /// Defines the possible types of events that occur during software installation.
    /// </summary>
    public enum InstallerActionType
    {
        /// <summary>
        /// Sent to the UI as numbers; renumbering breaks the UI mapping.
        /// </summary>
        Preparing = 0,
        Downloading = 1,
        Installing = 2,
        Starting = 3,
        Uninstalling = 4,
        ClosingApp = 5,
        UninstallingSdk = 6
    }
}
