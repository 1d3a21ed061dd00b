using System.Windows;
using System.Windows.Controls;

namespace SalonManagement.Views.Controls;

/// <summary>
/// The small dark banner that sits above a Settings tab.
/// </summary>
public partial class SettingsHelpBanner : UserControl
{
    /// <summary>The banner text: a tab name or breadcrumb, then the framing sentence.</summary>
    public static readonly DependencyProperty HelpTextProperty =
        DependencyProperty.Register(
            nameof(HelpText),
            typeof(string),
            typeof(SettingsHelpBanner),
            new PropertyMetadata(string.Empty, OnHelpTextChanged));

    /// <summary>Creates the banner.</summary>
    public SettingsHelpBanner()
    {
        InitializeComponent();
        // Applies the default value, which never fires the change callback.
        ApplyHelpText(HelpText);
    }

    /// <summary>Gets or sets the banner text.</summary>
    public string HelpText
    {
        get => (string)GetValue(HelpTextProperty);
        set => SetValue(HelpTextProperty, value);
    }

    private static void OnHelpTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsHelpBanner banner)
        {
            // A null value shows as empty text.
            banner.ApplyHelpText(e.NewValue as string);
        }
    }

    private void ApplyHelpText(string? text)
    {
        // Null before InitializeComponent has run, so an early call is ignored.
        if (HelpBlock is null)
        {
            return;
        }

        HelpBlock.Text = text ?? string.Empty;
    }
}
