using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MineLix.Views.SafeShell;

/// <summary>
/// Right-hand info column beside the operator chart (the sweep polarity card). It inherits the
/// main view model as its data context, takes its width limits from ChartRightSidebarMinWidth and
/// ChartRightSidebarMaxWidth, and is shown only while ShowOperatorChartRightInfoPanels is true.
/// StartupLayoutDiagnosticHelper logs its laid-out width at startup.
/// </summary>
public sealed class ChartRightSidebarPanel : UserControl
{
    public ChartRightSidebarPanel()
    {
        SetBinding(MinWidthProperty, new Binding("ChartRightSidebarMinWidth"));
        SetBinding(MaxWidthProperty, new Binding("ChartRightSidebarMaxWidth"));
        SetBinding(VisibilityProperty, new Binding("ShowOperatorChartRightInfoPanels")
        {
            Converter = new BooleanToVisibilityConverter(),
        });

        var stack = new StackPanel { Margin = new Thickness(4, 0, 0, 0) };
        stack.Children.Add(new ChartSweepPolarityInfoPanel());
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = stack,
        };
    }
}
