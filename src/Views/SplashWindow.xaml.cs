/*
 * Startup splash window that sizes and centers itself in the screen work area and shows a version
 * label. It starts its decorative storyboards once loaded and accepts progress text from any
 * thread. FadeOutAsync returns a task that completes when the opacity animation ends, so callers
 * can await the fade.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Animation;
using System.Threading.Tasks;

namespace MineLix.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = GetVersionLabel();
        ApplySplashLayout();
        Loaded += OnSplashLoaded;
    }

    internal void SetProgressText(string text)
    {
        // A call from a non-UI thread is posted to the dispatcher without waiting, so the text is
        // set later on the UI thread and the caller is not blocked.
        if (!CheckAccess())
        {
            Dispatcher.BeginInvoke(() => SetProgressText(text));
            return;
        }

        ProgressText.Text = text;
    }

    private void OnSplashLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnSplashLoaded;
        BeginBrandGlowAnimations();
    }

    internal void BeginBrandGlowAnimations()
    {
        try
        {
            if (TryFindResource("SplashRunningBorderStoryboard") is Storyboard runningBorder)
            {
                // The second argument makes each storyboard controllable. A missing resource is
                // skipped.
                runningBorder.Begin(this, true);
            }

            if (TryFindResource("SplashGlowPulseStoryboard") is Storyboard glowPulse)
            {
                glowPulse.Begin(this, true);
            }
        }
        catch
        {
            // Non-fatal: splash stays readable without decorative glow.
        }
    }

    public Task FadeOutAsync(TimeSpan duration)
    {
        TaskCompletionSource<bool> tcs = new();

        // Animates from the current opacity to 0. HoldEnd keeps the window transparent after the
        // animation instead of reverting it.
        DoubleAnimation animation = new(Opacity, 0, duration)
        {
            FillBehavior = FillBehavior.HoldEnd
        };

        // TrySetResult keeps a repeated Completed event from throwing on the already finished
        // task.
        animation.Completed += (_, _) => tcs.TrySetResult(true);
        BeginAnimation(OpacityProperty, animation);

        return tcs.Task;
    }

    private void ApplySplashLayout()
    {
        Rect workArea = SystemParameters.WorkArea;
        Services.Ui.SplashLayoutHelper.SplashSizeResult size =
            Services.Ui.SplashLayoutHelper.ComputeSplashSize(workArea.Width, workArea.Height);

        // The size comes from the work area, and centering uses the final Width and Height, so
        // sizing has to happen before positioning.
        Width = size.Width;
        Height = size.Height;

        (double left, double top) = Services.Ui.SplashLayoutHelper.CenterInWorkArea(
            Width,
            Height,
            workArea.Left,
            workArea.Top,
            workArea.Width,
            workArea.Height);

        Left = left;
        Top = top;

        if (size.IsCompact)
        {
            Services.Diagnostics.DiagnosticLog.Ui(
                $"[UI] Splash compact width={Width:F0} height={Height:F0} workArea={workArea.Width:F0}x{workArea.Height:F0}");
        }
        else
        {
            Services.Diagnostics.DiagnosticLog.Ui(
                $"[UI] Splash size width={Width:F0} height={Height:F0} workArea={workArea.Width:F0}x{workArea.Height:F0}");
        }
    }

    private static string GetVersionLabel()
    {
        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        string? informationalVersion = assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Everything from the first '+' onward is dropped: "2.3.0+build5" becomes "v2.3.0".
            int buildMetadataIndex = informationalVersion.IndexOf('+', StringComparison.Ordinal);
            string normalized = buildMetadataIndex >= 0
                ? informationalVersion[..buildMetadataIndex]
                : informationalVersion;
            return $"v{normalized}";
        }

        Version? version = assembly.GetName().Version;
        if (version is not null)
        {
            return $"v{version.Major}.{version.Minor}.{version.Build}";
        }

        return "v1.0.1-beta";
    }
}
