using System;

namespace MineLix.Services.Audio
{
    /// <summary>
    /// UI + logging helpers for measurement noise modes.
    ///
    /// UI NAME "Random" MAPS TO INTERNAL <see cref="PinkNoiseMode.RandomKellet"/>.
    /// Internal enum / technical log id remains <c>RandomKellet</c>.
    /// </summary>
    public static class PinkNoiseModeHelper
    {
        /// <summary>User-facing label for <see cref="PinkNoiseMode.RandomKellet"/>.</summary>
        public const string RandomUiLabel = "Random";

        /// <summary>User-facing label for <see cref="PinkNoiseMode.PseudorandomPeriodic"/>.</summary>
        public const string PseudorandomUiLabel = "Pseudorandom";

        /// <summary>
        /// Any value other than PseudorandomPeriodic, including undefined enum values, shows as
        /// Random.
        /// </summary>
        public static string ToUiLabel(PinkNoiseMode mode) =>
            mode == PinkNoiseMode.PseudorandomPeriodic ? PseudorandomUiLabel : RandomUiLabel;

        public static string ToLogLabel(PinkNoiseMode mode) =>
            mode == PinkNoiseMode.PseudorandomPeriodic ? nameof(PinkNoiseMode.PseudorandomPeriodic) : nameof(PinkNoiseMode.RandomKellet);

        /// <summary>Parse UI or enum name; unknown strings default to Random (RandomKellet).</summary>
        public static bool TryParse(string? value, out PinkNoiseMode mode)
        {
            // Only null or whitespace returns false; mode is still set to RandomKellet.
            if (string.IsNullOrWhiteSpace(value))
            {
                mode = PinkNoiseMode.RandomKellet;
                return false;
            }

            // Enum names are tried first, case-insensitively; Enum.TryParse also accepts numeric
            // text such as "1".
            if (Enum.TryParse<PinkNoiseMode>(value, ignoreCase: true, out mode))
                return true;

            // Unknown text still returns true and maps to RandomKellet, so the result cannot flag
            // an unrecognised string.
            mode = value.Trim() switch
            {
                RandomUiLabel or "Kellet" => PinkNoiseMode.RandomKellet,
                PseudorandomUiLabel or "Periodic" => PinkNoiseMode.PseudorandomPeriodic,
                _ => PinkNoiseMode.RandomKellet,
            };

            return true;
        }
    }
}
