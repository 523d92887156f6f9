/*
 * Window code-behind that only loads its XAML-defined content.
 */
using System.Windows;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class ImpulseAnalysisWindow : Window
{
    public ImpulseAnalysisWindow()
    {
        InitializeComponent();
    }
}
