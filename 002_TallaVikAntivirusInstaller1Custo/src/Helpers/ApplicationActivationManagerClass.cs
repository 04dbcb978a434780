/*
 * Declares the COM interop types used to start a packaged app by its application user model ID.
 * Calling new on ApplicationActivationManagerClass makes the runtime create the COM class named by
 * its Guid, and its calls go through the IApplicationActivationManager interface.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.Installer1.CustomActions.Helpers
{
    /// <summary>
    /// Flags for ActivateApplication; UninstallNotifier passes None.
    /// </summary>
    internal enum ActivateOptions : uint
    {
        None = 0x00000000,
        DesignMode = 0x00000001,
        NoErrorUI = 0x00000002,
        NoSplashScreen = 0x00000004
    }

    [ComImport]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    internal class ApplicationActivationManagerClass : IApplicationActivationManager
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern int ActivateApplication(
            string appUserModelId,
            string arguments,
            ActivateOptions options,
            out uint processId);
    }

    [ComImport]
    [Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IApplicationActivationManager
    {
        /// <summary>
        /// Returns an HRESULT instead of throwing, so callers must test for a negative value. Both
        /// strings are marshaled as UTF-16 pointers.
        /// </summary>
        int ActivateApplication(
            [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string arguments,
            ActivateOptions options,
            out uint processId);
    }
}
