/*
 * Shows a modal kiosk prompt as either a Yes/No choice or a single OK notice. Callers pick the
 * layout with one of the two configure methods before showing it, then read the choice from
 * DialogResult.
 */
using System.Windows;

namespace SalonManagement.Views.Dialogs;

public partial class KioskConfirmDialog : Window
{
    public KioskConfirmDialog() => InitializeComponent();

    public void Configure(string title, string message, string yesText, string noText)
    {
        TitleText.Text = title ?? string.Empty;
        MessageText.Text = message ?? string.Empty;
        YesButton.Content = yesText ?? "Yes";
        NoButton.Content = noText ?? "No";

        // Restores the two-button layout, because an earlier ConfigureAcknowledge call on the same
        // dialog may have collapsed No and cut the grid to one column.
        NoButton.Visibility = Visibility.Visible;
        YesButton.Margin = new Thickness(0, 0, 10, 0);
        ButtonGrid.Columns = 2;
    }

    public void ConfigureAcknowledge(string title, string message, string okText)
    {
        // 단일 확인(OK)만 있는 알림 모드. 버튼 영역을 전체 폭 1열로.
        TitleText.Text = title ?? string.Empty;
        MessageText.Text = message ?? string.Empty;
        YesButton.Content = string.IsNullOrWhiteSpace(okText) ? "OK" : okText;

        NoButton.Visibility = Visibility.Collapsed;
        YesButton.Margin = new Thickness(0);
        ButtonGrid.Columns = 1;
    }

    private void OnYes(object sender, RoutedEventArgs e)
    {
        // Both Yes and OK come here, so an acknowledge dialog returns true. The dialog must have
        // been opened with ShowDialog for DialogResult to be set.
        DialogResult = true;
        Close();
    }

    private void OnNo(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
