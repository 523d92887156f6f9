/*
 * Builds a Room EQ target curve by sampling a preset on the measured frequency grid, then adds a
 * global tilt and optional bass and treble shelves in place. The tilt pivots at 1 kHz. The bass
 * shelf is full strength at or below 40 Hz and fades on a log scale to nothing at 120 Hz. The
 * treble shelf rises from nothing at 8 kHz to full strength at 16 kHz.
 */
using MineLix.Models.AutoEq;
using MineLix.Models.RoomEq;
using MineLix.Services.Analysis.AutoEq;

namespace MineLix.Services.Analysis.RoomEq;

/// <summary>Builds a Room EQ target curve on the measured log grid.</summary>
public static class RoomEqTargetCurveBuilder
{
    public static RoomEqTargetCurve FromPreset(
        TargetCurveService service,
        TargetCurvePreset preset,
        string displayName,
        IReadOnlyList<double> measuredGridHz,
        double tiltDbPerOctave = 0,
        double bassShelfDb = 0,
        double trebleShelfDb = 0)
    {
        // A double[] grid is used directly, not copied, so the curve shares that array with the
        // caller.
        var freq = measuredGridHz is double[] arr ? arr : measuredGridHz.ToArray();
        var targetDb = service.SampleDb(preset, freq);
        ApplyTiltAndShelves(measuredGridHz, targetDb, tiltDbPerOctave, bassShelfDb, trebleShelfDb);

        return new RoomEqTargetCurve
        {
            Name = displayName,
            FrequenciesHz = freq,
            TargetDb = targetDb,
            TiltDbPerOctave = tiltDbPerOctave,
            BassShelfDb = bassShelfDb,
            TrebleShelfDb = trebleShelfDb,
        };
    }

    public static void ApplyTiltAndShelves(
        IReadOnlyList<double> freqHz,
        double[] targetDb,
        double tiltDbPerOctave,
        double bassShelfDb,
        double trebleShelfDb)
    {
        // Mismatched lengths leave the target unchanged rather than throwing.
        if (freqHz.Count != targetDb.Length)
            return;

        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            if (f <= 0)
                continue;

            // At 250 Hz oct is log2(0.25) = -2, so a -1 dB/octave tilt adds +2 dB there, and 1 kHz
            // is never tilted.
            var oct = Math.Log2(f / 1000.0);
            targetDb[i] += tiltDbPerOctave * oct;

            if (bassShelfDb != 0 && f <= 120.0)
            {
                var w = f <= 40.0 ? 1.0 : 1.0 - Math.Clamp((Math.Log10(f) - Math.Log10(40.0)) / (Math.Log10(120.0) - Math.Log10(40.0)), 0, 1);
                targetDb[i] += bassShelfDb * w;
            }

            if (trebleShelfDb != 0 && f >= 8_000.0)
            {
                var w = f >= 16_000.0 ? 1.0 : Math.Clamp((Math.Log10(f) - Math.Log10(8_000.0)) / (Math.Log10(16_000.0) - Math.Log10(8_000.0)), 0, 1);
                targetDb[i] += trebleShelfDb * w;
            }
        }
    }
}
