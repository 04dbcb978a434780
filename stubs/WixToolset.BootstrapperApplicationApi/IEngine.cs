// Stands in for WiX's IEngine: the calls a bootstrapper application makes into the Burn engine.
using System;

namespace WixToolset.BootstrapperApplicationApi
{
    public interface IEngine
    {
        void Log(LogLevel level, string message);

        void SetVariableString(string name, string value, bool formatted);

        /// <summary>
        /// Throws when the variable is unset or not a number.
        /// </summary>
        long GetVariableNumeric(string name);

        void Detect();

        void Plan(LaunchAction action);

        void Apply(IntPtr hwndParent);

        void Quit(int exitCode);
    }
}
