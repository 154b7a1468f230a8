// Stand-in for ScottPlot.WPF's WpfPlot control (the ScottPlot.WPF package is not served here).
// It holds a real ScottPlot.Plot and draws it into an image on Refresh() and on resize;
// it has only the members the desktop's chart views call.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

/// <summary>A WPF control that shows a <see cref="ScottPlot.Plot"/> as a rendered image.</summary>
public class WpfPlot : ContentControl
{
    private readonly System.Windows.Controls.Image _image = new() { Stretch = System.Windows.Media.Stretch.Fill };

    /// <summary>The plot this control draws.</summary>
    public Plot Plot { get; } = new();

    /// <summary>Mouse and keyboard handling of the plot.</summary>
    public InputProcessor UserInputProcessor { get; } = new();

    public WpfPlot()
    {
        Content = _image;
        SizeChanged += (_, _) => Refresh();
    }

    /// <summary>Renders the plot at the control's current size.</summary>
    public void Refresh()
    {
        int width = (int)Math.Round(ActualWidth), height = (int)Math.Round(ActualHeight);
        if (width < 1 || height < 1) return;
        byte[] png = Plot.GetImageBytes(width, height, ImageFormat.Png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();
        _image.Source = bitmap;
    }

    /// <summary>Mouse and keyboard handling; the stand-in shows a still image and takes no input.</summary>
    public sealed class InputProcessor
    {
        /// <summary>Stops the plot from reacting to user input (the stand-in never does).</summary>
        public void Disable() { }
    }
}
