/*
 * View-only control whose code-behind just loads the markup.
 */
using System.Windows.Controls;

namespace MineLix.Views;

public partial class WaterfallDecayView : System.Windows.Controls.UserControl
{
    public WaterfallDecayView()
    {
        InitializeComponent();
    }
}
