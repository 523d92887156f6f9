/*
 * Finds the direct sound and up to MaxReflectionPeaks reflections in a snapshot's normalized IR.
 * Amplitudes become dB, the loudest sample is taken as the direct arrival, and local maxima no
 * lower than MinRelativePeakDb become candidates. Candidates are picked loudest first, skipping
 * any within MinPeakSpacingMs of one already picked. The direct peak is then added if missing, and
 * the list is reordered by time. Each result carries its time and level, both absolute and
 * relative to the direct peak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Impulse;

/// <summary>
/// Simple threshold reflection peaks on captured IR magnitude (read-only, one-shot).
/// Does not change delay, mic, room, or export paths.
/// </summary>
public static class ReflectionAnalysisService
{
    public const int MaxReflectionPeaks = 8;
    public const double MinPeakSpacingMs = 2.0;
    public const double MinRelativePeakDb = -36.0;

    public static IReadOnlyList<ImpulseReflectionPeak> Analyze(ImpulseAnalysisSnapshot snap)
    {
        // A snapshot without real data, or with fewer than 8 points, yields no peaks.
        if (!snap.HasRealImpulseData || snap.AmplitudeNormalized.Length < 8)
        {
            return Array.Empty<ImpulseReflectionPeak>();
        }

        int n = snap.AmplitudeNormalized.Length;
        var magDb = new double[n];
        for (int i = 0; i < n; i++)
        {
            magDb[i] = 20.0 * Math.Log10(Math.Max(Math.Abs(snap.AmplitudeNormalized[i]), 1e-18));
        }

        int directIdx = 0;
        double directDb = double.NegativeInfinity;
        // Strict > keeps the earliest sample when several share the top level.
        for (int i = 0; i < n; i++)
        {
            if (magDb[i] > directDb)
            {
                directDb = magDb[i];
                directIdx = i;
            }
        }

        var candidates = new List<(int Idx, double Db)>(32);
        // The first and last samples lack two neighbours and are never candidates. Using >= on
        // both sides lets every sample of a flat top qualify, and the spacing check later keeps
        // only one of them.
        for (int i = 1; i < n - 1; i++)
        {
            if (magDb[i] < MinRelativePeakDb)
            {
                continue;
            }

            if (magDb[i] >= magDb[i - 1] && magDb[i] >= magDb[i + 1])
            {
                candidates.Add((i, magDb[i]));
            }
        }

        candidates.Sort((a, b) => b.Db.CompareTo(a.Db));
        var picked = new List<(int Idx, double Db)>(MaxReflectionPeaks);
        foreach (var c in candidates)
        {
            if (picked.Count >= MaxReflectionPeaks)
            {
                break;
            }

            double tMs = snap.TimeMs[c.Idx];
            bool tooClose = false;
            for (int k = 0; k < picked.Count; k++)
            {
                if (Math.Abs(snap.TimeMs[picked[k].Idx] - tMs) < MinPeakSpacingMs)
                {
                    tooClose = true;
                    break;
                }
            }

            if (!tooClose)
            {
                picked.Add(c);
            }
        }

        // The direct peak can be missing here when it sits at an end sample or loses a tie.
        // Inserting it can make the list one longer than MaxReflectionPeaks.
        if (picked.All(p => p.Idx != directIdx))
        {
            picked.Insert(0, (directIdx, directDb));
        }

        picked.Sort((a, b) => snap.TimeMs[a.Idx].CompareTo(snap.TimeMs[b.Idx]));
        double directTimeMs = snap.TimeMs[directIdx];
        var outList = new List<ImpulseReflectionPeak>(picked.Count);
        int renum = 0;
        foreach (var p in picked)
        {
            bool isDirect = p.Idx == directIdx;
            // Reflections are numbered 1, 2, ... in time order, while the direct peak gets 0. A
            // peak earlier than the direct one gets a negative delay and level offset relative to
            // it.
            outList.Add(new ImpulseReflectionPeak(
                isDirect ? 0 : ++renum,
                snap.TimeMs[p.Idx],
                p.Db,
                snap.TimeMs[p.Idx] - directTimeMs,
                p.Db - directDb,
                isDirect));
        }

        return outList;
    }
}
