/*
 * Payload that SendActionData serializes to JSON after the pipe prefix; Percentage may be null.
 */
using TallaVik.Antivirus.Installer1.CustomActions.Enums;

namespace TallaVik.Antivirus.Installer1.CustomActions.Models
{
    public class SessionActionInfo
    {
        public InstallerActionType Action { get; set; }

        public int? Percentage { get; set; }
    }
}
