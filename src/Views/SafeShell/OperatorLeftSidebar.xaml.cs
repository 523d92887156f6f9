/*
 * Code-behind that only loads the left sidebar's markup.
 */
using System.Windows.Controls;

namespace MineLix.Views.SafeShell;

public partial class OperatorLeftSidebar : UserControl
{
    public OperatorLeftSidebar()
    {
        InitializeComponent();
    }
}
