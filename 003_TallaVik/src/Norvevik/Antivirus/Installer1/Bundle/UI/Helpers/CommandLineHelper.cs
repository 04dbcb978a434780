/*
 * Reads the command line of the process that started this one, using two WMI queries on
 * Win32_Process: the first gets the current process's parent ID, the second gets that parent's
 * CommandLine. It returns the first non-blank command line found, or null. WMI exceptions are not
 * caught here, so they reach the caller.
 */
using System;

namespace Norvevik.Antivirus.Installer1.Bundle.UI.Helpers
{
    using System;
    using System.Diagnostics;
    using System.Management;

    static class CommandLineHelper
    {
        internal static string GetBundleCommandLine()
        {
            int currentProcessId = Process.GetCurrentProcess().Id;

            // Find the parent process ID
            string query = $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {currentProcessId}";
            using (var searcher = new ManagementObjectSearcher(query))
            {
                foreach (var mo in searcher.Get())
                {
                    int parentId = Convert.ToInt32(mo["ParentProcessId"]);

                    // Find the parent process's command line
                    string burnQuery = $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {parentId}";
                    using (var burnSearcher = new ManagementObjectSearcher(burnQuery))
                    {
                        foreach (var burnMo in burnSearcher.Get())
                        {
                            string burnCommandLine = burnMo["CommandLine"]?.ToString() ?? "";
                            // A null CommandLine becomes "" through the ?? fallback, so null and
                            // whitespace rows are both skipped and the loop tries the next row.
                            if(string.IsNullOrWhiteSpace(burnCommandLine))
                                continue;
                            return burnCommandLine;
                        }
                    }
                }
            }
            // Reached when the parent row can't be found or every command line returned was blank.
            return null;
        }
    }
}
