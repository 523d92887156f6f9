/*
 * Holds an EQ snapshot for export: session, creation time and target preset text, plus a list of
 * PEQ bands with frequency, gain, Q, type, enabled flag and note.
 */
using System.Collections.Generic;

namespace MineLix.Models
{
    public sealed class EqExportSnapshot
    {
        /// <summary>When false, <see cref="PeqBands"/> must not be treated as measured EQ (e.g. no TF).</summary>
        public bool MeasuredAvailable { get; set; }

        public string App { get; set; } = "MineLix";

        public string Session { get; set; } = string.Empty;

        public string CreatedAt { get; set; } = string.Empty;

        public string TargetPreset { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty rather than null; check MeasuredAvailable before treating any band here as
        /// measured EQ.
        /// </summary>
        public List<EqExportBandSnapshot> PeqBands { get; set; } = new();
    }

    public sealed class EqExportBandSnapshot
    {
        public int Band { get; set; }

        public double FrequencyHz { get; set; }

        public double GainDb { get; set; }

        public double Q { get; set; }

        public string Type { get; set; } = string.Empty;

        public bool Enabled { get; set; }

        public string Note { get; set; } = string.Empty;
    }
}
