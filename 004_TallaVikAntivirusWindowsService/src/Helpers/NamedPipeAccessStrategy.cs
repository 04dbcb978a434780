using System.IO.Pipes;
using System.Security.Principal;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Security for all service instance (Authenticated user & local admin).
    /// </summary>
    public static class NamedPipeAccessStrategy
    {
        /// <summary>
        /// Named pipe access control policy: authenticated users may read and write the pipe, and the owner of the
        /// service process gets the rights it needs to create and serve pipe instances.
        /// </summary>
        /// <returns> Authenticated user & Local admin security policy. </returns>
        public static PipeSecurity GetPublicPipeSecurity()
        {
            // A new PipeSecurity starts with no rules, so only the two rules below grant access.
            // SetAccessRule replaces any rule already held by that SID; AddAccessRule appends.
            var security = new PipeSecurity();

            // Authenticated Users excludes anonymous logons. Any other signed-in account, not just
            // administrators, can read and write the pipe.
            var authenticatedUsersSid = new SecurityIdentifier(
                WellKnownSidType.AuthenticatedUserSid, /// The Authenticated Users group SID.
                null /// No domain needed for this well-known SID.
            );

            /// Authenticated users may read and write the pipe.
            security.SetAccessRule(new PipeAccessRule(authenticatedUsersSid, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

            /// The owner of the service process may create and serve pipe instances.
            security.AddAccessRule(new PipeAccessRule(
             WindowsIdentity.GetCurrent().Owner,
             /// No ChangePermissions or TakeOwnership rights.
             PipeAccessRights.ReadData | PipeAccessRights.WriteData
             | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes
             | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
             | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
             System.Security.AccessControl.AccessControlType.Allow)
            );

            return security;
        }
    }
}
