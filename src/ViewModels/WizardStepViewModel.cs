/*
 * Observable state of one wizard step, whose generated properties notify bindings when the number,
 * title or current flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.ViewModels;

public partial class WizardStepViewModel : ObservableObject
{
    [ObservableProperty]
    private int _stepNumber;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private bool _isCurrent;
}
