/*
 * Builds the fixed list of backend choices for the UI. It takes an ASIO driver count passed in
 * rather than querying drivers itself. Both WASAPI and experimental ASIO stay selectable.
 */
using MineLix.Models;

using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Audio;

/// <summary>UI-Optionen für Audio-Backend — keine ASIO-Discovery (Folge: STA-IOException).</summary>
public static class AudioBackendUiCatalog
{
    /// <summary>
    /// The driver count only changes the ASIO hint text. A count of 0 still leaves ASIO selectable,
    /// with an install hint.
    /// </summary>
    public static IReadOnlyList<AudioBackendUiOption> BuildOptions(int asioDriverCount) =>
    [
        new AudioBackendUiOption
        {
            Kind = AudioBackendKind.Wasapi,
            DisplayLabel = AudioBackendDisplayHelper.FormatKindLabel(AudioBackendKind.Wasapi),
            Hint = "Windows shared/exclusive audio",
            IsSelectable = true
        },
        new AudioBackendUiOption
        {
            Kind = AudioBackendKind.AsioExperimental,
            DisplayLabel = AudioBackendDisplayHelper.FormatKindLabel(AudioBackendKind.AsioExperimental),
            Hint = asioDriverCount > 0
                ? $"{asioDriverCount} ASIO driver(s) detected"
                : "ASIO driver not found — install Focusrite USB ASIO or your interface driver",
            IsSelectable = true
        }
    ];
}
