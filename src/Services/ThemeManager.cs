using System.Windows;
using System.Windows.Media;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Writes the theme brushes into the application's resources; views read them through
/// DynamicResource and the appointment board through FindResource, so both pick up a switch.
/// App.xaml holds the light values as defaults, and Font.Body, which both themes share. The only accent the app sets is "Teal".
/// </summary>
public sealed class ThemeManager : IThemeManager
{
    private static readonly Dictionary<string, string> Light = new()
    {
        ["Brush.Ink"] = "#23302C",
        ["Brush.Muted"] = "#5A6B67",
        ["Brush.Surface"] = "#FFFFFF",
        ["Brush.TealDeep"] = "#0F6B5F",
        ["Brush.TealMid"] = "#1A9A87",
    };

    private static readonly Dictionary<string, string> Dark = new()
    {
        ["Brush.Ink"] = "#E6EEEC",
        ["Brush.Muted"] = "#9FB2AD",
        ["Brush.Surface"] = "#1E2826",
        ["Brush.TealDeep"] = "#5CC8B7",
        ["Brush.TealMid"] = "#2BA893",
    };

    public bool IsDarkTheme { get; private set; }
    public string AccentColor { get; private set; } = "Teal";
    public event EventHandler? ThemeChanged;

    public void ToggleTheme() => SetDarkTheme(!IsDarkTheme);

    public void SetDarkTheme(bool isDark)
    {
        IsDarkTheme = isDark;
        Apply();
    }

    public void SetAccent(string accent)
    {
        AccentColor = string.IsNullOrWhiteSpace(accent) ? "Teal" : accent.Trim();
        Apply();
    }

    private void Apply()
    {
        var resources = Application.Current?.Resources;
        if (resources is not null)
        {
            foreach (var (key, hex) in IsDarkTheme ? Dark : Light)
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                resources[key] = brush;
            }
        }
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }
}
