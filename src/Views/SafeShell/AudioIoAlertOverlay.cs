/*
 * Overlay for audio input/output alerts. Clicking its backdrop dismisses the alert only when the
 * alert kind is Reconnected, so other kinds ignore backdrop clicks.
 */
using System.Windows.Controls;
using System.Windows.Input;
using MineLix.Models;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class AudioIoAlertOverlay : System.Windows.Controls.UserControl
{
    public AudioIoAlertOverlay()
    {
        InitializeComponent();
    }

    private void Backdrop_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        if (vm.AudioIoAlertKind == AudioIoAlertKind.Reconnected)
        {
            vm.DismissAudioIoAlertCommand.Execute(null);
        }
    }
}
