// Stands in for WiX's ManagedBootstrapperApplication: the entry that connects a bootstrapper
// application to the Burn engine. Here the engine is played in-process (see Engine.cs).
using System;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi
{
    public static class ManagedBootstrapperApplication
    {
        /// <summary>
        /// Starts the engine on its own thread, then runs the application on this thread; returns
        /// when the application's Run returns.
        /// </summary>
        public static void Run(BootstrapperApplication application)
        {
            var engine = new Engine(application, Environment.GetCommandLineArgs());
            new Thread(engine.Serve) { IsBackground = true }.Start();
            application.Start(engine);
        }
    }
}
