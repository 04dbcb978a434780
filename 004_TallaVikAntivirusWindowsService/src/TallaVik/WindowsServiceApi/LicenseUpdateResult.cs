using Google.Protobuf.Reflection;

namespace TallaVik.WindowsServiceApi;

/// <summary>
/// Service-side outcome of a license file update: whether the loaded license actually changed.
/// </summary>
public enum LicenseUpdateResult
{
    /// <summary>The service had no answer on this path.</summary>
    [OriginalName("NotAttempted")] NotAttempted = 0,
    /// <summary>
    /// The loaded license changed. NotAttempted is 0, the protobuf default, so an unset field reads
    /// as no answer.
    /// </summary>
    [OriginalName("Applied")] Applied = 1,
    /// <summary>
    /// The service answered, but the loaded license did not change.
    /// </summary>
    [OriginalName("Rejected")] Rejected = 2,
}
