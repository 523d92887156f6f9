/*
 * Turns a signed correlation into one of five quality bands by comparing the value from
 * AlignmentCorrelationSemantics.Abs against one of two threshold sets: the default set, or a lower
 * set when acousticPath is true. That band is then rendered as a Vietnamese label and a hex brush
 * string. The overloads that take a correlation resolve the band first, so the label and the color
 * always come from the same band. Polarity kinds and warning lines get their own text formatting.
 */
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Display text and quality bands for per-microphone measurement result cards.
/// </summary>
public static class SweepMeasurementResultCardDisplayHelper
{
    public enum QualityBand
    {
        Unknown = 0,
        Weak = 1,
        Average = 2,
        Good = 3,
        Excellent = 4
    }

    public const double ExcellentCorrelation = 0.90;
    public const double GoodCorrelation = 0.75;
    public const double AverageCorrelation = 0.60;

    /// <summary>Ngưỡng cho phép đo âm học.</summary>
    public const double AcousticExcellentCorrelation = 0.80;
    public const double AcousticGoodCorrelation = 0.60;
    public const double AcousticAverageCorrelation = 0.45;

    public const string BrushExcellent = "#00E676";
    /// <summary>
    /// Excellent and Good share one color, so only the label tells those two bands apart.
    /// </summary>
    public const string BrushGood = "#00E676";
    public const string BrushAverage = "#F5C542";
    public const string BrushWeak = "#FF6B35";
    public const string BrushUnknown = "#9FA8B8";

    public const string ShortDistanceNote = "Khoảng cách là giá trị quy đổi từ phép đo hiện tại.";

    /// <summary>
    /// This overload always uses the default thresholds, not the acoustic ones.
    /// </summary>
    public static QualityBand ResolveQualityBand(double signedCorrelation)
        => ResolveQualityBand(signedCorrelation, acousticPath: false);

    /// <param name="acousticPath">Đo trong không khí — dùng ngưỡng |r| thấp hơn.</param>
    public static QualityBand ResolveQualityBand(double signedCorrelation, bool acousticPath)
    {
        // NaN and infinities become Unknown before any threshold is checked.
        if (!double.IsFinite(signedCorrelation))
            return QualityBand.Unknown;

        double abs = AlignmentCorrelationSemantics.Abs(signedCorrelation);
        double excellent = acousticPath ? AcousticExcellentCorrelation : ExcellentCorrelation;
        double good = acousticPath ? AcousticGoodCorrelation : GoodCorrelation;
        double average = acousticPath ? AcousticAverageCorrelation : AverageCorrelation;
        // Bands are tested from the highest down and the first match wins, so a value exactly on a
        // threshold gets the higher band. For example, a value of 0.7 from Abs is Average with the
        // default set (0.60 ≤ 0.7 < 0.75) but Good with the acoustic set (0.7 ≥ 0.60).
        if (abs >= excellent)
            return QualityBand.Excellent;
        if (abs >= good)
            return QualityBand.Good;
        if (abs >= average)
            return QualityBand.Average;
        return QualityBand.Weak;
    }

    /// <summary>
    /// Unknown, and any enum value not listed, falls through to "--".
    /// </summary>
    public static string FormatQualityLabel(QualityBand band)
        => band switch
        {
            QualityBand.Excellent => "RẤT TỐT",
            QualityBand.Good => "TỐT",
            QualityBand.Average => "TRUNG BÌNH",
            QualityBand.Weak => "YẾU",
            _ => "--"
        };

    /// <summary>
    /// Uses the default thresholds, so acoustic measurements need the overload that takes the bool.
    /// </summary>
    public static string FormatQualityLabel(double signedCorrelation)
        => FormatQualityLabel(ResolveQualityBand(signedCorrelation));

    public static string FormatQualityLabel(double signedCorrelation, bool acousticPath)
        => FormatQualityLabel(ResolveQualityBand(signedCorrelation, acousticPath));

    public static string ResolveQualityBrushHex(QualityBand band)
        => band switch
        {
            QualityBand.Excellent => BrushExcellent,
            QualityBand.Good => BrushGood,
            QualityBand.Average => BrushAverage,
            QualityBand.Weak => BrushWeak,
            _ => BrushUnknown
        };

    public static string ResolveQualityBrushHex(double signedCorrelation)
        => ResolveQualityBrushHex(ResolveQualityBand(signedCorrelation));

    public static string ResolveQualityBrushHex(double signedCorrelation, bool acousticPath)
        => ResolveQualityBrushHex(ResolveQualityBand(signedCorrelation, acousticPath));

    public static string FormatPolarityLabel(MeasuredPolarityKind kind)
        => kind switch
        {
            MeasuredPolarityKind.Positive => "THUẬN (+)",
            MeasuredPolarityKind.Negative => "NGƯỢC (-)",
            MeasuredPolarityKind.Mixed => "HỖN HỢP",
            _ => "CHƯA XÁC ĐỊNH"
        };

    public static string FormatCorrelationValue(double signedCorrelation)
    {
        // Returns "--" for a non-finite value, which matches the text FormatQualityLabel gives the
        // Unknown band.
        if (!double.IsFinite(signedCorrelation))
            return "--";

        return AlignmentCorrelationSemantics.FormatAbs(signedCorrelation);
    }

    public static string FormatTechnicalTooltip(IReadOnlyList<string> warningLines)
    {
        // Null and empty lists both give an empty string. Otherwise the lines are joined with the
        // platform newline, in the order given.
        if (warningLines == null || warningLines.Count == 0)
            return string.Empty;

        return string.Join(System.Environment.NewLine, warningLines);
    }
}
