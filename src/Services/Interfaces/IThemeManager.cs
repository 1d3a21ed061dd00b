/*
 * Contract for the dark/light theme and accent colour, set directly or toggled, with a
 * ThemeChanged event.
 */
namespace SalonManagement.Services.Interfaces;

public interface IThemeManager
{
    bool IsDarkTheme { get; }
    string AccentColor { get; }
    event EventHandler? ThemeChanged;
    void ToggleTheme();
    /// <summary>Switches between dark and light theme.</summary>
    void SetDarkTheme(bool isDark);
    void SetAccent(string accent);
}
