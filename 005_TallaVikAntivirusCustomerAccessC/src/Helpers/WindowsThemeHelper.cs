using Microsoft.Win32;

// ReSharper disable once CheckNamespace (shared code)

namespace TallaVik.Antivirus.CustomerAccessControlApp.Helpers
{
    public static class WindowsThemeHelper
    {
        private const string PersonalizeRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string ThemeValueKey = "AppsUseLightTheme";

        public static bool IsLightTheme()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeRegistryKey);
                // A missing key, missing value or non-integer value falls through to the light
                // default.
                if (key?.GetValue(ThemeValueKey) is int value)
                {
                    return value == 1; // 1 = Light Theme
                }
            }
            catch
            {
                // If we fail to read the value assume it's windows light theme as that is the default.
            }

            // Reached on any failure, so errors never switch the app to dark.
            return true;
        }
    }
}
