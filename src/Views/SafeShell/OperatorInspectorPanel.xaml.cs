/*
 * Code-behind that only loads the inspector panel's markup.
 */
using System.Windows.Controls;

namespace MineLix.Views.SafeShell;

public partial class OperatorInspectorPanel : UserControl
{
    public OperatorInspectorPanel()
    {
        InitializeComponent();
    }
}
