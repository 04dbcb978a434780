/*
 * This is the entry point of the bootstrapper UI process. It turns on Sentry error reporting when
 * the app settings give a DSN. It registers a handler for unhandled exceptions that reports them
 * and also appends them to a crash log in the temp folder. It then runs a new TallaVikBootstrapper
 * through ManagedBootstrapperApplication.Run. If Run throws, the error is reported and shown in a
 * message box, and Main returns -1.
 */
using System;
using System.Configuration;
using System.IO;
using System.Windows;
using TallaVik.Antivirus.Installer1.Bundle.UI.Properties;
using WixToolset.BootstrapperApplicationApi;
using Sentry;

namespace TallaVik.Antivirus.Installer1.Bundle.UI
{
   internal class Program
   {
      static int Main(string[] args)
      {
         // Disposing the Sentry handle at the end of Main flushes queued events. NoOpDisposable
         // stands in when reporting is off, so the using statement stays the same either way.
         using (InitializeSentry())
         {

            // Hook up Unhandled Exception Logging (CRASH LOGGING)
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
               // Capture exception to Sentry
               if (e.ExceptionObject is Exception ex) SentrySdk.CaptureException(ex);

               // Keep local crash log as backup
               LogCrashToFile(e);
            };

            try
            {
               TallaVikBootstrapper bootstrapper = new TallaVikBootstrapper();
               ManagedBootstrapperApplication.Run(bootstrapper);

               // Zero only means Run returned without throwing. The install outcome goes to the
               // engine through Engine.Quit in the bootstrapper.
               return 0; // Success
            }
            catch (Exception ex)
            {
               // Capture bootstrap errors (e.g. WPF initialization failures)
               SentrySdk.CaptureException(ex);

               // ex.ToString() puts the type, message and stack trace in the box.
               MessageBox.Show(string.Format(
                           "Failed to run installation:\n\n{0}",
                           ex),
                        "TallaVik Crash",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

               return -1; // Failure
            }
         }
      }

      private static IDisposable InitializeSentry()
      {
         // A blank or missing Sentry:Dsn means SentrySdk.Init is never called.
         string dsn = ConfigurationManager.AppSettings["Sentry:Dsn"];
         if (string.IsNullOrWhiteSpace(dsn)) return new NoOpDisposable();

         return SentrySdk.Init(o =>
         {
            o.Dsn = dsn;
            o.Environment = ConfigurationManager.AppSettings["Sentry:Environment"];
            var release = ConfigurationManager.AppSettings["Sentry:Release"];
            // When no release is configured, the SDK's own default is kept.
            if (!string.IsNullOrWhiteSpace(release)) o.Release = release;

            o.AttachStacktrace = true;
            o.AutoSessionTracking = true;
         });
      }

      /// <summary>
      /// Appends a timestamped entry to the same temp file on each crash, so entries pile up. Any
      /// I/O error is swallowed so the handler itself cannot throw.
      /// </summary>
      private static void LogCrashToFile(UnhandledExceptionEventArgs e)
      {
         try
         {
            string crash = e.ExceptionObject.ToString();
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "TallaVik_UI_Crash.log"),
                $"[{DateTime.Now}] CRASH:\n{crash}\n\n"
            );
         }
         catch { } // Fail silently if even logging fails
      }

      private sealed class NoOpDisposable : IDisposable
      {
         public void Dispose() { }
      }

   }
}
