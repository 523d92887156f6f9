namespace MineLix.Models;

/// <summary>
/// The user's UI language choice. It is stored as "vi-VN", "en-US" or "FollowWindows" (see
/// LocalizationManager.FormatLanguageStorageName).
/// </summary>
public enum AppLanguageKind
{
    Vietnamese,
    English,
    FollowWindows
}
