namespace TallaVik.Antivirus.WindowsService;

/// <summary>
/// Exposes the process id of the client on the other end of a connection.
/// </summary>
public interface IClientProcessFeature
{
    /// <summary>
    /// A pid can be reused by another process once its owner exits.
    /// </summary>
    int ClientPid { get; }
}
