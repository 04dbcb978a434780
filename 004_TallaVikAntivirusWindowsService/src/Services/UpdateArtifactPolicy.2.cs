using System;
using System.IO;
using TallaVik.Antivirus.WindowsService.Models;

namespace TallaVik.Antivirus.WindowsService.Services;

/// <summary>
/// Validates the destructive paths the updater acts on. Install directories and product files
/// must lie inside the protected app folder under Program Files; artifacts must be existing
/// files on a local drive.
/// </summary>
public class UpdateArtifactPolicy : IUpdateArtifactPolicy
{
	/// <summary>Relative path of the TallaVik app folder under the Program Files root.</summary>
	private const string ProtectedAppFolder = @"Northwind Software Ltd\TallaVik Components\TallaVik Security Center";

	private readonly string _protectedAppRoot;

	public UpdateArtifactPolicy()
	{
		// ProgramW6432 pins the native 64-bit Program Files, also from a 32-bit process.
		var programFiles = (Environment.GetEnvironmentVariable("ProgramW6432")
			?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).TrimEnd('\\');
		_protectedAppRoot = Path.Combine(programFiles, ProtectedAppFolder);
	}

	public ValidationResult ValidateInstallDir(string path)
	{
		// GetFullPath resolves ".." before the containment test, so "<root>\..\x" is judged by
		// where it lands rather than by how it starts.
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

		// The check runs after normalisation, so "\\server\share\f" is refused in whatever form it
		// was given.
		if (full.StartsWith(@"\\", StringComparison.Ordinal))
			return ValidationResult.Invalid($"network/UNC paths are not allowed: '{full}'");

		var root = Path.GetPathRoot(full) ?? string.Empty;
		// Only drive roots such as "C:\" pass; every other rooted form is refused.
		if (root.Length < 2 || root[1] != ':')
			return ValidationResult.Invalid($"not a local drive path: '{full}'");

		if (!File.Exists(full))
			return ValidationResult.Invalid($"file does not exist: '{full}'");

		return ValidationResult.Valid();
	}

	/// <summary>A product file, which has to live under the protected app folder.</summary>
	public ValidationResult ValidateProductFile(string path)
	{
		if (!TryNormalize(path, out var full, out var reason))
			return ValidationResult.Invalid(reason);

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
			full = Path.GetFullPath(path);
		}
		catch (Exception ex)
		{
			reason = $"invalid path '{path}': {ex.Message}";
			return false;
		}

		// Rejects anything GetFullPath leaves drive- or root-relative. Relative input has already
		// been resolved against the current directory.
		if (!Path.IsPathFullyQualified(full))
		{
			reason = $"path is not fully qualified: '{full}'";
			return false;
		}

		reason = "ok";
		return true;
	}

	private bool IsSameOrUnder(string root, string candidateFull)
	{
		string relative;
		try
		{
			// GetRelativePath compares case-insensitively on Windows. With root "C:\PF\App",
			// "C:\PF\App\x\y.dll" gives "x\y.dll", while "C:\PF\AppOld" gives "..\AppOld" and is
			// refused, unlike a plain prefix test.
			relative = Path.GetRelativePath(root, candidateFull);
		}
		catch
		{
			// A path that cannot be related to the root counts as outside.
			return false;
		}

		// Same directory (".") or anything nested within it; a result that starts by
		// climbing out ("..", "..\x") or is itself rooted (different volume) escapes the root.
		return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) && !Path.IsPathRooted(relative);
	}
}
