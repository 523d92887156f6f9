using System.Collections.Generic;

namespace MineLix.Models;

/// <summary>Represents a custom target curve loaded from CSV or TXT files or imported from a name-only .ini profile.</summary>
public sealed class CustomTargetCurve
{
    public string Name { get; }
    public IReadOnlyList<(double freq, double gainDb)> Anchors { get; }

    /// <summary>
    /// Anchors are kept exactly as passed, with no sorting, deduplication or null check here.
    /// </summary>
    public CustomTargetCurve(string name, IReadOnlyList<(double freq, double gainDb)> anchors)
    {
        Name = name;
        Anchors = anchors;
    }
}
