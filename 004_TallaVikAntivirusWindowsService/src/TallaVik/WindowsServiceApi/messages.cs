using Google.Protobuf.Reflection;

namespace TallaVik.WindowsServiceApi;

/// <summary>
/// Why (and whether) an update was turned away before starting.
/// </summary>
public enum UpdateRejectReason
{
    /// <summary>Accepted.</summary>
    [OriginalName("None")] None = 0,
    /// <summary>Wrong kind of file, wrong location, or didn't validate.</summary>
    [OriginalName("InvalidPackage")] InvalidPackage = 1,
    /// <summary>An update attempt is already in flight.</summary>
    [OriginalName("Busy")] Busy = 2,
    /// <summary>No active user session to show progress in.</summary>
    [OriginalName("NoUserSession")] NoUserSession = 3,
    /// <summary>Uninstall is in progress: nothing may start after it.</summary>
    [OriginalName("Uninstalling")] Uninstalling = 4,
    /// <summary>The attempt started but failed after being accepted.</summary>
    [OriginalName("Failed")] Failed = 5,
}

/// <summary>
/// Answer to a firewall prompt.
/// </summary>
public enum AnswerAction
{
    /// <summary>
    /// Permit is 0, the protobuf default, so an answer whose action was never set is read as
    /// Permit.
    /// </summary>
    [OriginalName("Permit")] Permit = 0,
    [OriginalName("Block")] Block = 1,
    [OriginalName("PermitOnce")] PermitOnce = 2,
    [OriginalName("BlockOnce")] BlockOnce = 3,
}
