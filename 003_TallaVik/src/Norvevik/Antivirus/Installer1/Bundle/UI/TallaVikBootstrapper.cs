/*
 * Bootstrapper application that drives the engine's detect, plan and apply steps, with a WPF
 * progress window when not silent. Run records its own dispatcher, decides silent mode from
 * WixBundleUILevel, and copies flags from the parent process command line into engine variables.
 * It then subscribes to engine events, calls Detect and pumps that dispatcher until a handler
 * shuts it down. OnDetectComplete picks Install or Uninstall, then either plans at once (silent)
 * or starts the window on an STA thread. Plan completion calls Apply, and apply completion quits
 * the engine. Progress lives in OverallPercentage and reaches the window through its dispatcher;
 * Cancel sets a flag that progress callbacks and a pipe query message act on.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using Norvevik.Antivirus.Installer1.Bundle.UI.Helpers;
using Norvevik.Antivirus.Installer1.CustomActions.Enums;
using Norvevik.Antivirus.Installer1.CustomActions.Models;
using WixToolset.BootstrapperApplicationApi;

namespace Norvevik.Antivirus.Installer1.Bundle.UI
{
    using System.Management;

    public class TallaVikBootstrapper : BootstrapperApplication
    {
        /// <summary>
        /// Progress layout: engine execute progress fills 0–10, download progress fills 10–90, and
        /// Installing, Running and Uninstalling jump to 90, 98 and 70.
        /// </summary>
        private const int CustomActionProgressStartPoint = 10;
        private const int CustomActionInstallingStartPoint = 90;
        private const int CustomActionRunningStartPoint = 98;
        private const int CustomActionUninstallingStartPoint = 70;
        /// <summary>
        /// Exit code given to Engine.Quit when the user cancels before Apply has started.
        /// </summary>
        private const int UserExitCode = 1602;
        private const string LogPrefix = "TallaVikBootstrapper:";

        /// <summary>
        /// When true no window is created, so View stays null and every View?. call skips its UI
        /// work.
        /// </summary>
        private bool _isSilent;
        private bool _skipAgreement;
        /// <summary>
        /// Dispatcher of the thread running Run; calling InvokeShutdown on it ends Dispatcher.Run
        /// so Run can return.
        /// </summary>
        private System.Windows.Threading.Dispatcher _mainDispatcher;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        public static TallaVikBootstrapper Instance { get; private set; }
        public MainWindow View { get; private set; }
        public LaunchAction CurrentAction { get; private set; }
        public bool IsCancelled { get; private set; }
        public bool IsApplying { get; private set; }
        public bool IsFinished { get; private set; }
        public int OverallPercentage { get; private set; }
        public IEngine Engine => engine;

        protected override void Run()
        {
            Instance = this;
            _mainDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Run() started");

            // determine display mode.
            long? uiLevel = GetEngineVariableNumeric("WixBundleUILevel");
            // If WixBundleUILevel can't be read, 5 is used; silent means the level is at or below
            // Display.Passive.
            long bundleUiLevelValue = uiLevel ?? 5;

            _isSilent = bundleUiLevelValue <= (int)Display.Passive;
            Engine.Log(LogLevel.Verbose, $"{LogPrefix} UI Level = {bundleUiLevelValue}, IsSilent = {_isSilent}");

            if (_isSilent)
            {
                // The last argument false stores "1" as a plain, unformatted string value.
                Engine.SetVariableString("SILENT", "1", false);
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Parsed silent variable");
            }

            // Get raw command line from bundle
            string rawCmdLine = GetBundleCommandLine();
            // Parsed before Detect, so these variables are already set when planning starts.
            ParseCommandLine(rawCmdLine);

            DetectComplete += OnDetectComplete;
            PlanComplete += OnPlanComplete;
            ApplyComplete += OnApplyComplete;
            ExecuteProgress += OnExecuteProgress;
            ExecutePackageBegin += OnExecutePackageBegin;
            ExecuteMsiMessage += OnExecuteMsiMessage;

            Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Calling Engine.Detect()");
            Engine.Detect();

            // Blocks this thread pumping messages until InvokeShutdown runs: on detect or plan
            // failure, on apply completion in silent mode, or when the WPF application exits.
            System.Windows.Threading.Dispatcher.Run();
        }

        /// <summary>
        /// WMI failures are logged and turned into null, which ParseCommandLine treats as no flags.
        /// </summary>
        private string GetBundleCommandLine()
        {
            try
            {
                string cmd = CommandLineHelper.GetBundleCommandLine();
                Engine.Log(LogLevel.Verbose, "[WMI] Command line: " + cmd);
                return cmd;
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, "Failed to use [WMI]: " + ex.Message);
                return null;
            }
        }

        private void ParseCommandLine(string rawCmdLine)
        {
            if (string.IsNullOrEmpty(rawCmdLine))
            {
                return;
            }

            // Each flag is a case-insensitive substring test anywhere in the line, checked
            // independently; e.g. "setup.exe /SkipAgreement /repair" sets both SKIPAGREEMENT and
            // REPAIRMODE.
            if (rawCmdLine.IndexOf("/skipAgreement", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _skipAgreement = true;
                Engine.SetVariableString("SKIPAGREEMENT", "1", false);
                Engine.Log(LogLevel.Verbose, "SKIPAGREEMENT is set.");
            }

            if (rawCmdLine.IndexOf("/update", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Engine.SetVariableString("UPDATEMODE", "1", false);
                Engine.Log(LogLevel.Verbose, "UPDATEMODE is set.");
            }

            if (rawCmdLine.IndexOf("/repair", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Engine.SetVariableString("REPAIRMODE", "1", false);
                Engine.Log(LogLevel.Verbose, "REPAIRMODE is set.");
            }
        }

        #region Reactive Handlers

        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            Engine.Log(LogLevel.Verbose, $"{LogPrefix} DetectComplete. Status = {e.Status}");

            // A negative status is a failure: quit with it and stop the main dispatcher so Run
            // returns.
            if (e.Status < 0)
            {
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Detect failed, shutting down.");
                Engine.Quit(e.Status);
                _mainDispatcher.InvokeShutdown();
                return;
            }

            long? installedStatus = GetEngineVariableNumeric("WixBundleInstalled");
            long? actionStatus = GetEngineVariableNumeric("WixBundleAction");
            // A missing WixBundleAction defaults to Uninstall, but only UnsafeUninstall selects
            // uninstall by itself below.
            long bundleActionValue = actionStatus ?? (long)LaunchAction.Uninstall;

            // Any installed bundle leads to Uninstall; e.g. WixBundleInstalled = 1 with action
            // Install still gives Uninstall, and 0 with any action other than UnsafeUninstall
            // gives Install.
            if (bundleActionValue == (long)LaunchAction.UnsafeUninstall || (installedStatus ?? 0) > 0)
            {
                CurrentAction = LaunchAction.Uninstall;
            }
            else
            {
                CurrentAction = LaunchAction.Install;
            }

            Engine.Log(LogLevel.Verbose, $"{LogPrefix} Determined action = {CurrentAction}");

            // In silent mode, just plan immediately.
            if (_isSilent)
            {
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Silent mode -> Calling Engine.Plan()");
                Engine.Plan(CurrentAction);
            }
            else
            {
                // Start the WPF UI on a dedicated STA thread. 
                bool autoInstall = _skipAgreement && CurrentAction == LaunchAction.Install;
                Engine.Log(LogLevel.Verbose, $"{LogPrefix} UI mode -> Starting WPF thread (autoInstall={autoInstall})");

                // WPF needs an STA thread, and Run's thread is busy pumping _mainDispatcher; View
                // is created here, so its Dispatcher is this new thread's.
                Thread uiThread = new Thread(() =>
                {
                    var app = new System.Windows.Application();
                    View = new MainWindow(autoInstall);

                    // Closing the WPF application queues a shutdown of the main dispatcher, which
                    // ends Run.
                    app.Exit += (s, ev) => _mainDispatcher.InvokeAsync(() => _mainDispatcher.InvokeShutdown());

                    app.Run(View);
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
            }
        }

        private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
        {
            Engine.Log(LogLevel.Verbose, $"{LogPrefix} PlanComplete. Status = {e.Status}");

            if (e.Status < 0)
            {
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Plan failed, shutting down.");
                Engine.Quit(e.Status);
                _mainDispatcher.InvokeShutdown();
                return;
            }

            // Defaults to the desktop window; when the view exists, its handle is read on the UI
            // thread with a blocking Invoke so Apply gets the window as owner.
            IntPtr hwnd = GetDesktopWindow();
            if (View != null)
            {
                View.Dispatcher.Invoke(() =>
                {
                    hwnd = new System.Windows.Interop.WindowInteropHelper(View).Handle;
                });
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Using WPF Window handle");
            }
            else
            {
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Using Desktop Window handle (Silent)");
            }
            
            Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Calling Engine.Apply()");
            // Set before Apply so a later Cancel relies on the rollback paths instead of quitting
            // at once.
            IsApplying = true;
            Engine.Apply(hwnd);
        }

        private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            if (IsCancelled)
            {
                e.Cancel = true; // Attempt to roll back
            }

            View?.Dispatcher.Invoke(() =>
            {
                var window = View;
                // Scales engine progress into 0–10 and only ever raises the value; e.g. engine 50%
                // gives 5, ignored if custom actions already reached 50.
                int startPoint = e.OverallPercentage * CustomActionProgressStartPoint / 100;
                
                if (OverallPercentage < startPoint)
                {
                    OverallPercentage = startPoint;
                    window.InstallProgress.Value = OverallPercentage;
                }
            });
        }

        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            IsFinished = true;

            Engine.Log(LogLevel.Verbose, $"{LogPrefix} ApplyComplete. Status = {e.Status}");

            // Any non-negative status becomes exit code 0; failures pass through unchanged.
            int exitCode = e.Status >= 0 ? 0 : e.Status;

            Engine.Quit(exitCode);

            // Ensure main dispatcher shuts down in silent mode
            if (_isSilent)
            {
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Shutting down dispatcher (Silent)");
                _mainDispatcher.InvokeShutdown();
            }
            else
            {
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Shutting down WPF Application");
                // Shutting the WPF application down raises its Exit event, which in turn stops the
                // main dispatcher.
                View?.Dispatcher.Invoke(() => 
                {
                    System.Windows.Application.Current?.Shutdown();
                });
            }
        }

        private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {
            View?.Dispatcher.Invoke(() =>
            {
                View.ProgressText.Text = "Installing " + e.PackageId + " package";
            });
        }

        private void OnExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            const string pipeMessage = "TallaVikPipe: Is installation cancelled check";

            // This exact text is answered as a query: Cancel when cancelled, otherwise e.Result is
            // left as it was.
            if (e.Message.Equals(pipeMessage))
            {
                if (IsCancelled)
                {
                    Engine.Log(LogLevel.Verbose, $"{LogPrefix} OnExecuteMsiMessage. Canceled. {e.MessageType}. {e.Message}");
                    e.Result = Result.Cancel;
                }
                else
                {
                    Engine.Log(LogLevel.Verbose, $"{LogPrefix} OnExecuteMsiMessage. Skipped. {e.MessageType}. {e.Message}");
                }
            }
            else if (string.IsNullOrWhiteSpace(e.Message))
            {
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: OnExecuteMsiMessage. Empty message");
            }
            else
            {
                Engine.Log(LogLevel.Verbose, $"{LogPrefix} OnExecuteMsiMessage. {e.MessageType}. {e.Message}");

                View?.Dispatcher.Invoke(() =>
                {
                    // Any other message containing the prefix carries JSON after it; everything
                    // else is shown as-is.
                    int pipeIndex = e.Message.IndexOf("TallaVikPipe:");

                    if (pipeIndex >= 0)
                    {
                        HandleSessionData(e, pipeIndex);
                    }
                    else
                    {
                        View.ProgressText.Text = e.Message;
                    }
                });
            }
        }

        /// <summary>
        /// jsonIndex is where the prefix starts. The text after the prefix is trimmed and every "."
        /// is removed, including any inside the JSON. A null payload or a parse error makes the raw
        /// message show instead.
        /// </summary>
        private void HandleSessionData(ExecuteMsiMessageEventArgs e, int jsonIndex)
        {
            try
            {
                int jsonStartIndex = "TallaVikPipe:".Length;
                string jsonText = e.Message.Substring(jsonIndex + jsonStartIndex).Trim().Replace(".", "");

                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: HandleSessionData. JSON: " + jsonText);

                JavaScriptSerializer jss = new JavaScriptSerializer();
                SessionActionInfo payload = jss.Deserialize<SessionActionInfo>(jsonText);

                if (payload == null)
                {
                    View.ProgressText.Text = e.Message;
                    return;
                }

                ApplyCustomActionProgress(payload, e.Message);
            }
            catch (Exception ex)
            {
                View.ProgressText.Text = e.Message;
                Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: OnExecuteMsiMessage. Parse failed " + ex.Message);
            }
        }

        private void ApplyCustomActionProgress(SessionActionInfo payload, string fallbackText)
        {
            // Preparing, Installing, Running and Uninstalling assign fixed points even if that
            // lowers the value. Only Downloading is limited to raising it.
            switch (payload.Action)
            {
                case InstallerActionType.Preparing:
                    View.ProgressText.Text = "Preparing";
                    OverallPercentage = CustomActionProgressStartPoint;
                    break;

                case InstallerActionType.Downloading:
                    View.ProgressText.Text = "Downloading TallaVik";
                    
                    // Percentage is nullable; a null value makes this comparison false, so
                    // progress is left alone. E.g. 50 maps to 10 + (int)(50 × 0.8) = 50.
                    if (payload.Percentage >= 0)
                    {
                        int maxDownloadPercentage = 80; // 10% - 90%
                        double timesVal = (double)maxDownloadPercentage / 100;
                        int currentPercentage = CustomActionProgressStartPoint + (int)(payload.Percentage.Value * timesVal);
                        
                        if (OverallPercentage < currentPercentage)
                        {
                            OverallPercentage = currentPercentage;
                        }
                    }
                    break;

                case InstallerActionType.Installing:
                    View.ProgressText.Text = "Installing TallaVik";
                    OverallPercentage = CustomActionInstallingStartPoint;
                    break;

                case InstallerActionType.Running:
                    View.ProgressText.Text = "Running TallaVik";
                    OverallPercentage = CustomActionRunningStartPoint;
                    break;

                case InstallerActionType.Uninstalling:
                    View.ProgressText.Text = "Uninstalling TallaVik";
                    OverallPercentage = CustomActionUninstallingStartPoint;
                    break;

                default:
                    View.ProgressText.Text = fallbackText;
                    break;
            }

            // Runs for every case, so the default case re-applies the unchanged value.
            View.InstallProgress.Value = OverallPercentage;
        }

        #endregion

        public void Cancel()
        {
            Engine.Log(LogLevel.Verbose, "TallaVikBootstrapper: Cancellation requested by user.");

            // Once apply has completed there is nothing left to cancel.
            if (IsFinished)
            {
                return;
            }

            IsCancelled = true;
            Engine.Log(LogLevel.Verbose, $"{LogPrefix} Cancellation started. IsApplying: {IsApplying}");

            // Before Apply the engine is quit directly; during Apply the flag is picked up by
            // OnExecuteProgress and the pipe query in OnExecuteMsiMessage.
            if (!IsApplying)
            {
                Engine.Quit(UserExitCode);
            }
        }

        /// <summary>
        /// Any exception while reading the variable yields null, and callers supply their own
        /// defaults.
        /// </summary>
        private long? GetEngineVariableNumeric(string variableName)
        {
            try
            {
                return Engine.GetVariableNumeric(variableName);
            }
            catch
            {
                return null;
            }
        }
    }
}
