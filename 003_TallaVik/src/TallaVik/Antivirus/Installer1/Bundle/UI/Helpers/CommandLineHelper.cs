using System;
using System.Management;
using System.Windows;
using System.Windows.Media.Effects;

namespace TallaVik.Antivirus.Installer1.Bundle.UI.Helpers
{
   /// <summary>
   /// Provides utility methods for retrieving command line information for the current bundle process.
   /// </summary>
   /// <remarks>The CommandLineHelper class is intended for internal use to facilitate interaction with process
   /// metadata in bundled applications. All methods are static and thread-safe.</remarks>
   internal static class CommandLineHelper
   {
      /// <summary>
      /// Returns the command line of the process that started this one, or null when WMI finds it
      /// not or it is blank.
      /// </summary>
      internal static string GetBundleCommandLine()
      {
         // Get the PID of the current bundle process
         int currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;

         // Query WMI for that process's ParentProcessId
         using (var searcher = new ManagementObjectSearcher(
             $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {currentPid}"))
         {
            // A process id matches at most one process, so the loops end after the first non-blank
            // command line.
            foreach (ManagementBaseObject obj in searcher.Get())
            {
               int parentPid = Convert.ToInt32(obj["ParentProcessId"]);

               // Now query WMI for the parent process's full CommandLine
               using (var parentSearcher = new ManagementObjectSearcher(
                   $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {parentPid}"))
               {
                  foreach (ManagementBaseObject parentObj in parentSearcher.Get())
                  {
                     // CommandLine can be null for processes of another user without rights, and
                     // then counts as blank.
                     string cmd = parentObj["CommandLine"]?.ToString() ?? "";
                     if (!string.IsNullOrWhiteSpace(cmd))
                     {
                        return cmd; // e.g. 
                                    //   "TallaVikInstallerBundle.exe" /repair /i {87f9e1e0-1dc7-4193-a9a6-25b709efadba} /forcerestart REBOOT=ReallySuppress /qn
                     }
                  }
               }
            }
         }
         return null;
      }
   }
}
