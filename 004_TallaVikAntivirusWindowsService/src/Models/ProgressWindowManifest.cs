namespace TallaVik.Antivirus.WindowsService.Models;

/// <summary>
/// Shape of the viewer folder's manifest (<c>update-progress.json</c>):
/// which files the update needs staged, and where they land in the staging
/// folder. Read from the update package, and from the installed folder as a
/// fallback.
/// </summary>
internal sealed class ProgressWindowManifest
{
    /// <summary>
    /// Initialised so a manifest without this property yields an empty list, not null.
    /// </summary>
    public List<StagedContentEntry> StagedContent { get; set; } = new();
}

internal sealed class StagedContentEntry
{
    /// <summary>
    /// Relative paths. Either '/' or '\' is accepted; ParseManifest normalises both.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
}
