// Stands in for the Burn enums a bootstrapper application uses (WiX's numeric values).
namespace WixToolset.BootstrapperApplicationApi
{
    public enum LaunchAction
    {
        Unknown,
        Help,
        Layout,
        UnsafeUninstall = 3,
        Uninstall = 4,
        Install = 6
    }

    public enum LogLevel
    {
        Standard
    }

    /// <summary>
    /// An application's answer to an engine message; None leaves the engine's default.
    /// </summary>
    public enum Result
    {
        None,
        Cancel
    }
}
