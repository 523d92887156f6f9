/*
 * Mutable holder for four free-text session notes, each of which starts as an empty string rather
 * than null.
 */
namespace MineLix.Models;

public sealed class SessionNotesSnapshot
{
    public string NoteSetup { get; set; } = string.Empty;

    public string NoteMicPosition { get; set; } = string.Empty;

    public string NoteSpeakerName { get; set; } = string.Empty;

    public string NoteDspPreset { get; set; } = string.Empty;
}
