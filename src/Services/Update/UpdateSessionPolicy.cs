namespace MineLix.Services.Update;

/// <summary>
/// Per-app-session guard so the update dialog is not shown repeatedly.
/// </summary>
public sealed class UpdateSessionPolicy
{
    private bool _dialogShown;
    private bool _userDismissed;

    public bool CanShowDialog => !_dialogShown && !_userDismissed;

    public void MarkDialogShown() => _dialogShown = true;

    /// <summary>
    /// Dismissal also sets the shown flag, so CanShowDialog stays false for the rest of the session
    /// either way.
    /// </summary>
    public void MarkUserDismissed()
    {
        _userDismissed = true;
        _dialogShown = true;
    }
}
