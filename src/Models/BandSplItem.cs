namespace MineLix.Models;

/// <summary>A σ-wide pink-noise band for multi-band SPL measurement.</summary>
public sealed class BandSplItem
{
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Center frequency of this σ-wide pink-noise band.</summary>
    public double CenterHz { get; init; }

    /// <summary>Lower log-frequency edge of this band.</summary>
    public double LowHz { get; init; }

    /// <summary>Upper log-frequency edge of this band.</summary>
    public double HighHz { get; init; }

    public bool IsSelected { get; set; }

    /// <summary>
    /// All four levels start as NaN until assigned. NaN never compares equal to anything, so test
    /// for it with double.IsNaN.
    /// </summary>
    public double LevelDbFs { get; set; } = double.NaN;

    public double LevelSplDb { get; set; } = double.NaN;

    public double PeakSplDb { get; set; } = double.NaN;

    public double PeakDbFs { get; set; } = double.NaN;

    public BandSplLevelKind LevelKind { get; set; }
}

/// <summary>Predefined band presets for multi-band SPL measurement.</summary>
public sealed class BandSplPreset
{
    public BandSplPreset(BandSplPresetKind kind, string localizationKey, IReadOnlyList<double> centerHz)
    {
        Kind = kind;
        LocalizationKey = localizationKey;
        // The list is kept by reference, so later changes the caller makes to it show through
        // CenterHz.
        CenterHz = centerHz;
    }

    public BandSplPresetKind Kind { get; }

    public string LocalizationKey { get; }

    public IReadOnlyList<double> CenterHz { get; }
}
