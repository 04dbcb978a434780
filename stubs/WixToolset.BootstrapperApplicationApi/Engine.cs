// Stands in for the Burn engine itself. Its chain is empty (it installs no packages): it keeps the
// bundle variables, keeps the bundle's registration as a file in the user's local app data, and
// answers Detect, Plan and Apply from its own thread by raising their events in order, until Quit;
// then, as Burn does, it ends the bundle's process with the exit code given to Quit.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace WixToolset.BootstrapperApplicationApi
{
    internal sealed class Engine : IEngine
    {
        /// <summary>
        /// HRESULT_FROM_WIN32(ERROR_INSTALL_USEREXIT): the apply was canceled.
        /// </summary>
        private const int UserExitStatus = unchecked((int)0x80070642);

        private readonly BootstrapperApplication _application;
        private readonly BlockingCollection<Action> _requests = new BlockingCollection<Action>();
        private readonly ConcurrentDictionary<string, string> _variables = new ConcurrentDictionary<string, string>();
        private readonly string _registrationFile;
        private LaunchAction _plannedAction;
        private int _exitCode;

        /// <summary>
        /// Reads Burn's switches: /quiet (UI level 2), /passive (UI level 3; 5 without either) and
        /// /uninstall (action Uninstall; Install without it).
        /// </summary>
        public Engine(BootstrapperApplication application, string[] commandLine)
        {
            _application = application;
            int uiLevel = 5;
            LaunchAction action = LaunchAction.Install;
            for (int i = 1; i < commandLine.Length; i++)
            {
                switch (commandLine[i].ToLowerInvariant())
                {
                    case "/quiet": uiLevel = 2; break;
                    case "/passive": uiLevel = 3; break;
                    case "/uninstall": action = LaunchAction.Uninstall; break;
                }
            }

            _variables["WixBundleUILevel"] = uiLevel.ToString();
            _variables["WixBundleAction"] = ((int)action).ToString();
            _registrationFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Path.GetFileNameWithoutExtension(commandLine[0]) + ".registration");
        }

        public bool HasQuit => _requests.IsAddingCompleted;

        /// <summary>
        /// Runs the requests one at a time; once Quit has been called and the queue is empty, ends
        /// the process with Quit's exit code.
        /// </summary>
        public void Serve()
        {
            foreach (Action request in _requests.GetConsumingEnumerable())
            {
                request();
            }

            Environment.Exit(_exitCode);
        }

        public void Log(LogLevel level, string message) => Console.Error.WriteLine($"[{level}] {message}");

        public void SetVariableString(string name, string value, bool formatted) => _variables[name] = value;

        public long GetVariableNumeric(string name) => long.Parse(_variables[name]);

        public void Detect() => Request(() =>
        {
            _variables["WixBundleInstalled"] = File.Exists(_registrationFile) ? "1" : "0";
            _application.OnDetectComplete(new DetectCompleteEventArgs(0));
        });

        public void Plan(LaunchAction action) => Request(() =>
        {
            _plannedAction = action;
            _application.OnPlanComplete(new PlanCompleteEventArgs(0));
        });

        /// <summary>
        /// With an empty chain the execution is done at once; a cancel set on the progress report
        /// ends the apply before the registration changes.
        /// </summary>
        public void Apply(IntPtr hwndParent) => Request(() =>
        {
            var progress = new ExecuteProgressEventArgs(100);
            _application.OnExecuteProgress(progress);
            if (progress.Cancel)
            {
                _application.OnApplyComplete(new ApplyCompleteEventArgs(UserExitStatus));
                return;
            }

            if (_plannedAction == LaunchAction.Install)
            {
                File.WriteAllText(_registrationFile, "");
            }
            else if (_plannedAction == LaunchAction.Uninstall)
            {
                File.Delete(_registrationFile);
            }

            _application.OnApplyComplete(new ApplyCompleteEventArgs(0));
        });

        public void Quit(int exitCode)
        {
            Log(LogLevel.Standard, $"Engine quit with exit code {exitCode}");
            _exitCode = exitCode;
            _requests.CompleteAdding();
        }

        /// <summary>
        /// After Quit the engine answers nothing more.
        /// </summary>
        private void Request(Action request)
        {
            if (!_requests.IsAddingCompleted)
            {
                _requests.Add(request);
            }
        }
    }
}
