using System.Windows.Controls;

namespace MineLix.Views;

public partial class SpectrogramView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this view has no code-behind logic.
    /// </summary>
    public SpectrogramView()
    {
        InitializeComponent();
    }
}
