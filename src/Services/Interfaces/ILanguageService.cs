namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Application display language.
/// </summary>
public interface ILanguageService
{
    /// <summary>Current language code.</summary>
    string CurrentCode { get; }

    /// <summary>Fired whenever the language is switched.</summary>
    event EventHandler? LanguageChanged;

    /// <summary>Switches the app UI language.</summary>
    void SetLanguage(string code);

    /// <summary>Returns the resource string for the current language.</summary>
    string T(string key);

    /// <summary>
    /// Returns the resource string with format placeholders applied.
    /// </summary>
    string T(string key, params object[] args);
}
