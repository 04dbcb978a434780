/*
 * Shows a modal confirmation dialog at startup and exits with the code it records. An
 * administrator run outside a debugger exits at once with the allow code. A non-light Windows
 * theme switches the resources to dark first.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using TallaVik.Antivirus.CustomerAccessControlApp.Enums;
using TallaVik.Antivirus.CustomerAccessControlApp.Helpers;

namespace TallaVik.Antivirus.CustomerAccessControlApp
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            if (IsRunAsAdmin() && !Debugger.IsAttached)
            {
                Environment.Exit((int)CacAppExitCodes.AllowAction);
            }

            if (!WindowsThemeHelper.IsLightTheme())
            {
                ThemeManager.SetTheme(ThemeName.Dark);
            }
            
            var window = new MainWindow();
            // ShowDialog blocks until the window closes, so the exit code read next is the final
            // one.
            window.ShowDialog();

            Environment.Exit((int)window.ReturnCode);
        }

        private bool IsRunAsAdmin()
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
