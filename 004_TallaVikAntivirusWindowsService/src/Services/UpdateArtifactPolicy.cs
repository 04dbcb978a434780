using TallaVik.Antivirus.WindowsService.Models;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Path rules for update operations. Install folders and product files must
/// lie inside the protected app folder under the 64-bit Program Files folder;
/// update artifacts must be existing files on a local drive.
/// </summary>
public class UpdateArtifactPolicy : IUpdateArtifactPolicy
{
    /// <summary>
    /// Relative path; the constructor joins it under the 64-bit Program Files folder to form the
    /// only root that install folders and product files may lie in.
    /// </summary>
    private const string ProtectedAppFolder =
        "Northwind Labs\\TallaVik Components\\TallaVik Security Center";

    private readonly string _protectedAppRoot;

    public UpdateArtifactPolicy()
    {
        // %ProgramW6432% names the 64-bit Program Files folder.
        var programFiles = (Environment.GetEnvironmentVariable("ProgramW6432")
                         ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                .TrimEnd('\\');
        // Fixed at construction, so a later change to the environment does not move the root.
        _protectedAppRoot = Path.Combine(programFiles, ProtectedAppFolder);
    }

    public string AppDir => _protectedAppRoot;

    public ValidationResult ValidateInstallDir(string path)
    {
        if (!TryNormalize(path, out var full, out var reason))
            return ValidationResult.Invalid(reason);

        if (!IsSameOrUnder(_protectedAppRoot, full))
            return ValidationResult.Invalid($"install dir '{full}' is outside the protected app folder '{_protectedAppRoot}'");

        return ValidationResult.Valid();
    }

    public ValidationResult ValidateArtifact(string path)
    {
        if (!TryNormalize(path, out var full, out var reason))
            return ValidationResult.Invalid(reason);

        // Local-drive check BEFORE Exists: File.Exists on a UNC path would
        // reach out over the network for a path we are about to reject anyway.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return ValidationResult.Invalid($"network/UNC paths are not allowed: '{full}'");

        // A local drive path has a root such as "C:\", where the second character is ':'.
        var root = Path.GetPathRoot(full) ?? string.Empty;
        if (root.Length < 2 || root[1] != ':')
            return ValidationResult.Invalid($"not a local drive path: '{full}'");

        if (!File.Exists(full))
            return ValidationResult.Invalid($"file does not exist: '{full}'");

        return ValidationResult.Valid();
    }

    public ValidationResult ValidateProductFile(string path)
    {
        if (!TryNormalize(path, out var full, out var reason))
            return ValidationResult.Invalid(reason);

        // Containment first, so the answer reveals nothing about what exists
        // outside the allowed folder.
        if (!IsSameOrUnder(_protectedAppRoot, full))
            return ValidationResult.Invalid($"file '{full}' is outside the protected app folder '{_protectedAppRoot}'");

        if (!File.Exists(full))
            return ValidationResult.Invalid($"file does not exist: '{full}'");

        return ValidationResult.Valid();
    }

    private bool TryNormalize(string path, out string full, out string reason)
    {
        full = string.Empty;

        if (string.IsNullOrWhiteSpace(path))
        {
            reason = "path is empty";
            return false;
        }

        try
        {
            // GetFullPath collapses "." and ".." segments and resolves relative input against the
            // current directory, so the checks below see the final path.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            reason = $"invalid path '{path}': {ex.Message}";
            return false;
        }

        if (!Path.IsPathFullyQualified(full))
        {
            reason = $"path is not fully qualified: '{full}'";
            return false;
        }

        // Matches the reason ValidationResult.Valid gives.
        reason = "ok";
        return true;
    }

    private bool IsSameOrUnder(string root, string candidateFull)
    {
        string rel;
        try
        {
            // With root "C:\R", the candidate "C:\R\bin" gives "bin", "C:\R" gives ".", and
            // "C:\RX" gives "..\RX".
            rel = Path.GetRelativePath(root, candidateFull);
        }
        catch
        {
            return false;
        }

        // "." (the root itself) falls through and counts as inside.
        if (rel == "..")
            return false;
        // Only a whole ".." segment means outside, so a name such as "..data" stays inside.
        if (rel.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
            return false;

        // A different drive root can make GetRelativePath return rooted
        // path (rare but possible), which we should treat as "outside"
        // — same invariant as the rel == ".." case above.
        return !Path.IsPathRooted(rel);
    }
}
