/*
 * Collects a signature on an ink canvas, exposed as InkSurface so callers can read the strokes
 * after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using SalonManagement.ViewModels.Checkout;

namespace SalonManagement.Views.Checkout;

public partial class SignatureDialog : Window
{
    public InkCanvas InkSurface => Pad;

    public SignatureDialog()
    {
        InitializeComponent();
    }

    private void OnClear(object sender, RoutedEventArgs e) => Pad.Strokes.Clear();

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A true result tells a ShowDialog caller to keep the strokes.
        DialogResult = true;
        Close();
    }
}
