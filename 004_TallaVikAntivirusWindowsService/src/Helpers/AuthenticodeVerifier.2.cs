using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Verifies an Authenticode (embedded signature) - signed file's trust and integrity
    /// using the OS <c>WinVerifyTrust</c> API with revocation checking enabled.
    /// </summary>
    public static class AuthenticodeVerifier
    {
        // WinVerifyTrust constants
        private const uint WTD_UI_NONE = 2;
        /// <summary>
        /// Revocation is checked for every certificate in the chain, not just the leaf.
        /// </summary>
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        // Use the locally cached CRL / OCSP response only - never open an outbound
        // HTTP connection for revocation lookup.
        const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        /// <summary>
        /// Generic Authenticode policy provider for WinVerifyTrust.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        // Failure codes returned by WinVerifyTrust.
        private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003); // file isn't a recognized signed format
        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100); // unsigned file - see DescribeFailure
        private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010); // file contents were modified
        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109); // chain doesn't lead to a trusted root
        private const int CERT_E_EXPIRED = unchecked((int)0x800B0101); // signing cert expired (no timestamp to save it)
        private const int CERT_E_REVOKED = unchecked((int)0x800B010C); // signing cert was explicitly revoked
        /// <summary>
        /// This and the next two codes are accepted by IsRevocationUndetermined; every other
        /// non-zero code rejects the file.
        /// </summary>
        private const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E); // no cached revocation data to check
        private const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013); // no cached revocation data
        private const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012); // revocation could not be checked

        /// <summary>
        /// Verifies that <paramref name="filePath"/> carries a valid Authenticode signature.
        /// </summary>
        /// <param name="filePath">Path of the file to verify.</param>
        /// <param name="failureCode">
        /// The <c>HRESULT</c> returned by WinVerifyTrust when verification fails or the
        /// trust is indeterminate; 0 on success.
        /// </param>
        /// <returns><c>true</c> if the signature chain validates and revocation isn't outright
        /// positive (a revoked cert, a tampered file, or a missing/unsigned file all return
        /// <c>false</c>. A revocation check that was merely unanswerable - no cached CRL/OCSP data,
        /// or the check could not be performed - is accepted, since that cannot be distinguished from a
        /// healthy offline machine.)</returns>
        public static bool IsSignatureValid(string filePath, out int failureCode)
        {
            // failureCode keeps the raw HRESULT even when the result is accepted, so callers can
            // log an undetermined revocation.
            failureCode = Verify(filePath);

            if (failureCode == 0)
                return true;

            // Non-zero doesn't necessarily mean the signature is bad now that we've
            // disabled all outbound revocation lookups. Three codes are recoverable because they
            // just mean "I couldn't check if the cert was revoked, but I verified the chain and
            // the signature itself" - accept them rather than rejecting a file that's otherwise
            // perfectly good.
            return IsRevocationUndetermined(failureCode);
        }

        private static bool IsRevocationUndetermined(int code)
        {
            return code == CERT_E_REVOCATION_FAILURE
                || code == CRYPT_E_REVOCATION_OFFLINE
                || code == CRYPT_E_NO_REVOCATION_CHECK;
        }

        /// <summary>
        /// Only the codes listed here get readable text; the accepted revocation codes fall to the
        /// hex form.
        /// </summary>
        public static string DescribeFailure(int code) => code switch
        {
            0 => "valid",
            TRUST_E_NOSIGNATURE => "file has no embedded signature",
            TRUST_E_BAD_DIGEST => "signature does not match file contents (tampered)",
            TRUST_E_SUBJECT_FORM_UNKNOWN => "file is not a recognized signable format",
            CERT_E_UNTRUSTEDROOT => "certificate does not chain to a trusted root",
            CERT_E_EXPIRED => "signing certificate expired and the signature is not timestamped",
            CERT_E_REVOKED => "signing certificate has been revoked",
            _ => $"WinVerifyTrust failed (0x{code:X8})"
        };

        private static int Verify(string filePath)
        {
            // Passing a path with no open handle lets WinVerifyTrust open the file itself.
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            // Both structures go to unmanaged memory because WINTRUST_DATA refers to the file info
            // by pointer.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal((int)fileInfo.cbStruct);
            IntPtr trustDataPtr = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                var trustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
                };

                trustDataPtr = Marshal.AllocHGlobal((int)trustData.cbStruct);
                Marshal.StructureToPtr(trustData, trustDataPtr, false);

                // A null window handle together with WTD_UI_NONE keeps verification silent in the
                // service.
                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, trustDataPtr);

                // Close the verification state so WinVerifyTrust doesn't hold on to handles/caches.
                var closeData = Marshal.PtrToStructure<WINTRUST_DATA>(trustDataPtr);
                // The state handle filled in by the verify call is read back so the close call
                // releases that same state.
                closeData.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(closeData, trustDataPtr, false);
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, trustDataPtr);

                return result;
            }
            finally
            {
                // DestroyStructure releases any marshalled fields before the memory is freed.
                if (trustDataPtr != IntPtr.Zero)
                {
                    // Frees the marshalled path string before the block itself is freed.
                    Marshal.DestroyStructure<WINTRUST_DATA>(trustDataPtr);
                    Marshal.FreeHGlobal(trustDataPtr);
                }
                // fileInfoPtr is allocated before the try, so it is always released here.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        // Native structures
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// Field order and types follow the native layout; cbStruct is set from this exact
            /// size.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The GUID is marshalled as a pointer, matching the native GUID* parameter.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            IntPtr pWVTData);
    }
}
