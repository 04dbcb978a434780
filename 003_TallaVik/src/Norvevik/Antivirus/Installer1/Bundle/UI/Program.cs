/*
 * Entry point for the bundle's UI process. It sets up Sentry error reporting when a DSN is
 * configured in app settings. It then hooks unhandled exceptions so they are reported and appended
 * to a crash log in the temp folder, and runs TallaVikBootstrapper through
 * ManagedBootstrapperApplication.Run. Main returns 0 when Run returns normally. On a caught
 * exception it returns -1 after reporting the exception and showing it in a message box. The
 * Sentry handle is disposed when Main leaves its using block.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows;
using Norvevik.Antivirus.Installer1.Bundle.UI.Properties;
using WixToolset.BootstrapperApplicationApi;
using Sentry;

namespace Norvevik.Antivirus.Installer1.Bundle.UI
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            // InitializeSentry never returns null, so this using block works whether or not
            // telemetry is configured.
            using (var sentryEnv = InitializeSentry())
            {
                // Register the global unhandled exception handler
                AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                {
                    // ExceptionObject is typed as object, so only real Exception instances go to
                    // Sentry, while the file log records whatever was thrown.
                    if (e.ExceptionObject is Exception ex)
                    {
                        SentrySdk.CaptureException(ex);
                    }
                    LogCrashToFile(e);
                };

                try
                {
                    var application = new TallaVikBootstrapper();
                    ManagedBootstrapperApplication.Run(application);
                    return 0;
                }
                catch (Exception ex)
                {
                    SentrySdk.CaptureException(ex);
                    MessageBox.Show(
                        $"Failed to run installation:\n\n{ex}",
                        "TallaVik Crash",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Sentry:Environment and Sentry:Release are optional, and only a non-blank Sentry:Dsn
        /// turns reporting on; the returned handle is what Main disposes.
        /// </summary>
        private static IDisposable InitializeSentry()
        {
            var dsn = ConfigurationManager.AppSettings["Sentry:Dsn"];
            if (string.IsNullOrWhiteSpace(dsn))
            {
                // Return a dummy disposable if telemetry isn't configured
                return new NoOpDisposable();
            }

            return Sentry.SentrySdk.Init(o =>
            {
                o.Dsn = dsn;
                o.Environment = ConfigurationManager.AppSettings["Sentry:Environment"];
                var release = ConfigurationManager.AppSettings["Sentry:Release"];
                // A blank Release setting leaves o.Release untouched rather than assigning an
                // empty value.
                if (!string.IsNullOrWhiteSpace(release)) { o.Release = release; }
                o.AttachStacktrace = true;
                o.AutoSessionTracking = true;
            });
        }

        private static void LogCrashToFile(UnhandledExceptionEventArgs e)
        {
            // Runs inside the unhandled-exception handler, so any failure writing the log is
            // swallowed rather than thrown from there.
            try
            {
                string ex = e.ExceptionObject.ToString();
                string tempDir = System.IO.Path.GetTempPath();
                string crashFilePath = System.IO.Path.Combine(tempDir, "TallaVik_UI_Crash.log");
                // Appends instead of overwriting, so repeated crashes collect in one file, each
                // stamped with local time.
                System.IO.File.AppendAllText(crashFilePath, $"[{DateTime.Now}] CRASH:\n{ex}\n\n");
            }
            catch { }
        }

        /// <summary>
        /// Lets Main use the same using pattern when Sentry is not initialized.
        /// </summary>
        private sealed class NoOpDisposable : IDisposable
        {
            public void Dispose() { }
        }
    }
}
