using System.Windows;
using System.Windows.Controls;
using MineLix.ViewModels;

namespace MineLix.Views;

public partial class SpectrogramView : UserControl
{
    /// <summary>
    /// Tells the view model when the view is shown or hidden, because live spectrogram frames are
    /// only drawn while the view is visible.
    /// </summary>
    public SpectrogramView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) => (DataContext as MainViewModel)?.SetSpectrogramViewShown((bool)e.NewValue);
    }
}
