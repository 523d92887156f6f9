namespace MineLix.Models;

/// <summary>
/// Meaning of SweepReferenceSelectionIndex: 0 is the internal generator, 1 and 2 are the physical
/// inputs carrying an external REF. Values are the stored indices.
/// </summary>
public enum SweepReferenceAudioSource
{
    InternalGenerator = 0,
    Input1 = 1,
    Input2 = 2
}
