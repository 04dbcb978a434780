/*
 * Creates a named manual-reset event whose explicit access list grants full control only to the
 * current user, LocalSystem and administrators. Processes running under those identities can then
 * open, signal and wait on it.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace TallaVik.Antivirus.Installer1.CustomActions.Helpers
{
    internal static class ProtectedEventHelper
    {
        /// <summary>
        /// Creates a named event accessible to the current user, LocalSystem and administrators.
        /// </summary>
        internal static EventWaitHandle Create(string name, ILogger logger)
        {
            var security = new EventWaitHandleSecurity();

            // User can be null for some identities; the rule is then skipped while LocalSystem and
            // administrators are still granted.
            var userIdentity = WindowsIdentity.GetCurrent().User;
            if (userIdentity is not null)
            {
                security.AddAccessRule(new EventWaitHandleAccessRule(
                    userIdentity,
                    EventWaitHandleRights.FullControl,
                    AccessControlType.Allow));
            }

            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow));

            security.AddAccessRule(new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow));

            // The event starts non-signaled, and manual reset keeps it signaled for every waiter
            // until it is reset. If the name already exists, the existing event is opened and the
            // given security is not applied, which is why only a warning follows.
            var handle = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, name, out var createdNew, security);

            if (!createdNew)
            {
                logger.LogWarning("Event '{EventName}' already existed and was not created by this action", name);
            }

            return handle;
        }
    }
}
