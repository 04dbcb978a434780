// Stands in for WiX's ManagedBootstrapperApplication: the entry that connects a bootstrapper
// application to the Burn engine. Here the engine is played in-process (see Engine.cs).
using System;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi
{
    public static class ManagedBootstrapperApplication
    {
        /// <summary>
        /// Starts the engine on its own thread, then runs the application on this thread. Once Quit
        /// has been called the engine ends the process with its exit code, whether or not Run has
        /// returned; a Run that returns without Quit returns here.
        /// </summary>
        public static void Run(BootstrapperApplication application)
        {
            var engine = new Engine(application, Environment.GetCommandLineArgs());
            var serving = new Thread(engine.Serve) { IsBackground = true };
            serving.Start();
            application.Start(engine);
            if (engine.HasQuit)
            {
                serving.Join();
            }
        }
    }
}
