/*
 * One audio backend entry for a picker, selectable unless IsSelectable is set to false.
 */
using MineLix.Services.Audio.Backends;

namespace MineLix.Models;

public sealed class AudioBackendUiOption
{
    public required AudioBackendKind Kind { get; init; }

    public required string DisplayLabel { get; init; }

    public string Hint { get; init; } = string.Empty;

    public bool IsSelectable { get; init; } = true;
}
