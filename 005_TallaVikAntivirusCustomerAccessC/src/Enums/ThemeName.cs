// ReSharper disable once CheckNamespace (shared code)

namespace TallaVik.Antivirus.CustomerAccessControlApp.Enums
{
    /// <summary>
    /// Member names form the theme file names, so renaming one needs a matching xaml file.
    /// </summary>
    public enum ThemeName
    {
        Light,
        Dark
    }
}
