/*
 * Builds a display snapshot of an available update. It copies the current version from the
 * settings and the release details from the manifest. A blank manifest title falls back to the
 * default product name, and an empty notes list becomes a single placeholder note.
 */
using System.Collections.Generic;
using MineLix.Models.Update;
using MineLix.Services.Update;

namespace MineLix.ViewModels;

public sealed class UpdateAvailableViewModel
{
    public static UpdateAvailableViewModel From(UpdateSettings settings, UpdateManifest manifest)
    {
        // manifest.Notes is read through Count directly, so the manifest must supply a non-null
        // list.
        return new UpdateAvailableViewModel
        {
            ProductName = string.IsNullOrWhiteSpace(manifest.Title) ? "Galbevel Tools Analyzer Beta" : manifest.Title,
            CurrentVersion = settings.CurrentVersion,
            LatestVersion = manifest.LatestVersion,
            ReleaseDate = manifest.ReleaseDate,
            DownloadUrl = manifest.DownloadUrl,
            ReleaseNotesUrl = manifest.ReleaseNotesUrl,
            ReleaseNotes = manifest.Notes.Count > 0 ? manifest.Notes : new[] { "No release notes provided." },
        };
    }

    public string ProductName { get; init; } = "Galbevel Tools Analyzer Beta";
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string ReleaseDate { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string ReleaseNotesUrl { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so a view bound to an instance built without From still gets a
    /// non-null collection.
    /// </summary>
    public IReadOnlyList<string> ReleaseNotes { get; init; } = Array.Empty<string>();
}
