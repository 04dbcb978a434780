/*
 * Builds the access list for a named pipe that any signed-in user may talk to. Authenticated users
 * get read and write access. The owner SID of the current process token gets data, attribute and
 * permission-read rights, and also the right to create new pipe instances.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    public static class NamedPipeAccessStrategy
    {
        public static PipeSecurity GetPublicPipeSecurity()
        {
            var pipeSecurity = new PipeSecurity();

            var authenticatedUsersServiceIdentity = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // SetAccessRule replaces any existing rule for that SID instead of adding another.
            pipeSecurity.SetAccessRule(
                new PipeAccessRule(
                   authenticatedUsersServiceIdentity,
                   PipeAccessRights.ReadWrite,
                   AccessControlType.Allow));

            // Owner of the current process token; unlike the authenticated-users rule, this
            // identity's rule includes CreateNewInstance.
            var systemIdentity = WindowsIdentity.GetCurrent().Owner;
            pipeSecurity.AddAccessRule(
                new PipeAccessRule(
                    systemIdentity!,
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.CreateNewInstance |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadPermissions,
                    AccessControlType.Allow));

            return pipeSecurity;
        }
    }
}
