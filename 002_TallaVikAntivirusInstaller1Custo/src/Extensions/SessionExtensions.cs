using System;
using System.Text.Json;
using TallaVik.Antivirus.Installer1.CustomActions.Enums;
using TallaVik.Antivirus.Installer1.CustomActions.Models;
using WixToolset.Dtf.WindowsInstaller;

namespace TallaVik.Antivirus.Installer1.CustomActions.Extensions
{
    public static class SessionExtensions
    {
        /// <summary>
        /// Prefix the installer UI uses to tell these messages apart from normal action data; it
        /// must match the UI side.
        /// </summary>
        public const string SessionDataPipeName = "TallaVikPipe:";

        /// <summary>
        /// Message sent to the installer UI to check whether the user canceled the installation.
        /// </summary>
        public const string CancellationCheckMessage = SessionDataPipeName + " Is installation cancelled check";

        /// <summary>
        /// MB_OKCANCEL, combined with Warning so the UI can answer Cancel.
        /// </summary>
        private const int MessageBoxOkCancel = 1;

        /// <summary>
        /// Sends current installation step to the installer UI.
        /// </summary>
        public static MessageResult SendActionData(this Session session, InstallerActionType action, int? percentage = null)
        {
            var data = new SessionActionInfo()
            {
                Action = action,
                Percentage = percentage,
            };

            // Enum values are serialized as numbers by default, so the UI reads the numeric action
            // codes.
            var pipeMessage = SessionDataPipeName + JsonSerializer.Serialize(data);

            using var record = new Record(1);
            record[1] = pipeMessage;

            return session.Message(InstallMessage.ActionData, record);
        }

        /// <summary>
        /// Determines whether the installation was canceled from the UI.
        /// Returns true when the cancellation check is answered with MessageResult.Cancel,
        /// or when the Message call throws InstallCanceledException.
        /// </summary>
        public static bool IsInstallationCancelled(this Session session)
        {
            try
            {
                // Field 0 of a record is its format template, so the text goes there with no data
                // fields.
                using var record = new Record(0);
                record[0] = CancellationCheckMessage;

                return session.Message(
                           InstallMessage.Warning | (InstallMessage)MessageBoxOkCancel,
                           record) == MessageResult.Cancel;
            }
            catch (InstallCanceledException)
            {
                return true;
            }
        }
    }
}
