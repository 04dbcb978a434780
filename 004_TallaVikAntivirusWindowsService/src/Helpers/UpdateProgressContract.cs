using System.Security.AccessControl;
using System.Security.Principal;
using TallaVik.Antivirus.WindowsService.Enums;

namespace TallaVik.Antivirus.WindowsService.Helpers;

/// <summary>
/// The named events the service shares with the update progress viewer, which runs as the
/// signed-in user in that user's session.
/// </summary>
public static class UpdateProgressContract
{
    /// <summary>
    /// One event per stage, named after it, e.g. Global\TallaVikUpdateProgressRegistering.
    /// </summary>
    private const string StageEventPrefix = @"Global\TallaVikUpdateProgress";

    public static EventWaitHandle CreateSharedEvent(UpdateProgressStage stage)
        => CreateSharedEvent(StageEventPrefix + stage);

    /// <summary>
    /// Creates the manual-reset event, or opens it when it already exists. The Global\ prefix makes
    /// it visible from the user's session; the access list lets any signed-in user open it and wait
    /// on it (a plain OpenExisting asks for Modify as well as Synchronize).
    /// </summary>
    public static EventWaitHandle CreateSharedEvent(string name)
    {
        var security = new EventWaitHandleSecurity();
        security.AddAccessRule(new EventWaitHandleAccessRule(
            WindowsIdentity.GetCurrent().User!, EventWaitHandleRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
            AccessControlType.Allow));

        return EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, name, out _, security);
    }
}
