namespace MineLix.Models;

/// <summary>
/// The user's theme choice, stored by name in UserAppSettings.AppThemeName. FollowWindows resolves
/// to GalbevelLight or GalbevelDark from the Windows app theme.
/// </summary>
public enum AppThemeKind
{
    GalbevelDark,
    GalbevelLight,
    FollowWindows
}
