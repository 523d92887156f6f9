/*
 * Support window that copies a fixed account number to the clipboard and shows a coloured status
 * line. Each copy click cancels the previous status timer, so only the latest click hides the
 * message after two seconds. Closing the window cancels any pending timer. The header drags the
 * window, and Escape closes it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MineLix.Views;

public partial class DeveloperSupportWindow : Window
{
    private const string AccountNumber = "0000000000000";
    private CancellationTokenSource? _copyStatusCts;

    public DeveloperSupportWindow()
    {
        InitializeComponent();
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void CopyAccountNumber_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling and disposing the earlier source stops an older click's delay from hiding the
        // message this click shows.
        _copyStatusCts?.Cancel();
        _copyStatusCts?.Dispose();
        _copyStatusCts = new CancellationTokenSource();
        var token = _copyStatusCts.Token;

        try
        {
            System.Windows.Clipboard.SetText(AccountNumber);
            CopyStatusText.Text = "Đã sao chép số tài khoản";
            CopyStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(125, 211, 160));
            CopyStatusText.Visibility = Visibility.Visible;

            await Task.Delay(2000, token).ConfigureAwait(true);
            if (!token.IsCancellationRequested)
            {
                CopyStatusText.Visibility = Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException)
        {
            // A delay cut short by a newer click or by closing the window ends quietly and leaves
            // the display as it is.
            return;
        }
        catch
        {
            // Any other failure, such as a locked clipboard, shows a retry message that stays
            // visible.
            CopyStatusText.Text = "Không thể sao chép. Vui lòng thử lại.";
            CopyStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 160, 138));
            CopyStatusText.Visibility = Visibility.Visible;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _copyStatusCts?.Cancel();
        _copyStatusCts?.Dispose();
        _copyStatusCts = null;
        base.OnClosed(e);
    }
}
