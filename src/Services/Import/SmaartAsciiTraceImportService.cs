/*
 * Turns measurement trace exports into ImportedTrace objects: ImportFile reads a path and sends
 * .json files to ImportGalbevelJson and everything else to ImportAsciiText. The text path
 * normalizes line endings, skips blank and comment lines, maps columns from the first recognized
 * header or falls back to fixed positions, and parses each remaining line into a DataRow. Both
 * paths hand their rows to BuildTrace, which sorts by frequency, collapses duplicate frequencies
 * and splits the rows into parallel arrays. Failures come back as an ImportResult with an error
 * message instead of an exception, together with a count of discarded lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services.Import;

/// <summary>
/// Reads compact Smaart ASCII trace exports (Frequency / Magnitude / Phase) and Galbevel JSON trace documents.
/// </summary>
public static class SmaartAsciiTraceImportService
{
    /// <summary>
    /// Lower bound on accepted data rows, checked only by the text import path; seven valid rows
    /// still produce an error result.
    /// </summary>
    public const int MinimumValidPoints = 8;

    /// <summary>
    /// Loads a trace from disk. Supports delimited text, tab-separated, comma-separated, and Galbevel JSON.
    /// </summary>
    public static ImportResult ImportFile(string path)
    {
        // A missing or blank path returns an error result before any read is attempted, with zero
        // skipped lines.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new ImportResult(null, 0, "File not found.");
        }

        // Read and parse errors such as I/O or access failures are turned into an error result
        // carrying the exception message, so callers only need to inspect ImportResult.
        try
        {
            string text = File.ReadAllText(path);
            // The format is chosen by extension alone, case-insensitively, so "TRACE.JSON" takes
            // the JSON path and a JSON document saved as .txt goes to the text parser.
            if (string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
            {
                return ImportGalbevelJson(text, path);
            }

            return ImportAsciiText(text, path);
        }
        catch (Exception ex)
        {
            return new ImportResult(null, 0, ex.Message);
        }
    }

    /// <summary>
    /// Parses typical Smaart delimited ASCII. Header row is optional; when present, columns are mapped by name.
    /// Comment lines starting with #, ;, //, or * are skipped.
    /// </summary>
    public static ImportResult ImportAsciiText(string text, string? sourcePath = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new ImportResult(null, 0, "File is empty.");
        }

        // CRLF is converted first and lone CR afterwards, so Windows, Unix and old Mac line
        // endings all split into the same lines without producing extra empty entries.
        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var rows = new List<DataRow>();
        int skipped = 0;
        ColumnMap? headerMap = null;
        // Records that a header-like line failed to map, so a too-short result can report missing
        // columns instead of a bare count.
        bool headerUnresolved = false;

        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || IsCommentLine(line))
            {
                continue;
            }

            // Header detection runs only until a header is accepted; after that, any
            // keyword-bearing line is treated as data and counted as skipped if it does not parse.
            if (headerMap is null && LooksLikeHeader(line))
            {
                if (TryParseHeader(line, out ColumnMap map))
                {
                    headerMap = map;
                }
                else
                {
                    // The map stays null here, so later lines are parsed positionally and a later
                    // header line can still be tried.
                    headerUnresolved = true;
                    skipped++;
                }

                continue;
            }

            // Without a header map, columns are read by position, so a line such as "1000 -3.2 45"
            // gives frequency 1000, magnitude -3.2 and phase 45.
            if (!TryParseDataLine(line, headerMap, out DataRow? row))
            {
                skipped++;
                continue;
            }

            rows.Add(row!);
        }

        // With a failed header, the data lines usually parse poorly as well, which is why that
        // case gets the more specific message.
        if (rows.Count < MinimumValidPoints)
        {
            if (headerUnresolved)
            {
                return new ImportResult(null, skipped, "Missing required Frequency / Magnitude / Phase columns in header.");
            }

            return new ImportResult(null, skipped, $"Need at least {MinimumValidPoints} valid data points (found {rows.Count}).");
        }

        return new ImportResult(BuildTrace(rows, sourcePath), skipped, null);
    }

    public static ImportResult ImportGalbevelJson(string json, string? sourcePath = null)
    {
        GalbevelTraceDocument? document;
        try
        {
            // Format, FrequencyHz, MagnitudeDb, PhaseDeg and Coherence are read from the
            // deserialized GalbevelTraceDocument.
            document = JsonSerializer.Deserialize<GalbevelTraceDocument>(json);
        }
        catch (Exception ex)
        {
            return new ImportResult(null, 0, "Invalid JSON: " + ex.Message);
        }

        // The document must name the expected format and have matching, non-empty frequency and
        // magnitude arrays; phase and coherence are optional and may be shorter.
        if (document is null || !string.Equals(document.Format, "GalbevelAutoEqTrace", StringComparison.OrdinalIgnoreCase) ||
            document.FrequencyHz.Length == 0 || document.MagnitudeDb.Length == 0 || document.FrequencyHz.Length != document.MagnitudeDb.Length)
        {
            return new ImportResult(null, 0, "Not a valid GalbevelAutoEqTrace document.");
        }

        var rows = new List<DataRow>(document.FrequencyHz.Length);
        for (int i = 0; i < document.FrequencyHz.Length; i++)
        {
            // Values are copied pairwise without the positivity, finiteness and minimum-count
            // checks of the text path; missing phase or coherence entries become null and later
            // NaN.
            rows.Add(new DataRow(
                document.FrequencyHz[i],
                document.MagnitudeDb[i],
                document.PhaseDeg is not null && document.PhaseDeg.Length > i ? document.PhaseDeg[i] : null,
                document.Coherence is not null && document.Coherence.Length > i ? document.Coherence[i] : null));
        }

        return new ImportResult(BuildTrace(rows, sourcePath, "Smaart Imported Trace"), 0, null);
    }

    private static ImportedTrace BuildTrace(List<DataRow> rows, string? sourcePath, string? name = null)
    {
        // Sorts the caller's list in place, which the deduplication below relies on, since it
        // compares each row only with the previous kept row.
        rows.Sort((a, b) => a.FrequencyHz.CompareTo(b.FrequencyHz));

        // Deduplicate nearly identical frequency entries (keep last).
        var deduped = new List<DataRow>(rows.Count);
        double? last = null;
        foreach (DataRow r in rows)
        {
            // Frequencies within 1e-9 Hz of the previously kept row replace it; for example 1000
            // followed by 1000.0000000001 leaves one row at the later value.
            if (last.HasValue && Math.Abs(r.FrequencyHz - last.Value) < 1e-9)
            {
                deduped[^1] = r;
                last = r.FrequencyHz;
                continue;
            }

            deduped.Add(r);
            last = r.FrequencyHz;
        }

        var freq = new double[deduped.Count];
        var mag = new double[deduped.Count];
        // Phase and coherence arrays are created only when at least one row has a finite value, so
        // a trace without those columns gets null rather than an all-NaN array.
        bool hasPhase = deduped.Any(r => r.PhaseDeg is { } p && double.IsFinite(p));
        bool hasCoh = deduped.Any(r => r.Coherence is { } c && double.IsFinite(c));
        var phase = hasPhase ? new double[deduped.Count] : null;
        var coh = hasCoh ? new double[deduped.Count] : null;

        for (int i = 0; i < deduped.Count; i++)
        {
            freq[i] = deduped[i].FrequencyHz;
            mag[i] = deduped[i].MagnitudeDb;
            if (phase is not null)
            {
                // Rows lacking a value in an otherwise present column get NaN, keeping all arrays
                // the same length as freq.
                phase[i] = deduped[i].PhaseDeg ?? double.NaN;
            }

            if (coh is not null)
            {
                coh[i] = deduped[i].Coherence ?? double.NaN;
            }
        }

        return new ImportedTrace
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Smaart Imported Trace" : name,
            FrequencyHz = freq,
            MagnitudeDb = mag,
            PhaseDegrees = phase,
            Coherence = coh,
            SourcePath = sourcePath
        };
    }

    private static bool IsCommentLine(string line) =>
        line.StartsWith('#') || line.StartsWith(';') || line.StartsWith("//", StringComparison.Ordinal) || line.StartsWith('*');

    /// <summary>
    /// A cheap keyword test that decides whether TryParseHeader is attempted; the stricter token
    /// matching happens there.
    /// </summary>
    private static bool LooksLikeHeader(string line)
    {
        string lower = line.ToLowerInvariant();
        return lower.Contains("freq") || lower.Contains("frequency") || lower.Contains("magnitude") || lower.Contains("mag") ||
               lower.Contains("phase") || lower.Contains("coherence") || lower.Contains("coh");
    }

    /// <summary>
    /// For "Freq, dB, Phase" the comma split gives three tokens mapped to frequency 0, magnitude 1
    /// and phase 2; if two tokens match the same role, the later column wins.
    /// </summary>
    private static bool TryParseHeader(string line, out ColumnMap map)
    {
        map = null!;
        List<string> tokens = Tokenize(line);
        if (tokens.Count < 2)
        {
            return false;
        }

        int? freqIdx = null;
        int? magIdx = null;
        int? phaseIdx = null;
        int? cohIdx = null;

        for (int i = 0; i < tokens.Count; i++)
        {
            string t = NormalizeToken(tokens[i]);
            if (IsFrequencyToken(t))
            {
                freqIdx = i;
            }
            else if (IsMagnitudeToken(t))
            {
                magIdx = i;
            }
            else if (IsPhaseToken(t))
            {
                phaseIdx = i;
            }
            else if (IsCoherenceToken(t))
            {
                cohIdx = i;
            }
        }

        // Phase and coherence may be absent, but a header without both frequency and magnitude is
        // rejected.
        if (freqIdx is null || magIdx is null)
        {
            return false;
        }

        map = new ColumnMap(freqIdx.Value, magIdx.Value, phaseIdx, cohIdx);
        return true;
    }

    private static bool TryParseDataLine(string line, ColumnMap? headerMap, out DataRow? row)
    {
        row = null;
        List<string> tokens = Tokenize(line);
        if (tokens.Count < 2)
        {
            return false;
        }

        int freqIndex;
        int magIndex;
        int? phaseIndex = null;
        int? cohIndex = null;

        // Header indices can exceed the token count on short lines; the bounds checks below reject
        // or drop those columns.
        if (headerMap is not null)
        {
            freqIndex = headerMap.Frequency;
            magIndex = headerMap.Magnitude;
            phaseIndex = headerMap.Phase;
            cohIndex = headerMap.Coherence;
        }
        else
        {
            // 2-column: Frequency, Magnitude
            // Common 3-column Smaart: Frequency, Magnitude, Phase
            freqIndex = 0;
            magIndex = 1;
            if (tokens.Count >= 3)
            {
                phaseIndex = 2;
            }

            if (tokens.Count >= 4)
            {
                cohIndex = 3;
            }
        }

        if (freqIndex >= tokens.Count || magIndex >= tokens.Count)
        {
            return false;
        }

        // Frequency must parse and be strictly positive, so zero, negative and unparseable values
        // discard the whole line.
        if (!TryParseDouble(tokens[freqIndex], out double freq) || freq <= 0)
        {
            return false;
        }

        if (!TryParseDouble(tokens[magIndex], out double mag) || !double.IsFinite(mag))
        {
            return false;
        }

        double? phase = null;
        // An unparseable or non-finite phase only drops that field; the row is still kept with a
        // null phase.
        if (phaseIndex is int pi && pi < tokens.Count && TryParseDouble(tokens[pi], out double ph) && double.IsFinite(ph))
        {
            phase = ph;
        }

        double? coherence = null;
        if (cohIndex is int ci && ci < tokens.Count && TryParseDouble(tokens[ci], out double coh) && double.IsFinite(coh))
        {
            coherence = coh;
        }

        row = new DataRow(freq, mag, phase, coherence);
        return true;
    }

    private static List<string> Tokenize(string line)
    {
        // Tab takes priority; semicolon takes priority over comma; whitespace is the
        // fallback when no delimiter character is present.
        if (line.Contains('\t'))
        {
            return line.Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        if (line.Contains(';'))
        {
            return line.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        if (line.Contains(',') && !line.Contains('\t'))
        {
            return line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        // Whitespace fallback splits on runs of spaces, so "1000   -3.2" yields exactly two
        // tokens.
        return System.Text.RegularExpressions.Regex.Split(line.Trim(), @"\s+")
            .Where(t => t.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Invariant culture is tried first; NumberStyles.Float excludes thousands separators, so "1,5"
    /// fails there and reaches the comma retry.
    /// </summary>
    private static bool TryParseDouble(string token, out double value)
    {
        token = token.Trim();
        if (double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        // Tolerate comma as decimal separator in some locales without comma column delimiters.
        if (token.Contains('.'))
        {
            // A token holding both '.' and ',' such as "1.000,5" is refused rather than guessed,
            // while "-3,2" from a semicolon-delimited line becomes -3.2.
            return false;
        }

        return token.Contains(',') && double.TryParse(token.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Strips quotes, case, underscores and spaces, so "Frequency_Hz" becomes "frequencyhz" and
    /// "\"Mag\"" becomes "mag" before matching.
    /// </summary>
    private static string NormalizeToken(string token) =>
        token.Trim().Trim('"').ToLowerInvariant().Replace("_", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Matched against normalized tokens, so the list is checked in lowercase without spaces or
    /// underscores.
    /// </summary>
    private static bool IsFrequencyToken(string t) =>
        t is "frequency" or "freq" or "hz" or "frequencyhz" or "f";

    private static bool IsMagnitudeToken(string t) =>
        t is "magnitude" or "mag" or "db" or "magnitudedb" or "level";

    private static bool IsPhaseToken(string t) =>
        t is "phase" or "deg" or "degrees" or "phasedeg" or "phase_deg";

    private static bool IsCoherenceToken(string t) =>
        t is "coherence" or "coh" or "gamma2" or "γ2";

    /// <summary>Outcome of importing a Smaart ASCII or Galbevel JSON trace.</summary>
    /// <param name="Trace">Parsed and normalized trace, or <c>null</c> when the file could not be imported.</param>
    /// <param name="SkippedLines">Lines discarded as unresolved headers or invalid data.</param>
    /// <param name="ErrorMessage">Human-readable error when <paramref name="Trace"/> is <c>null</c>.</param>
    public sealed record ImportResult(ImportedTrace? Trace, int SkippedLines, string? ErrorMessage);

    /// <summary>
    /// Zero-based token indices taken from the header and applied to every later data line.
    /// </summary>
    private sealed record ColumnMap(int Frequency, int Magnitude, int? Phase, int? Coherence);

    /// <summary>
    /// One parsed measurement point; phase and coherence are null when the column is absent or its
    /// value could not be parsed.
    /// </summary>
    private sealed record DataRow(double FrequencyHz, double MagnitudeDb, double? PhaseDeg, double? Coherence);
}
