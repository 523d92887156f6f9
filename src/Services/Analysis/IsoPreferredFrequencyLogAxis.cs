using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot.Axes;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

/// <summary>
/// Trục tần số log: chỉ vẽ vạch &amp; nhãn tại các tần số điều chỉnh EQ 31 band (ISO3),
/// thay vì mật độ tick tự động của <see cref="LogarithmicAxis"/>.
/// </summary>
public sealed class IsoPreferredFrequencyLogAxis : LogarithmicAxis
{
    /// <summary>20 Hz … 20 kHz — lưới đầy đủ mọi dải.</summary>
    public static readonly double[] PreferredHz = AudioMeasurementDisplayFrequencyPolicy.MajorTickFrequenciesHz;

    /// <summary>
    /// Keeps the base minor ticks. Major labels and ticks are replaced by the preferred frequencies
    /// that fall inside the visible range.
    /// </summary>
    public override void GetTickValues(
        out IList<double> majorLabelValues,
        out IList<double> majorTickValues,
        out IList<double> minorTickValues)
    {
        base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);

        var minV = ActualMinimum;
        var maxV = ActualMaximum;
        // While the range is unset or inverted, the automatic ticks are left as they are.
        if (double.IsNaN(minV) || double.IsNaN(maxV) || maxV <= minV)
        {
            return;
        }

        var list = new List<double>(PreferredHz.Length);
        foreach (var f in PreferredHz)
        {
            if (f >= minV && f <= maxV)
            {
                list.Add(f);
            }
        }

        // When a tight zoom leaves fewer than two preferred frequencies, the automatic ticks are
        // kept so the axis is not left with one label or none.
        if (list.Count < 2)
        {
            return;
        }

        majorLabelValues = list;
        majorTickValues = list;
    }
}
