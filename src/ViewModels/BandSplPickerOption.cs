/*
 * Holds the items a band SPL picker binds to: measure-mode and preset options that cannot change
 * once built, and groups whose Bands collection lists band entries. Only a band's checked state
 * can change after construction, and it raises change notifications so bound check boxes stay in
 * step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;
using MineLix.Services.Spl;

namespace MineLix.ViewModels
{
    public sealed class BandSplMeasureModeOption
    {
        public BandSplMeasureModeOption(BandSplMeasureMode mode, string label, string tooltip)
        {
            Mode = mode;
            Label = label;
            Tooltip = tooltip;
        }

        public BandSplMeasureMode Mode { get; }
        public string Label { get; }
        public string Tooltip { get; }

        /// <summary>
        /// Returns Label, so a control that shows the option without a template displays its label
        /// text.
        /// </summary>
        public override string ToString() => Label;
    }

    public sealed class BandSplPresetOption
    {
        public BandSplPresetOption(BandSplPresetKind kind, string label, bool isActive)
        {
            Kind = kind;
            Label = label;
            IsActive = isActive;
        }

        public BandSplPresetKind Kind { get; }
        public string Label { get; }
        public bool IsActive { get; }
    }

    public sealed class BandSplPickerGroupViewModel
    {
        public BandSplPickerGroupViewModel(string title)
        {
            Title = title;
        }

        public string Title { get; }
        /// <summary>
        /// Starts empty; callers fill it after construction, and the observable collection notifies
        /// bound lists of each addition or removal.
        /// </summary>
        public ObservableCollection<BandSplPickerBandViewModel> Bands { get; } = new();
    }

    public sealed partial class BandSplPickerBandViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public IsChecked property from this field that raises change
        /// notifications; it is the only mutable state of a band entry.
        /// </summary>
        [ObservableProperty]
        private bool _isChecked;

        public BandSplPickerBandViewModel(double centerHz, string name, bool isChecked)
        {
            CenterHz = centerHz;
            Name = name;
            IsChecked = isChecked;
        }

        public double CenterHz { get; }
        public string Name { get; }
    }
}
