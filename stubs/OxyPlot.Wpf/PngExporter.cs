// Stand-in for OxyPlot.Wpf's PngExporter: hands the rendering on to OxyPlot.SkiaSharp's PngExporter.
using System.IO;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf;

public class PngExporter
{
    public int Width { get; set; } = 600;

    public int Height { get; set; } = 400;

    /// <summary>Dots per inch; 96 draws one pixel per device-independent unit.</summary>
    public double Resolution { get; set; } = 96;

    public void Export(IPlotModel model, Stream stream)
    {
        var exporter = new OxyPlot.SkiaSharp.PngExporter
        {
            Width = Width,
            Height = Height,
            Dpi = (float)Resolution,
        };
        exporter.Export(model, stream);
    }

    public BitmapSource ExportToBitmap(IPlotModel model)
    {
        using var ms = new MemoryStream();
        Export(model, ms);
        ms.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
