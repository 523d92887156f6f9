/*
 * Holds the state of an update download dialog for data binding, covering status text, progress
 * and flags that choose which buttons show. Each settable property raises PropertyChanged through
 * SetField, and only when its value actually changes. An instance starts as an indeterminate,
 * cancellable download, with the close, retry, install and later buttons all hidden.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MineLix.ViewModels;

public sealed class UpdateDownloadViewModel : INotifyPropertyChanged
{
    private string _statusText = "Downloading installer...";
    private double _progressPercent;
    private bool _isIndeterminate = true;
    private bool _canCancel = true;
    private bool _showClose;
    private bool _showRetry;
    private bool _showInstallNow;
    private bool _showLater;

    public string ProductName { get; init; } = "Galbevel Tools Analyzer Beta";
    public string LatestVersion { get; init; } = string.Empty;

    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    public double ProgressPercent { get => _progressPercent; set => SetField(ref _progressPercent, value); }
    public bool IsIndeterminate { get => _isIndeterminate; set => SetField(ref _isIndeterminate, value); }
    public bool CanCancel { get => _canCancel; set => SetField(ref _canCancel, value); }
    public bool ShowClose { get => _showClose; set => SetField(ref _showClose, value); }
    public bool ShowRetry { get => _showRetry; set => SetField(ref _showRetry, value); }
    public bool ShowInstallNow { get => _showInstallNow; set => SetField(ref _showInstallNow, value); }
    public bool ShowLater { get => _showLater; set => SetField(ref _showLater, value); }

    /// <summary>
    /// This is a plain auto-property, so setting it raises no change notification.
    /// </summary>
    public string? VerifiedInstallerPath { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The compiler supplies the calling property's name, so the StatusText setter reports
    /// "StatusText".
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return early, so bindings are not notified of no-op writes, such as setting
        // ProgressPercent to 50 when it is already 50.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
