/*
 * Holds the dB arithmetic and text formatting for the microphone and reference digital trims used
 * on the magnitude plot and level meter. Every entry point first passes trims through ClampTrimDb,
 * so NaN or infinite trims become 0 dB and finite ones are held to ±24 dB. The transfer-function
 * path subtracts the clamped reference trim from the clamped microphone trim and adds that single
 * offset to each finite magnitude bin. Non-finite magnitudes pass through unchanged, and
 * non-finite meter readings show as "--".
 */
namespace MineLix.Services.Measurement;

/// <summary>Pure math for Noise TF MIC digital input trim (magnitude plot + meter).</summary>
public static class NoiseTfMicDigitalTrimPolicy
{
    public const double MinTrimDb = -24.0;
    public const double MaxTrimDb = 24.0;
    public const double DefaultTrimDb = 0.0;
    public const double StepDb = 0.5;

    public static double ClampTrimDb(double trimDb)
    {
        // Non-finite input resets to 0 dB instead of clamping, so +∞ does not become +24 dB.
        if (!double.IsFinite(trimDb))
            return DefaultTrimDb;
        if (trimDb < MinTrimDb)
            return MinTrimDb;
        if (trimDb > MaxTrimDb)
            return MaxTrimDb;
        return trimDb;
    }

    public static double NormalizeTrimDb(double trimDb)
    {
        var clamped = ClampTrimDb(trimDb);
        // Snaps to the 0.5 dB grid with halves rounded away from zero: 1.25 dB is 2.5 steps,
        // rounds to 3 and gives 1.5 dB, and -1.25 dB gives -1.5 dB.
        return ClampTrimDb(Math.Round(clamped / StepDb, MidpointRounding.AwayFromZero) * StepDb);
    }

    /// <summary>Linear amplitude multiplier: 10^(trim/20).</summary>
    public static double ComputeLinearGain(double trimDb)
    {
        var clamped = ClampTrimDb(trimDb);
        // Example: +6 dB gives about 1.995, and -20 dB gives 0.1.
        return Math.Pow(10.0, clamped / 20.0);
    }

    public static double[] ApplyMagnitudeTrim(
        IReadOnlyList<double> rawMagnitudeDb,
        double trimDb)
    {
        var trim = ClampTrimDb(trimDb);
        var result = new double[rawMagnitudeDb.Count];
        ApplyMagnitudeTrimInto(rawMagnitudeDb, trim, result);
        return result;
    }

    /// <summary>
    /// Net TF plot offset: <c>MIC_trim - REF_trim</c> (dB) on raw MIC/REF magnitude ratio.
    /// This is the <c>20 * log10(10^(MIC_trim/20) / 10^(REF_trim/20))</c> chain rule.
    /// </summary>
    public static double[] ApplyTfMagnitudeTrim(
        IReadOnlyList<double> rawMagnitudeDb,
        double micDigitalTrimDb,
        double refDigitalTrimDb)
    {
        // Each trim is clamped on its own, so the net offset can span -48 to +48 dB; MIC +3 dB
        // with REF -2 dB adds +5 dB to every finite bin.
        var net = ClampTrimDb(micDigitalTrimDb) - ClampTrimDb(refDigitalTrimDb);
        var result = new double[rawMagnitudeDb.Count];
        ApplyNetOffsetInto(rawMagnitudeDb, net, result);
        return result;
    }

    /// <summary>In-place form of <see cref="ApplyTfMagnitudeTrim(IReadOnlyList{double}, double, double)"/>.</summary>
    public static void ApplyTfMagnitudeTrimInto(
        IReadOnlyList<double> rawMagnitudeDb,
        double micDigitalTrimDb,
        double refDigitalTrimDb,
        double[] destination)
    {
        var net = ClampTrimDb(micDigitalTrimDb) - ClampTrimDb(refDigitalTrimDb);
        ApplyNetOffsetInto(rawMagnitudeDb, net, destination);
    }

    private static void ApplyNetOffsetInto(
        IReadOnlyList<double> rawMagnitudeDb,
        double netDb,
        double[] destination)
    {
        // A longer destination is accepted; entries past the source count are left as they were.
        if (destination.Length < rawMagnitudeDb.Count)
            throw new ArgumentException("Destination too short.", nameof(destination));

        for (var i = 0; i < rawMagnitudeDb.Count; i++)
        {
            var mag = rawMagnitudeDb[i];
            // Non-finite bins are copied as they are, so gaps in the curve stay gaps rather than
            // being shifted.
            destination[i] = double.IsFinite(mag) ? mag + netDb : mag;
        }
    }

    public static double NetTfTrimDb(double micDigitalTrimDb, double refDigitalTrimDb)
    {
        return ClampTrimDb(micDigitalTrimDb) - ClampTrimDb(refDigitalTrimDb);
    }

    public static void ApplyMagnitudeTrimInto(
        IReadOnlyList<double> rawMagnitudeDb,
        double trimDb,
        double[] destination)
    {
        if (destination.Length < rawMagnitudeDb.Count)
            throw new ArgumentException("Destination too short.", nameof(destination));

        var trim = ClampTrimDb(trimDb);
        for (var i = 0; i < rawMagnitudeDb.Count; i++)
        {
            var mag = rawMagnitudeDb[i];
            destination[i] = double.IsFinite(mag) ? mag + trim : mag;
        }
    }

    public static double ComputePostMeterDbfs(double rawDbfs, double trimDb)
    {
        if (!double.IsFinite(rawDbfs))
            return double.NaN;
        // The meter reading is shifted by the single clamped trim, with no reference trim
        // involved.
        return rawDbfs + ClampTrimDb(trimDb);
    }

    public static string FormatTrimText(double trimDb)
    {
        var clamped = ClampTrimDb(trimDb);
        // Only positive values get an explicit plus sign; negative values carry their own minus
        // from the number format.
        var sign = clamped > 0 ? "+" : string.Empty;
        return FormattableString.Invariant($"{sign}{clamped:0.0} dB");
    }

    public static string FormatLevelDbfs(double dbfs)
    {
        if (!double.IsFinite(dbfs))
            return "--";
        return FormattableString.Invariant($"{dbfs:0.0} dBFS");
    }

    public static string FormatPostLevelText(double rawDbfs, double trimDb)
    {
        var post = ComputePostMeterDbfs(rawDbfs, trimDb);
        if (!double.IsFinite(post))
            return "--";

        var text = FormatLevelDbfs(post);
        // Post-trim levels strictly above 0 dBFS get the OVER tag; exactly 0 dBFS does not,
        // matching IsPostOver.
        return post > 0.0 ? text + " OVER" : text;
    }

    public static bool IsPostOver(double rawDbfs, double trimDb)
    {
        var post = ComputePostMeterDbfs(rawDbfs, trimDb);
        return double.IsFinite(post) && post > 0.0;
    }
}
