using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Removes shadows, blur and running animations from an element's visual subtree according to
/// UiPerformanceOptions.
/// </summary>
public static class UiPerformanceAttachedProperties
{
    public static readonly DependencyProperty PerformanceOptionsProperty =
        DependencyProperty.RegisterAttached(
            "PerformanceOptions",
            typeof(UiPerformanceOptions),
            typeof(UiPerformanceAttachedProperties),
            new PropertyMetadata(null, OnPerformanceOptionsChanged));

    public static void SetPerformanceOptions(DependencyObject element, UiPerformanceOptions value)
        => element.SetValue(PerformanceOptionsProperty, value);

    public static UiPerformanceOptions GetPerformanceOptions(DependencyObject element)
        => (UiPerformanceOptions)element.GetValue(PerformanceOptionsProperty);

    private static void OnPerformanceOptionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        // PropertyChangedCallback fires during the parent's Initialize(); applying to the
        // control itself while its template is being visualized can re-enter and stack-overflow.
        // Defer to Loaded so the subtree is stable before we strip effects/transforms.
        element.Loaded -= OnElementLoadedApplyPerformance;
        // Removing the handler before adding it keeps exactly one handler, however often the value
        // changes.
        element.Loaded += OnElementLoadedApplyPerformance;

        // An element that is already loaded gets no new Loaded event until it loads again, so the
        // options are applied now.
        if (element.IsLoaded)
            ApplyToSubtree(element, e.NewValue as UiPerformanceOptions);
    }

    private static void OnElementLoadedApplyPerformance(object sender, RoutedEventArgs e)
    {
        // Reads the value at Loaded time, so the latest options win.
        if (sender is FrameworkElement element)
            ApplyToSubtree(element, GetPerformanceOptions(element));
    }

    public static void ApplyToSubtree(DependencyObject root, UiPerformanceOptions options)
    {
        // Null options change nothing, and effects stripped earlier are not restored.
        if (options == null)
            return;

        // Do NOT walk LogicalTreeHelper here. TemplatedParent links inside a Control template
        // form cycles (ContentPresenter/ToggleButton <-> ControlTemplate) that re-enter the
        // same control and stack-overflow. VisualTreeHelper sees every realized visual without
        // logical-parent recursion.
        StripHeavyEffects(root, options);
    }

    private static void StripHeavyEffects(DependencyObject node, UiPerformanceOptions options)
    {
        if (node is UIElement ui)
        {
            // Only DropShadowEffect and BlurEffect are removed; other effects stay.
            if (!options.EnableShadows && ui.Effect is DropShadowEffect or BlurEffect)
                ui.Effect = null;

            if (!options.EnableAnimations)
            {
                // Never assign Storyboards here — resource visual trees are shared and seal base values.
                ui.BeginAnimation(UIElement.RenderTransformProperty, (System.Windows.Media.Animation.AnimationTimeline)null);
                ui.BeginAnimation(UIElement.OpacityProperty, (System.Windows.Media.Animation.AnimationTimeline)null);

                if (ui.RenderTransform == null)
                    ui.RenderTransform = new ScaleTransform(1, 1);
            }
        }

        // Only visuals realized at this moment are visited. Children created later are reached on
        // the element's next Loaded.
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
            StripHeavyEffects(VisualTreeHelper.GetChild(node, i), options);
    }
}
