namespace TallaVik.Antivirus.WindowsService.Models
{
    /// <summary>
    /// Represents the complete set of staged file paths for an update operation.
    /// </summary>
    internal sealed class ProgressWindowManifest
    {
        /// <summary>
        /// Initialised to an empty list so a manifest without entries never yields null.
        /// </summary>
        public List<StagedContentEntry> StagedContent { get; set; } = new();
    }

    /// <summary>
    /// Represents a single file staged for an update operation.
    /// </summary>
    internal sealed class StagedContentEntry
    {
        /// <summary>
        /// Relative path within the staging directory.
        /// </summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>
        /// Relative path of the file's target location.
        /// </summary>
        public string Target { get; set; } = string.Empty;
    }
}
