/*
 * Window helpers for a product's main window: fitting it into the screen's work area, and drawing
 * it, unshown, into a PNG file at a given size (the --render-ui mode): the window's content is
 * measured, arranged and laid out at that size and rendered at 96 dpi on the window's background.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FortuneKit.Wpf;

/// <summary>メインウィンドウの大きさ合わせと画像出力。</summary>
public static class ShellWindowHelpers
{
    public static void SizeToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(double.IsNaN(window.Width) ? area.Width : window.Width, area.Width);
        window.Height = Math.Min(double.IsNaN(window.Height) ? area.Height : window.Height, area.Height);
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }

    public static void RenderToPng(Window window, string path, double width, double height)
    {
        var visual = window.Content as FrameworkElement ?? window;
        var size = new Size(width, height);
        visual.Measure(size);
        visual.Arrange(new Rect(size));
        visual.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
        // The window's background first, then its content on top.
        var background = new DrawingVisual();
        using (var dc = background.RenderOpen())
            dc.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(size));
        bitmap.Render(background);
        bitmap.Render(visual);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
