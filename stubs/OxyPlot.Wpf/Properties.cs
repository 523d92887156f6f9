// Stand-in for OxyPlot.Wpf: maps its XAML namespace onto this library's OxyPlot.Wpf namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]
