/*
 * Swaps the application theme by replacing the merged resource dictionary whose source contains
 * the themes folder with one loaded for the requested name.
 */
using System.Linq;
using System.Windows;
using TallaVik.Antivirus.CustomerAccessControlApp.Enums;

// ReSharper disable once CheckNamespace (shared code)

namespace TallaVik.Antivirus.CustomerAccessControlApp.Helpers
{
    public static class ThemeManager
    {
        private const string ThemeRootPath = "/Themes/";

        public static void SetTheme(ThemeName themeName)
        {
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            // Only the first match is removed, and inline dictionaries have a null Source, hence
            // the null-conditional check.
            var currentTheme = mergedDictionaries.FirstOrDefault(r => r.Source?.OriginalString.Contains(ThemeRootPath) == true);
            if (currentTheme != null)
            {
                mergedDictionaries.Remove(currentTheme);
            }

            // For ThemeName.Dark this builds the relative URI /Themes/Dark.xaml.
            var newTheme = new ResourceDictionary
            {
                Source = new Uri($"{ThemeRootPath}{themeName}.xaml", UriKind.Relative)
            };

            mergedDictionaries.Add(newTheme);
        }
    }
}
