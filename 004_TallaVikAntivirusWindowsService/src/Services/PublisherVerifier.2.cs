using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using TallaVik.Antivirus.WindowsService.Helpers;
using TallaVik.Antivirus.WindowsService.Models;

namespace TallaVik.Antivirus.WindowsService.Services
{
    /// <summary>
    /// Verifies that a file was signed by the same publisher that signs this
    /// service. The expected publisher is read once from the running service's
    /// own signature.
    /// </summary>
    public class PublisherVerifier : IPublisherVerifier
    {
        /// <summary>
        /// Matched case-insensitively against each entry's full name, so only an entry at the
        /// package root counts, never one in a subfolder.
        /// </summary>
        private const string AppxSignatureEntryName = "AppxSignature.p7x";

        // An AppX signature block starts with "PKCX" magic, which has to be
        // stripped before the remaining CMS blob can be decoded.
        private readonly byte[] AppxP7xMagic = "PKCX"u8.ToArray();

        /// <summary>
        /// The own subject is read on the first Verify call and then kept. If reading fails, the
        /// null result is kept too, so every later Verify is rejected until the service restarts.
        /// </summary>
        private readonly Lazy<string> _expectedSubject = new(ReadOwnPublisherSubject);

        public ValidationResult Verify(string filePath)
        {
            // The Authenticode trust check runs first, so a subject is compared only for a file
            // whose signature already checks out.
            if (!AuthenticodeVerifier.IsSignatureValid(filePath, out var winTrustError))
            {
                return ValidationResult.Invalid(AuthenticodeVerifier.DescribeFailure(winTrustError));
            }

            // Null here covers every read failure: an unsigned executable, a package without a
            // signature entry, an undecodable blob or a signer whose signature does not check.
            var publisher = ReadPublisherSubject(filePath);
            if (publisher is null)
            {
                return ValidationResult.Invalid("signer certificate could not be read");
            }

            var expected = _expectedSubject.Value;
            // Without a known own publisher no file can pass, so this rejects instead of letting
            // anything through.
            if (expected is null)
            {
                return ValidationResult.Invalid("this service's own publisher could not be established");
            }

            // The whole subject distinguished name must match, ignoring case only. A subject that
            // shares just the CN with the expected one still fails.
            if (!string.Equals(publisher, expected, System.StringComparison.OrdinalIgnoreCase))
            {
                return ValidationResult.Invalid($"publisher '{publisher}' does not match expected '{expected}'");
            }

            return ValidationResult.Valid();
        }

        /// <summary>
        /// Every exception is turned into null, so the Lazy never throws and the caller gets a
        /// plain rejection reason.
        /// </summary>
        private static string? ReadOwnPublisherSubject()
        {
            try
            {
                var ownPath = Process.GetCurrentProcess().MainModule!.FileName!;
                return ReadExecutableSignerSubject(ownPath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the leaf-signer subject for the given update artifact. MSIX/AppX
        /// packages embed their signature as the archive entry
        /// <c>AppxSignature.p7x</c> instead of as an Authenticode trailer, so they
        /// are recognised by extension and the CMS blob is read directly.
        /// </summary>
        private string? ReadPublisherSubject(string filePath)
        {
            try
            {
                // Only the file extension decides which reader is used. A renamed package is read
                // as an executable and typically throws, which yields null.
                return IsAppxPackage(filePath)
                    ? ReadAppxSignerSubject(filePath)
                    : ReadExecutableSignerSubject(filePath);
            }
            catch
            {
                return null;
            }
        }

        private bool IsAppxPackage(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            return ext.Equals(".msix", System.StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".appx", System.StringComparison.OrdinalIgnoreCase);
        }

        private static string? ReadExecutableSignerSubject(string filePath)
        {
            // Built from a signed file path, the certificate is the one embedded in the
            // Authenticode signature. An unsigned file throws, and the caller turns that into
            // null.
            using var cert = new X509Certificate2(filePath);
            return cert.Subject;
        }

        private string? ReadAppxSignerSubject(string packagePath)
        {
            using var archive = ZipFile.OpenRead(packagePath);
            var entry = archive.Entries.FirstOrDefault(e
                => string.Equals(e.FullName, AppxSignatureEntryName, System.StringComparison.OrdinalIgnoreCase));
            if (entry is null) return null;

            using var entryStream = entry.Open();
            using var buf = new MemoryStream();
            entryStream.CopyTo(buf);

            // The entry holds the magic followed by the CMS blob. For example, a 1,000-byte entry
            // becomes the 996-byte blob that follows the 4-byte magic.
            var signedCms = StripAppxMagic(buf.ToArray());
            if (signedCms.Length == 0) return null;

            var cms = new SignedCms();
            cms.Decode(signedCms);
            if (cms.SignerInfos.Count == 0) return null;

            // The subject is only taken from a signer whose signature over the blob
            // checks out with its own certificate; a mismatch throws and yields null.
            var signer = cms.SignerInfos[0];
            // Passing true checks only the signature value, not the certificate chain. Chain trust
            // comes from the Authenticode check in Verify.
            signer.CheckSignature(true);

            return signer.Certificate?.Subject;
        }

        private byte[] StripAppxMagic(byte[] data)
        {
            // The length must be strictly greater than the magic, so an entry that is exactly the
            // 4 magic bytes is left as is and does not become empty.
            var startsWithMagic = data.Length > AppxP7xMagic.Length
                && data.AsSpan(0, AppxP7xMagic.Length).SequenceEqual(AppxP7xMagic);

            var result = startsWithMagic ? data[AppxP7xMagic.Length..] : data;
            return result;
        }
    }
}
