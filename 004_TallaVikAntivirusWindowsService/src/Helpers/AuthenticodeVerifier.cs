using System;
using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.WindowsService.Helpers
{
    /// <summary>
    /// Verifies a file's Authenticode signature through WinVerifyTrust, the same chain Windows itself applies when
    /// running a signed executable. It proves the binary is unmodified and was signed with a certificate chaining to a trusted root.
    /// </summary>
    public static class AuthenticodeVerifier
    {
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/seccrypto/generic-verify-v2#remarks"/>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        // No UI is shown, so the check can't get stuck behind a message box for a user that is not watching.
        private const uint WTD_UI_NONE = 2;
        /// <summary>
        /// Tells WinVerifyTrust to check every certificate in the chain, not just the signing certificate itself.
        /// https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data
        /// </summary>
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        // The target being verified is a file on disk, pointed at by pFile.
        private const uint WTD_CHOICE_FILE = 1;
        // Verifies the signature and keeps the verification state until a WTD_STATEACTION_CLOSE call.
        private const uint WTD_STATEACTION_VERIFY = 1;
        // Releases the state data held by a WTD_STATEACTION_VERIFY call.
        // https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data
        private const uint WTD_STATEACTION_CLOSE = 2;
        /// <summary>
        /// Forces revocation to be checked offline against only what is already in the local machine's cache
        /// (it can't fetch a CRL or OCSP response over the network). Critical here since the update runs as
        /// SYSTEM, which has no user profile to cache a CRL/OCSP response under, so network retrieval would
        /// either fail outright or try, and fail, to write a cache entry as a nonexistent user.
        /// https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data
        /// </summary>
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        /// <summary>
        /// The file is not one this trust provider knows how to verify (for example, not a signable PE file).
        /// https://learn.microsoft.com/en-us/windows/win32/seccrypto/common-hresult-values
        /// </summary>
        private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
        /// <summary>
        /// The file has no embedded signature at all.
        /// https://learn.microsoft.com/en-us/previous-versions/troubleshoot/windows/win32/windows-install-error-messages
        /// </summary>
        private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        /// <summary>
        /// The file's contents no longer match what was signed, it was changed after signing.
        /// https://learn.microsoft.com/en-us/previous-versions/troubleshoot/windows/win32/windows-install-error-messages
        /// </summary>
        private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
        // Cert Errors: the signature itself is intact, but the certificate used to make it fails a policy check.
        // https://learn.microsoft.com/en-us/previous-versions/troubleshoot/windows/win32/windows-install-error-messages
        // See: https://learn.microsoft.com/en-us/windows/win32/seccrypto/common-hresult-values
        /// <summary>
        /// The certificate's signing chain doesn't end at a root the machine trusts.
        /// </summary>
        private const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
        /// <summary>
        /// The certificate is past its expiry date, and the signature isn't timestamped to prove it was signed
        /// while the certificate was still valid. <see href="https://learn.microsoft.com/en-us/windows/win32/wintrust/certificate-expires"/>.
        /// </summary>
        private const int CERT_E_EXPIRED = unchecked((int)0x800B0101);
        /// <summary>
        /// The certificate has been revoked, its issuer no longer vouches for it at all. Here the check succeeded and is conclusive.
        /// </summary>
        private const int CERT_E_REVOKED = unchecked((int)0x800B010C);
        /// <summary>
        /// Revocation could not be determined, the OCSP/CRL endpoint could not be reached, or responded with
        /// something unverifiable. Undecidable, NOT evidence of revocation.
        /// </summary>
        private const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E);
        /// <summary>
        /// The revocation server was unreachable. This is treated as undetermined, like
        /// CERT_E_REVOCATION_FAILURE.
        /// </summary>
        private const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);
        /// <summary>
        /// No cached revocation information was available for the certificate in WTD_CACHE_ONLY_URL_RETRIEVAL mode.
        /// Undecidable for the same reason as CERT_E_REVOCATION_FAILURE/CRYPT_E_REVOCATION_OFFLINE.
        /// </summary>
        private const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);
        /// <summary>
        /// Generic Authenticode validation: builds and checks the certificate chain against the machine's trust
        /// stores. The result is interpreted by <see cref="DescribeFailure"/>: TRUST_E_NOSIGNATURE when the file has
        /// no embedded signature, TRUST_E_BAD_DIGEST when its contents don't match the signature, and CERT_E_* codes
        /// when the signature is intact but its certificate doesn't pass policy.
        /// <seealso href="https://learn.microsoft.com/en-us/windows/win32/api/wintrust/nf-wintrust-winverifytrust">
        /// https://learn.microsoft.com/en-us/windows/win32/api/wintrust/nf-wintrust-winverifytrust</seealso>
        /// </summary>
        /// <param name="hwnd"> Owner window for verification UI; IntPtr.Zero, no UI is shown (see WTD_UI_NONE). </param>
        /// <param name="pgActionID"> Trust action GUID, always WINTRUST_ACTION_GENERIC_VERIFY_V2 here; passed as a pointer to the GUID. </param>
        /// <param name="pWVTData"> Pointer to a populated WINTRUST_DATA. </param>
        /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/wintrust/nf-wintrust-winverifytrust">WinVerifyTrust</see>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);
        /// <summary>
        /// Returns true when <paramref name="filePath"/> has a valid signature, where valid allows for a check that
        /// couldn't complete, specifically CERT_E_REVOCATION_FAILURE, CRYPT_E_REVOCATION_OFFLINE and
        /// CRYPT_E_NO_REVOCATION_CHECK. All three are called "revocation undetermined": the OCSP/CRL endpoint wasn't reachable in
        /// time, or its response signature couldn't be verified for another reason, or, for CRYPT_E_NO_REVOCATION_CHECK
        /// specifically, nothing cached. Neither is proof the certificate has been revoked, only revocation
        /// itself, natively returned, CERT_E_REVOKED, is.
        /// </summary>
        /// <param name="filePath">Received file full path post download</param>
        /// <param name="failureCode"> 0 when the signature verified, otherwise the WinVerifyTrust result.</param>
        /// <returns>True when the signature evaluates proper and is considered, False otherwise.</returns>
        public static bool IsSignatureValid(string filePath, out int failureCode)
        {
            // failureCode keeps the raw result even when an undetermined revocation still returns
            // true, so the caller can log it.
            failureCode = Verify(filePath);
            if (failureCode == 0)
            {
                return true;
            }
            // Only the three undetermined revocation codes pass. CERT_E_REVOKED and every other
            // code return false.
            return IsRevocationUndetermined(failureCode);
        }
        private static bool IsRevocationUndetermined(int code)
        {
            return code == CERT_E_REVOCATION_FAILURE
                || code == CRYPT_E_REVOCATION_OFFLINE
                || code == CRYPT_E_NO_REVOCATION_CHECK;
        }

        /// <summary>
        /// Gives a human-readable name for a failure code (for catch log outputs) from <see cref="IsSignatureValid(string, out int)"/>.
        /// </summary>
        /// <param name="code"> as the outputed code of <see cref="Verify(string)"/> and <see cref="IsSignatureValid(string, out int)"/> </param>
        /// <returns> A short description of the code. </returns>
        /// <seealso href="https://learn.microsoft.com/en-us/previous-versions/troubleshoot/windows/win32/windows-install-error-messages#error-codes"/>
        public static string DescribeFailure(int code)
        {
            // Codes not listed fall to the hex form, including the three undetermined ones. For
            // example, CERT_E_REVOCATION_FAILURE prints "WinVerifyTrust failed (0x800B010E)".
            return code switch
            {
                0 => "valid",
                TRUST_E_NOSIGNATURE => "file has no embedded signature",
                TRUST_E_BAD_DIGEST => "signature does not match file contents (tampered)",
                TRUST_E_SUBJECT_FORM_UNKNOWN => "file is not a recognized signable format",
                CERT_E_UNTRUSTEDROOT => "certificate does not chain to a trusted root",
                CERT_E_EXPIRED => "signing certificate expired and the signature is not timestamped",
                CERT_E_REVOKED => "signing certificate has been revoked",
                _ => $"WinVerifyTrust failed (0x{code:X8})",
            };
        }
        /// <summary>
        /// Runs <see cref="WinVerifyTrust(IntPtr, Guid, IntPtr)"/> over the file without any UI, then closes the verification state.
        /// 
        /// Returns the raw WinVerifyTrust verification result (0 when the file's embedded signature verified).
        /// <seealso href="https://learn.microsoft.com/en-us/previous-versions/troubleshoot/windows/win32/windows-install-error-messages#error-codes"/>
        /// </summary>
        private static int Verify(string filePath)
        {
            // No file handle is passed, so the file is opened by its path.
            var fileInfo = new WINTRUST_FILE_INFO
            {
                /// Size of the structure in bytes.
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                /// Full path of the file to verify.
                pcwszFilePath = filePath,
                /// No open handle; the file is opened by its path.
                hFile = IntPtr.Zero,
                /// No known subject type; WinVerifyTrust determines it.
                /// See https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_file_info
                pgKnownSubject = IntPtr.Zero
            };
            /// Unmanaged copy of the file information.
            IntPtr fileInfoBuffer = Marshal.AllocHGlobal((int)fileInfo.cbStruct);
            /// Unmanaged copy of the trust data, allocated below.
            IntPtr wintrustDataBuffer = IntPtr.Zero;

            try
            {
                /// Writes the file information into its unmanaged block.
                /// See References https://learn.microsoft.com/en-us/dotnet/api/system.runtime.interopservices.marshal.structuretoptr
                Marshal.StructureToPtr(fileInfo, fileInfoBuffer, false);

                // Fields not set here stay zero, including hWVTStateData, which the verify call
                // fills in.
                var wintrustData = new WINTRUST_DATA
                {
                    /// Size of the structure in bytes.
                    /// 
                    /// See reference above WINTRUST_DATA description fields.
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    /// no data display, no interaction, deemed a trust-only query from the on-disk file
                    dwUIChoice = WTD_UI_NONE,
                    /// Revocation is checked for every certificate of the chain.
                    fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                    /// The subject is a file on disk.
                    dwUnionChoice = WTD_CHOICE_FILE,
                    /// Points at where the data from our win api is read from. Specified by above WTD_CHOICE_FILE value.
                    pFile = fileInfoBuffer,
                    /// Verifies and keeps the state until the close call below.
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    /// cached-only, offline revocation behavior is stated explicitly.
                    dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
                };

                // The trust data goes into unmanaged memory so WinVerifyTrust can write its state
                // handle back into the same block.
                wintrustDataBuffer = Marshal.AllocHGlobal((int)wintrustData.cbStruct);
                Marshal.StructureToPtr(wintrustData, wintrustDataBuffer, false);

                // The verify result is kept here, before the close call, which could otherwise
                // replace it.
                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, wintrustDataBuffer);

                /// Reads back the state data set by the verify call and closes it.
                var closeData = Marshal.PtrToStructure<WINTRUST_DATA>(wintrustDataBuffer);
                // The block is read back to pick up the state handle set by the verify call.
                // Building a fresh struct would close with a zero handle and leave the state open.
                closeData.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(closeData, wintrustDataBuffer, false);
                // The close runs on every returned result. Its own return value is ignored.
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, wintrustDataBuffer);

                return result;
            }
            finally
            {
                // This is zero only when something failed before the trust data was allocated.
                if (wintrustDataBuffer != IntPtr.Zero)
                {
                    // Frees the marshalled fields of the structure before its block.
                    Marshal.DestroyStructure<WINTRUST_DATA>(wintrustDataBuffer);
                    Marshal.FreeHGlobal(wintrustDataBuffer); /// The allocated buffer freed after Destroyed data buffer
                }
                // DestroyStructure frees the unmanaged copy of the path string written by
                // StructureToPtr. FreeHGlobal alone would leave it behind.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoBuffer);
                Marshal.FreeHGlobal(fileInfoBuffer);
            }
        }

        /// <summary>
        /// Trust data passed to WinVerifyTrust.
        /// <seealso href="https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data"/>
        /// </summary>
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// Size of the structure in bytes, set by the caller.
            /// </summary>
            public uint cbStruct;
            /// <summary>
            /// All fields, including the unused ones, must stay in native order. cbStruct comes
            /// from Marshal.SizeOf, so dropping one changes the size and shifts every later offset.
            /// </summary>
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            /// <summary>
            /// Kind of UI WinVerifyTrust may show.
            /// </summary>
            public uint dwUIChoice;
            /// <summary>
            /// Revocation checks to apply.
            /// <seealso href="https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_data">Fields description</seealso>
            /// </summary>
            public uint fdwRevocationChecks;
            /// <summary>
            /// Kind of subject pointed at by the union member.
            /// </summary>
            public uint dwUnionChoice;
            /// <summary>
            /// Pointer to the WINTRUST_FILE_INFO struct holding data to verify.
            /// See https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_file_info
            /// </summary>
            public IntPtr pFile;
            /// <summary>
            /// Action on the verification state: verify, or close a state kept by an earlier verify.
            /// </summary>
            public uint dwStateAction;
            /// <summary>
            /// Verification state, set by WinVerifyTrust and released by the close action.
            /// </summary>
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            /// <summary>
            /// Trust provider flags, here cached-only URL retrieval.
            /// </summary>
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
        /// <summary>
        /// The file to verify.
        /// </summary>
        private struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Size of the structure in bytes, set by the caller.
            /// </summary>
            public uint cbStruct;
            /// <summary>
            /// Full path of the file, marshalled as a Unicode string.
            /// <seealso href="https://learn.microsoft.com/en-us/windows/win32/api/wintrust/ns-wintrust-wintrust_file_info"/>
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            /// <summary>
            /// Both stay zero: the file is opened by path and its subject type is left to
            /// WinVerifyTrust.
            /// </summary>
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }
    }
}
