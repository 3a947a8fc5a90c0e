/*
 * Draws a fortune-energy line chart on a private Canvas that is the control's only visual and
 * logical child. Every drawing is rebuilt from scratch by Redraw, which runs when the DataContext
 * changes, the size changes, Mode changes, and on every arrange pass. The data comes from the
 * ShellViewModel's Presenter.ForecastCurve, read as an ordered list of points. Each point's Value
 * is plotted against a 0–100 vertical scale. The point flagged IsCurrent gets a larger,
 * differently coloured dot and always keeps its label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.ViewModels;
using Line = System.Windows.Shapes.Line;

namespace WesternAstroPro.Desktop.Controls;

/// <summary>
/// 運気の推移カーブ。ガイドライン（+33／+66／+100）と折れ線、現在地点のマーカーで示す。
/// </summary>
public sealed class FortuneCurve : Control
{
    /// <summary>
    /// Defaults to "transit". Changing it invalidates rendering and calls Redraw through the
    /// property-changed callback.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(string), typeof(FortuneCurve),
            new FrameworkPropertyMetadata("transit", FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((FortuneCurve)d).Redraw()));

    public string Mode
    {
        get => (string)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    /// <summary>
    /// Holds every shape of the chart. Redraw clears and refills it each time, so nothing here
    /// outlives a single drawing.
    /// </summary>
    private readonly Canvas _canvas = new();

    public FortuneCurve()
    {
        // Registering the canvas as both a visual and a logical child lets it render and take part
        // in layout. The overrides below report it as the single visual child.
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        DataContextChanged += (_, _) => Redraw();
        SizeChanged += (_, _) => Redraw();
        MinHeight = 220;
    }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        // Under unconstrained layout, falls back to a width of 640 and MinHeight (220), so the
        // control never reports an infinite size.
        var size = new Size(double.IsInfinity(constraint.Width) ? 640 : constraint.Width,
            double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height);
        _canvas.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _canvas.Arrange(new Rect(arrangeBounds));
        // Redrawing on arrange keeps the shapes in step with the final size, since the coordinates
        // are computed from ActualWidth and ActualHeight.
        Redraw();
        return arrangeBounds;
    }

    private void Redraw()
    {
        // Clearing first is what lets every trigger call Redraw freely; without it, shapes from
        // earlier passes would pile up.
        _canvas.Children.Clear();
        // With no ShellViewModel, no Presenter, or an empty curve, the canvas is left blank.
        if (DataContext is not ShellViewModel { Presenter: { } presenter }) return;
        var points = presenter.ForecastCurve;
        if (points.Count == 0) return;

        var w = ActualWidth <= 0 ? 640 : ActualWidth;
        var h = ActualHeight <= 0 ? MinHeight : ActualHeight;
        const double padTop = 18, padBottom = 40, padLeft = 18, padRight = 14;
        var plotW = w - padLeft - padRight;
        var plotH = h - padTop - padBottom;

        // Spaces the points evenly across the plot width, and centres a lone point. With w = 640,
        // plotW is 608, so with 5 points index 2 sits at 18 + 304 = 322.
        double X(int i) => padLeft + (points.Count == 1 ? plotW / 2 : plotW * i / (points.Count - 1));
        // Clamps energy to 0–100 before scaling, so out-of-range values pin to the plot's top or
        // bottom edge. With h = 220, plotH is 162, and energy 50 gives 18 + 81 = 99.
        double Y(int energy) => padTop + plotH * (1 - Math.Clamp(energy / 100.0, 0, 1));

        // ガイドライン：+100、+66、+33。
        foreach (var level in new[] { 100, 66, 33 })
        {
            // Uses the same mapping as Y, so a guideline lines up exactly with a point of that
            // energy.
            var y = padTop + plotH * (1 - level / 100.0);
            _canvas.Children.Add(new Line { X1 = padLeft, Y1 = y, X2 = w - padRight, Y2 = y,
                Stroke = ChartColors.Grid, StrokeThickness = 1 });
        }

        var line = new Polyline { Stroke = ChartColors.Accent, StrokeThickness = 2.4 };
        for (int i = 0; i < points.Count; i++) line.Points.Add(new Point(X(i), Y(points[i].Value)));
        _canvas.Children.Add(line);

        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var x = X(i);
            var y = Y(p.Value);
            var mark = p.IsCurrent ? ChartColors.Current : ChartColors.Accent;
            var dot = new Ellipse { Width = p.IsCurrent ? 13 : 9, Height = p.IsCurrent ? 13 : 9,
                Fill = mark, Stroke = Brushes.White, StrokeThickness = 1.5 };
            // Canvas positions a shape by its top-left corner, so half the dot's size is
            // subtracted to centre it on the data point.
            Canvas.SetLeft(dot, x - dot.Width / 2);
            Canvas.SetTop(dot, y - dot.Height / 2);
            _canvas.Children.Add(dot);

            // ラベルは間引いて表示。
            if (i % 2 == 0 || p.IsCurrent)
            {
                // Only even-indexed points and the current point get a label, which thins out
                // crowded labels along the axis.
                var label = new TextBlock { Text = p.Label, FontSize = 10,
                    Foreground = p.IsCurrent ? ChartColors.Ink : ChartColors.Muted,
                    FontWeight = p.IsCurrent ? FontWeights.SemiBold : FontWeights.Normal };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring first gives the label's width, which is used to centre it under the
                // dot. The clamp keeps edge labels inside the control, from 0 up to w minus the
                // label width.
                Canvas.SetLeft(label, Math.Clamp(x - label.DesiredSize.Width / 2, 0, w - label.DesiredSize.Width));
                Canvas.SetTop(label, h - padBottom + 8);
                _canvas.Children.Add(label);
            }
        }
    }
}
