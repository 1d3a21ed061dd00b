using System.Windows;
using System.Windows.Controls;

namespace SalonManagement.Helpers;

/// <summary>
/// Attached settings the on-screen pads read from the box they type into: the prompt shown above
/// the pad, whether the field is secret (PIN, cash) and whether a secret field is shown revealed.
/// </summary>
public static class KioskField
{
    public static readonly DependencyProperty PromptProperty = DependencyProperty.RegisterAttached(
        "Prompt", typeof(string), typeof(KioskField), new PropertyMetadata(null));

    public static readonly DependencyProperty IsSecretProperty = DependencyProperty.RegisterAttached(
        "IsSecret", typeof(bool), typeof(KioskField), new PropertyMetadata(false));

    public static readonly DependencyProperty RevealProperty = DependencyProperty.RegisterAttached(
        "Reveal", typeof(bool), typeof(KioskField), new PropertyMetadata(false));

    public static string? GetPrompt(TextBox box) => (string?)box.GetValue(PromptProperty);
    public static void SetPrompt(TextBox box, string? value) => box.SetValue(PromptProperty, value);

    public static bool GetIsSecret(TextBox box) => (bool)box.GetValue(IsSecretProperty);
    public static void SetIsSecret(TextBox box, bool value) => box.SetValue(IsSecretProperty, value);

    public static bool GetReveal(TextBox box) => (bool)box.GetValue(RevealProperty);
    public static void SetReveal(TextBox box, bool value) => box.SetValue(RevealProperty, value);

    public static string ResolvePrompt(TextBox box) => GetPrompt(box) ?? string.Empty;

    /// <summary>The box's text, or one bullet per character while the field is secret and not revealed.</summary>
    public static string MaskedPreview(TextBox box)
    {
        var text = box.Text ?? string.Empty;
        return GetIsSecret(box) && !GetReveal(box) ? new string('\u2022', text.Length) : text;
    }
}
