/*
 * Drives a WiX bundle through detect, plan and apply. Run reads the UI level and scans the parent
 * process's command line for switches, hooks the engine events, calls Detect and then blocks in
 * the dispatcher loop. OnDetectComplete chooses Install or Uninstall. In silent mode it plans at
 * once; otherwise it starts MainWindow on its own STA thread, and the window's buttons call Plan.
 * OnPlanComplete calls Apply. Progress and MSI messages update the shared OverallPercentage and
 * the window through View.Dispatcher. OnApplyComplete quits the engine and shuts down whichever
 * loop is running.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TallaVik.Antivirus.Installer1.Bundle.UI.Helpers;
using TallaVik.Antivirus.Installer1.Bundle.UI.Properties;
using WixToolset.BootstrapperApplicationApi;
using TallaVik.Antivirus.Installer1.CustomActions.Models;
using Enums = TallaVik.Antivirus.Installer1.CustomActions.Enums;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace TallaVik.Antivirus.Installer1.Bundle.UI
{
   public class TallaVikBootstrapper : BootstrapperApplication

   {
      /// <summary>
      /// Progress bar positions on a 0 to 100 scale. Engine progress fills 0 to 10, downloading
      /// fills 10 to 90, the Installing step jumps to 90 and the Starting step to 98. The uninstall
      /// steps use 10, 30 and 70.
      /// </summary>
      private const int CustomActionProgressStartPoint = 10;
      private const int CustomActionInstallingStartPoint = 90;
      private const int CustomActionRunningStartPoint = 98;
      private const int CustomActionClosingAppStartPoint = 10;
      private const int CustomActionUninstallingSdkStartPoint = 30;
      private const int CustomActionUninstallingStartPoint = 70;
      /// <summary>
      /// Windows Installer's user-exit code, passed to Engine.Quit when the user cancels before
      /// apply starts.
      /// </summary>
      private const int UserExitCode = 1602;
      private const string LogPrefix = "TallaVikBootstrapper:";
      /// <summary>
      /// Compared with the package ID in OnExecutePackageBegin. For this package the progress text
      /// comes from its MSI messages instead.
      /// </summary>
      private const string TallaVikMsiPackageName = "TallaVikInstaller.msi";

      /// <summary>
      /// Gives Engine.Apply a parent window handle when no WPF window exists.
      /// </summary>
      [DllImport("user32.dll")]
      private static extern IntPtr GetDesktopWindow();

      /// <summary>
      /// Set in Run. MainWindow reaches the engine and the current action through it.
      /// </summary>
      public static TallaVikBootstrapper Instance { get; private set; }
      public MainWindow View { get; private set; }
      public LaunchAction CurrentAction { get; private set; }
      public bool IsCancelled { get; private set; }
      public bool IsApplying { get; private set; }
      public bool IsFinished { get; private set; }
      /// <summary>
      /// Only raised by engine progress and downloading, but the fixed steps set it outright, even
      /// to a lower value. UI mode writes it on the window's dispatcher; silent mode never writes
      /// it.
      /// </summary>
      public int OverallPercentage { get; private set; }
      public IEngine Engine => engine;
      private bool _isSilent;
      private bool _skipAgreement;
      /// <summary>
      /// The dispatcher of the thread that runs Run. It is kept so handlers on other threads can
      /// end Run's message loop.
      /// </summary>
      private Dispatcher _mainDispatcher;

      protected override void Run()
      {
         Instance = this;
         _mainDispatcher = Dispatcher.CurrentDispatcher;

         Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Run() started");

         // Determine if we are running silently
         long uiLevel = GetEngineVariableNumeric("WixBundleUILevel") ?? 5L;
         // A missing value counts as 5. Any level of 3 or less counts as silent: 2 is silent, 4 is
         // not.
         _isSilent = uiLevel <= 3L;
         Engine.Log(LogLevel.Standard, $"{LogPrefix} UI Level = {uiLevel}, IsSilent = {_isSilent}");
         
         if (_isSilent)
         {
            Engine.SetVariableString("SILENT", "1", false);
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Parsed silent variable");
         }

         // This runs before Detect so that _skipAgreement is known when OnDetectComplete works out
         // autoInstall.
         string rawCmdLine = GetBundleCommandLine();

         ParseCommandLine(rawCmdLine);

         // Hook Wix events
         DetectComplete += OnDetectComplete;
         PlanComplete += OnPlanComplete;
         ApplyComplete += OnApplyComplete;
         ExecuteProgress += OnExecuteProgress;
         ExecutePackageBegin += OnExecutePackageBegin;
         ExecuteMsiMessage += OnExecuteMsiMessage;

         // Detect current installation state
         Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Calling Engine.Detect()");
         // Dispatcher.Run blocks here until a handler calls InvokeShutdown on _mainDispatcher.
         Engine.Detect();

         // Start the message loop
         Dispatcher.Run();
      }

      /// <summary>
      /// WMI failures are logged and turned into null, which ParseCommandLine skips.
      /// </summary>
      private string GetBundleCommandLine()
      {
         // Attempt to retrieve the parent process command line via WMI
         try
         {
            var raw = CommandLineHelper.GetBundleCommandLine();
            Engine.Log(LogLevel.Standard, $"[WMI] Command line: {raw}");
            return raw;
         }
         catch (Exception ex)
         {
            Engine.Log(LogLevel.Standard, $"Failed to use [WMI]: {ex.Message}");
            return null;
         }
      }

      /// <summary>
      /// Each switch is a case-insensitive substring match anywhere in the line. In "x.exe /REPAIR
      /// /qn", only REPAIRMODE is set.
      /// </summary>
      private void ParseCommandLine(string rawCmdLine)
      {
         if (string.IsNullOrEmpty(rawCmdLine))
         {
            return;
         }
         // This flag only changes behaviour in UI installs, through autoInstall.
         if (rawCmdLine.IndexOf("/skipAgreement", StringComparison.OrdinalIgnoreCase) >= 0)
         {
            _skipAgreement = true;
            Engine.SetVariableString("SKIPAGREEMENT", "1", false);
            Engine.Log(LogLevel.Standard, "SKIPAGREEMENT is set.");
         }
         if (rawCmdLine.IndexOf("/update", StringComparison.OrdinalIgnoreCase) >= 0)
         {
            Engine.SetVariableString("UPDATEMODE", "1", false);
            Engine.Log(LogLevel.Standard, "UPDATEMODE is set.");
         }
         if (rawCmdLine.IndexOf("/repair", StringComparison.OrdinalIgnoreCase) >= 0)
         {
            Engine.SetVariableString("REPAIRMODE", "1", false);
            Engine.Log(LogLevel.Standard, "REPAIRMODE is set.");
         }

      }

      private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
      {
         Engine.Log(LogLevel.Standard, $"{LogPrefix} DetectComplete. Status = {e.Status}");

         // A negative status is a failure code. Quit passes it on as the exit code, and
         // InvokeShutdown ends Run's loop.
         if (e.Status < 0)
         {
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Detect failed, shutting down.");
            Engine.Quit(e.Status);
            _mainDispatcher.InvokeShutdown();
            return;
         }

         // Determine whether to plan an install or uninstall
         long? wixBundleInstalled = GetEngineVariableNumeric("WixBundleInstalled");
         // A missing WixBundleAction defaults to Uninstall. An action of Uninstall, or an already
         // installed bundle, gives Uninstall. A null WixBundleInstalled compares false, so Install
         // needs an action present that is not Uninstall and no installed bundle.
         if ((GetEngineVariableNumeric("WixBundleAction") ?? (long)LaunchAction.Uninstall) == (long)LaunchAction.Uninstall ||
             wixBundleInstalled > 0)
         {
            CurrentAction = LaunchAction.Uninstall;
         }
         else
         {
            CurrentAction = LaunchAction.Install;
         }
         Engine.Log(LogLevel.Standard, $"{LogPrefix} Determined action = {CurrentAction}");

         if (_isSilent)
         {
            // Automatically plan the desired action without showing WPF
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Silent mode -> Calling Engine.Plan()");
            Engine.Plan(CurrentAction);
         }
         else
         {
            // WPF Mode
            // ** Wix WPF MainWindow normally created in idle, but in EXE case, we spin up our own thread 
            // ** so that WPF is not the same thread as this Bootstrapper (important to avoid conflicts).
            bool autoInstall = _skipAgreement && CurrentAction == LaunchAction.Install;
            Engine.Log(LogLevel.Standard, $"{LogPrefix} UI mode -> Starting WPF thread (autoInstall={autoInstall})");
            // WPF needs an STA thread, while Run's thread stays in its own dispatcher loop. View
            // is assigned on this new thread, and handlers check it for null.
            var thread = new Thread(() =>
            {
               var app = new Application();
               View = new MainWindow(autoInstall);   // Pass the flag into the window.

               // When WPF exits, shut down the main dispatcher
               app.Exit += (s, ev) => { _mainDispatcher.InvokeAsync(() => _mainDispatcher.InvokeShutdown()); };
               app.Run(View);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
         }
      }

      private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
      {
         Engine.Log(LogLevel.Standard, $"{LogPrefix} PlanComplete. Status = {e.Status}");

         // If plan failed, close out
         if (e.Status < 0)
         {
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Plan failed, shutting down.");
            Engine.Quit(e.Status);
            _mainDispatcher.InvokeShutdown();
            return;
         }

         // Engine.Apply needs a parent window handle.
         IntPtr hwnd = GetDesktopWindow(); // default to Desktop (Silent Mode)
         if (View != null)
         {
            // Access the Window on its own Dispatcher
            View.Dispatcher.Invoke(() =>
            {
               hwnd = new WindowInteropHelper(View).Handle;
            });
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Using WPF Window handle");
         }
         else
         {
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Using Desktop Window handle (Silent)");
         }

         Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Calling Engine.Apply()");
         // Once this is true, Cancel no longer calls Quit and relies on the progress and MSI
         // handlers to stop the engine.
         IsApplying = true;
         Engine.Apply(hwnd);
      }

      private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
      {
         // Setting e.Cancel tells the engine to stop applying.
         if (IsCancelled)
         {
            e.Cancel = true;
         }
         
         View?.Dispatcher.Invoke(() =>
         {
            // Engine progress fills the first tenth of the bar: e.g. 57 gives 5, and 100 gives 10.
            int overallProgressPercentage = (int)(e.OverallPercentage / 100.0 * 10);

            // This only raises the bar, so a higher custom-action value is never pulled back.
            if (OverallPercentage < overallProgressPercentage)
            {
               OverallPercentage = overallProgressPercentage;
               View.InstallProgress.Value = OverallPercentage;
            }
         });
      }

      private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
      {
         IsFinished = true;

         Engine.Log(LogLevel.Standard, $"{LogPrefix} ApplyComplete. Status = {e.Status}");

         // Any non-negative status becomes exit code 0.
         int exitCode = (e.Status >= 0) ? 0 : e.Status;
         Engine.Quit(exitCode);
         // In silent mode there is no window, so the main loop is stopped directly. In UI mode,
         // closing the app fires its Exit handler, which stops the main loop.
         if (_isSilent) {
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Shutting down dispatcher (Silent)");
            _mainDispatcher.InvokeShutdown();
         }
         else {
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Shutting down WPF Application");
            View?.Dispatcher.Invoke(() => Application.Current?.Shutdown());
         }
      }

      private void OnExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
      {
         string actionName = (CurrentAction == LaunchAction.Install) ? "Installing" : "Uninstalling";
         Engine.Log(LogLevel.Standard, $"TallaVikBootstrapper: {actionName} package");

         // The early return leaves the text for this package to the MSI message handler.
         if (e.PackageId == TallaVikMsiPackageName)
         {
            return;
         }

         View?.Dispatcher.Invoke(() =>
         {
            View.ProgressText.Text = $"{actionName} {e.PackageId} package";
         });
      }

      private void OnExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
      {
         // An exact match is a cancellation query from the package. Answering Result.Cancel is how
         // a user cancel reaches the running MSI. Otherwise the message is only logged.
         if (e.Message.Equals("TallaVikPipe: Is installation cancelled check"))
         {
            if (IsCancelled)
            {
               Engine.Log(LogLevel.Standard, $"{LogPrefix} OnExecuteMsiMessage. Canceled. {e.MessageType}. {e.Message}");
               e.Result = Result.Cancel;
            }
            else
            {
               Engine.Log(LogLevel.Standard, $"{LogPrefix} OnExecuteMsiMessage. Skipped. {e.MessageType}. {e.Message}");
            }
            return;
         }

         if (string.IsNullOrWhiteSpace(e.Message))
         {
            Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: OnExecuteMsiMessage. Empty message");
            return;
         }

         Engine.Log(LogLevel.Standard, $"{LogPrefix} OnExecuteMsiMessage. {e.MessageType}. {e.Message}");

         // Check for our structured JSON prefix
         int jsonIndex = e.Message.IndexOf("TallaVikPipe:");
         if (jsonIndex >= 0)
         {
            // HandleSessionData touches controls, so it runs on the window's thread. In silent
            // mode View is null and the payload is not parsed.
            View?.Dispatcher.Invoke(() =>
            {
               HandleSessionData(e, jsonIndex);
            });
         }
      }

      private void HandleSessionData(ExecuteMsiMessageEventArgs e, int jsonIndex)
      {
         try
         {
            // Extract the JSON portion after the prefix
            string prefix = "TallaVikPipe:";
            int startOfJson = jsonIndex + prefix.Length;

            // Extract the JSON string and remove any '.' characters
            string jsonString = e.Message.Substring(startOfJson).Trim().Replace(".", "");
            Engine.Log(LogLevel.Standard, $"TallaVikBootstrapper: HandleSessionData. JSON: {jsonString}");

            // Deserialize the JSON into SessionActionInfo
            var serializer = new JavaScriptSerializer();
            var payload = serializer.Deserialize<SessionActionInfo>(jsonString);

            // A JSON literal null gives a null payload, which is ignored.
            if (payload == null) return;
            ApplyCustomActionProgress(payload, e.Message);
         }
         catch (Exception exc)
         {
            // If parsing fails, the raw message is shown as the progress text.
            View.ProgressText.Text = e.Message;
            Engine.Log(LogLevel.Standard, $"TallaVikBootstrapper: OnExecuteMsiMessage. Parse failed {exc.Message}");
         }
      }

      /// <summary>
      /// Sets the progress text and OverallPercentage from the step type, then writes the bar once
      /// at the end.
      /// </summary>
      private void ApplyCustomActionProgress(SessionActionInfo payload, string fallbackText)
      {
         switch (payload.Action)
         {
            case Enums.InstallerActionType.Preparing:
               // This only moves the bar up to 10 when it has not yet passed 10.
               if (OverallPercentage <= CustomActionClosingAppStartPoint)
               {
                  string actionName = CurrentAction == LaunchAction.Install ? "installation" : "uninstallation";
                  View.ProgressText.Text = $"Preparing {actionName}";
                  OverallPercentage = CustomActionClosingAppStartPoint;
               }
               break;

            case Enums.InstallerActionType.Downloading:
               View.ProgressText.Text = "Downloading TallaVik";
               // A null Percentage compares false, so only the text changes.
               if (payload.Percentage >= 0)
               {
                  // Require ~80% of the UI progress bar (CustomActionProgressStartPoint + (Percentage * 0.8))
                  int installProgressWithCustomActionsPercentage = (int)(payload.Percentage.Value * ((CustomActionInstallingStartPoint - CustomActionProgressStartPoint) / 100d));
                  int progressTotal = CustomActionProgressStartPoint + installProgressWithCustomActionsPercentage;

                  if (OverallPercentage < progressTotal)
                  {
                     OverallPercentage = progressTotal;
                  }
               }
               break;

            case Enums.InstallerActionType.Installing:
               View.ProgressText.Text = "Registering components";
               OverallPercentage = CustomActionInstallingStartPoint;
               break;

            case Enums.InstallerActionType.Starting:
               View.ProgressText.Text = "Running TallaVik";
               OverallPercentage = CustomActionRunningStartPoint;
               break;

            case Enums.InstallerActionType.Uninstalling:
               View.ProgressText.Text = "Uninstalling main application";
               OverallPercentage = CustomActionUninstallingStartPoint;
               break;

            case Enums.InstallerActionType.ClosingApp:
               View.ProgressText.Text = "Closing TallaVik";
               OverallPercentage = CustomActionClosingAppStartPoint;
               break;

            case Enums.InstallerActionType.UninstallingSdk:
               View.ProgressText.Text = "Uninstalling protection component";
               OverallPercentage = CustomActionUninstallingSdkStartPoint;
               break;

            // Unknown step types show the raw message text.
            default:
               View.ProgressText.Text = fallbackText;
               break;
         }

         View.InstallProgress.Value = OverallPercentage;
      }

      /// <summary>
      /// Does nothing after apply has finished. Before apply it quits the engine with code 1602.
      /// During apply it only sets IsCancelled for the handlers.
      /// </summary>
      public void Cancel()
      {
         Engine.Log(LogLevel.Standard, "TallaVikBootstrapper: Cancellation requested by user.");

         if (IsFinished)
            return;

         IsCancelled = true;
         Engine.Log(LogLevel.Standard, $"{LogPrefix} Cancellation started. IsApplying: {IsApplying}");

         if (!IsApplying)
         {
            Engine.Quit(UserExitCode);
         }
      }

      /// <summary>
      /// Any exception, such as an undefined variable, becomes null, and callers supply their own
      /// defaults with ??.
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
