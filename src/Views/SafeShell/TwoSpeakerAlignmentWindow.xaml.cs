/*
 * When closed, tells a TwoSpeakerAlignmentViewModel data context to stop speaking; any other data
 * context is ignored.
 */
using System.Windows;
using MineLix.ViewModels;

namespace MineLix.Views.SafeShell;

public partial class TwoSpeakerAlignmentWindow : Window
{
    public TwoSpeakerAlignmentWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            if (DataContext is TwoSpeakerAlignmentViewModel vm)
                vm.StopSpeakCommand.Execute(null);
        };
    }
}
