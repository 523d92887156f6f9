/*
 * View-only panel whose code-behind just loads the markup.
 */
using System.Windows.Controls;

namespace MineLix.Views.SafeShell;

public partial class AutoEqWizardPanel : UserControl
{
    public AutoEqWizardPanel()
    {
        InitializeComponent();
    }
}
