/*
 * Decides whether a file on disk was signed by the same publisher as the running service. Verify
 * runs its gates in order and returns a readable reason at the first failure, so subject
 * extraction is never attempted on a file whose signature is invalid. Subject reading picks a path
 * by file extension: PE file paths go to X509Certificate2, while packages are opened as ZIP
 * archives and their signature entry is decoded as CMS. Any exception while reading a subject is
 * caught and turned into null, which Verify reports as an unreadable signer.
 */
namespace TallaVik.Antivirus.WindowsService.Services;

using TallaVik.Antivirus.WindowsService.Helpers;
using TallaVik.Antivirus.WindowsService.Models;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Default <see cref="IPublisherVerifier"/> implementation.
///
/// Combines three checks:
///  1. <see cref="AuthenticodeVerifier"/>: the file's signature must be valid.
///  2. The signer certificate must be readable.
///  3. The signer subject must equal the subject of the currently running PE file.
///
/// For MSIX packages (<c>.msix</c>/<c>.appx</c>) the signer is read from the package's
/// internal <c>AppxSignature.p7x</c> entry, decoded with <see cref="SignedCms"/> after
/// stripping its <c>PKCX</c> magic prefix; the signer certificate's subject is then
/// compared against this service process's own publisher, exactly like the EXE path.
/// </summary>
public class PublisherVerifier : IPublisherVerifier
{
    private const string AppxSignatureEntryName = "AppxSignature.p7x";
    private readonly byte[] AppxP7xMagic = "PKCX"u8.ToArray();

    /// <summary>
    /// The required signer subject is not a hardcoded constant: the subject that signs
    /// this service's own executable is the source of truth.
    /// </summary>
    private readonly Lazy<string?> _expectedSubject = new(ReadOwnPublisherSubject);

    public ValidationResult Verify(string filePath)
    {
        // Gate 1: signature validity.
        if (!AuthenticodeVerifier.IsSignatureValid(filePath, out int winTrustResult))
        {
            return ValidationResult.Invalid(AuthenticodeVerifier.DescribeFailure(winTrustResult));
        }

        // Gate 2 & 3: Publisher identity check.
        string? signerSubject = ReadPublisherSubject(filePath);
        if (signerSubject is null)
        {
            return ValidationResult.Invalid("signer certificate could not be read");
        }

        // The service's own subject is computed on first use and cached for the object's lifetime.
        // Because ReadOwnPublisherSubject swallows errors, a null result is cached too, and every
        // later call then fails this gate.
        string? expectedSubject = _expectedSubject.Value;
        if (expectedSubject is null)
        {
            return ValidationResult.Invalid("this service's own publisher could not be established");
        }

        // The whole subject strings are compared, not a single field. Casing is ignored, so "CN=X,
        // O=Y" matches "cn=x, o=y", but the same attributes in a different order do not match.
        if (!string.Equals(signerSubject, expectedSubject, StringComparison.OrdinalIgnoreCase))
        {
            return ValidationResult.Invalid(
                $"publisher '{signerSubject}' does not match expected '{expectedSubject}'");
        }

        return ValidationResult.Valid();
    }

    /// <summary>
    /// Reads this service process's own signing publisher subject from its PE
    /// signature; returns null if it cannot be read.
    /// </summary>
    private static string? ReadOwnPublisherSubject()
    {
        try
        {
            // MainModule is the executable of the service process, so the expected publisher is
            // whoever signed the binary that is actually running.
            string ownImagePath = Process.GetCurrentProcess().MainModule!.FileName;
            return ReadExecutableSignerSubject(ownImagePath);
        }
        catch
        {
            return null;
        }
    }

    private string? ReadPublisherSubject(string filePath)
    {
        try
        {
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
        // Only the extension decides the path. A file named .MSIX is treated as a package
        // regardless of its content, and any other name, such as .exe or .dll, goes through the PE
        // reader.
        string extension = Path.GetExtension(filePath);
        return extension.Equals(".msix", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".appx", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ReadExecutableSignerSubject(string filePath)
    {
        using var cert = new X509Certificate2(filePath);
        return cert.Subject;
    }

    /// <summary>
    /// Reads the signer certificate subject out of an MSIX package's internal
    /// <c>AppxSignature.p7x</c> entry. The entry carries a 4-byte magic
    /// prefix (<see cref="AppxP7xMagic"/>: <c>PKCX</c>) that <see cref="SignedCms"/>
    /// cannot parse, so it is stripped first (if present) before <see cref="SignedCms.Decode(byte[])"/>.
    /// </summary>
    private string? ReadAppxSignerSubject(string packagePath)
    {
        using ZipArchive archive = ZipFile.OpenRead(packagePath);
        // Matching on FullName finds only an entry at the archive root; a same-named file inside a
        // folder is ignored.
        ZipArchiveEntry? signatureEntry = archive.Entries
            .FirstOrDefault(e => string.Equals(e.FullName, AppxSignatureEntryName, StringComparison.OrdinalIgnoreCase));
        if (signatureEntry is null)
        {
            return null;
        }

        byte[] rawBytes;
        using (Stream entryStream = signatureEntry.Open())
        using (var buffered = new MemoryStream())
        {
            entryStream.CopyTo(buffered);
            rawBytes = buffered.ToArray();
        }

        byte[] p7xBytes = StripAppxMagic(rawBytes);
        // Only an empty entry reaches this return; a malformed non-empty blob makes Decode throw,
        // and the caller turns that into null.
        if (p7xBytes.Length == 0)
        {
            return null;
        }

        var signedCms = new SignedCms();
        signedCms.Decode(p7xBytes);
        if (signedCms.SignerInfos.Count == 0)
        {
            return null;
        }

        // The subject is only taken from a signer whose signature over the blob checks out with its
        // own certificate; a mismatch throws and yields null. Passing true checks only the
        // signature value, not the certificate chain, which the Authenticode check in Verify covers.
        var signer = signedCms.SignerInfos[0];
        signer.CheckSignature(true);
        // A signer without an embedded certificate yields null here rather than an exception.
        return signer.Certificate?.Subject;
    }

    private byte[] StripAppxMagic(byte[] data)
    {
        // The length test is strict. A 1000-byte entry beginning with PKCX becomes 996 bytes,
        // while an entry that is exactly the four magic bytes is returned whole and later fails to
        // decode.
        bool hasPrefix = data.Length > AppxP7xMagic.Length
            && data.AsSpan(0, AppxP7xMagic.Length).SequenceEqual(AppxP7xMagic);
        return hasPrefix ? data[AppxP7xMagic.Length..] : data;
    }
}
