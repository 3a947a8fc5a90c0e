/*
 * Two WPF controls that each own a single child panel and rebuild all of its children from the
 * DataContext's ShellViewModel presenter. TransitStrengthGraphView lays out an absolutely
 * positioned grid on a Canvas: a left gutter for planet names, a month header strip, one coloured
 * rectangle per planet and month, then a legend strip. It redraws on data-context changes, on size
 * changes and on every arrange pass. WesternAstroBoard stacks a header, a rule-set line, four
 * summary chips, a four-column grid of planet cards and an optional warning line, and rebuilds
 * only when the data context changes. If the data context is not a ShellViewModel with a
 * presenter, either control simply ends up empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WesternAstroPro.Presentation.Models;
using WesternAstroPro.Presentation.ViewModels;

namespace WesternAstroPro.Desktop.Controls;

/// <summary>月 × 惑星 のトランジット強弱表。行は惑星、列は月、色は相アスペクトの状態。</summary>
public sealed class TransitStrengthGraphView : Control
{
    /// <summary>
    /// Holds every drawn element at an absolute position, and each redraw clears it completely, so
    /// no element outlives one drawing.
    /// </summary>
    private readonly Canvas _canvas = new();

    /// <summary>
    /// Control has no content of its own, so the canvas must be registered as both a visual child,
    /// to be rendered, and a logical child, so it takes part in the logical tree.
    /// </summary>
    public TransitStrengthGraphView()
    {
        AddVisualChild(_canvas);
        AddLogicalChild(_canvas);
        DataContextChanged += (_, _) => Redraw();
        SizeChanged += (_, _) => Redraw();
        MinHeight = 220;
    }

    /// <summary>
    /// Together with GetVisualChild this exposes exactly one child; the index is ignored because 0
    /// is the only valid value.
    /// </summary>
    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _canvas;

    protected override Size MeasureOverride(Size constraint)
    {
        // Under an infinite constraint, such as an auto-sized row, the size falls back to 640 wide
        // and MinHeight tall, so the canvas is always measured with a finite size.
        var size = new Size(
            double.IsInfinity(constraint.Width) ? 640 : constraint.Width,
            double.IsInfinity(constraint.Height) ? MinHeight : constraint.Height);
        _canvas.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _canvas.Arrange(new Rect(arrangeBounds));
        // Rebuilding here means the drawing is refreshed on each arrange pass as well as through
        // the constructor's event handlers.
        Redraw();
        return arrangeBounds;
    }

    /// <summary>
    /// Applying and separating share one blue and differ only in alpha, 0x82 against 0x46, so a
    /// separating cell looks paler; the exact red is the most opaque of the four.
    /// </summary>
    private static readonly Brush ExactBrush = new SolidColorBrush(Color.FromArgb(0xDC, 0xC0, 0x39, 0x2B));
    private static readonly Brush ApproachingBrush = new SolidColorBrush(Color.FromArgb(0x82, 0x1F, 0x6F, 0xB2));
    private static readonly Brush SeparatingBrush = new SolidColorBrush(Color.FromArgb(0x46, 0x1F, 0x6F, 0xB2));
    private static readonly Brush NoneBrush = new SolidColorBrush(Color.FromArgb(0x2D, 0xD5, 0xD9, 0xE2));

    private void Redraw()
    {
        _canvas.Children.Clear();
        if (DataContext is not ShellViewModel shell || shell.Presenter is not { } presenter)
            return;

        var graph = presenter.TransitStrengthGraph;
        // An empty graph leaves the canvas blank, which also keeps cols and rows from being zero
        // in the divisions below.
        if (graph is null || graph.MonthLabels.Count == 0 || graph.Planets.Count == 0)
            return;

        double width = ActualWidth <= 0 ? 640 : ActualWidth;
        double height = ActualHeight <= 0 ? MinHeight : ActualHeight;

        const double leftLabel = 72;
        const double topLabel = 26;
        const double legendHeight = 26;
        int cols = graph.MonthLabels.Count;
        int rows = graph.Planets.Count;
        // The width left over after the 72 px gutter and an 8 px margin is split evenly; at 640
        // wide with 12 months that is (640 − 72 − 8) / 12 ≈ 46.7 px. Math.Max(1, …) keeps cells
        // positive when the control is narrower than its gutters.
        double cellWidth = Math.Max(1, width - leftLabel - 8) / cols;
        double cellHeight = Math.Max(1, height - topLabel - legendHeight - 8) / rows;

        for (int c = 0; c < cols; c++)
        {
            var label = new TextBlock
            {
                Text = graph.MonthLabels[c],
                FontSize = 9,
                Foreground = ChartColors.Muted
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label is measured at infinite size to get its natural width, then centred over
            // its column: gutter plus column start plus half a cell, minus half the label width.
            Canvas.SetLeft(label, leftLabel + c * cellWidth + (cellWidth / 2) - (label.DesiredSize.Width / 2));
            Canvas.SetTop(label, 10);
            _canvas.Children.Add(label);
        }

        for (int r = 0; r < rows; r++)
        {
            var (id, name) = graph.Planets[r];
            double rowTop = topLabel + r * cellHeight;
            var rowLabel = new TextBlock
            {
                Text = name,
                FontSize = 11,
                Foreground = ChartColors.Ink
            };
            rowLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(rowLabel, 0);
            Canvas.SetTop(rowLabel, rowTop + (cellHeight / 2) - (rowLabel.DesiredSize.Height / 2));
            _canvas.Children.Add(rowLabel);

            for (int c = 0; c < cols; c++)
            {
                // A month with no cell for this planet is drawn with the none brush and gets no
                // tooltip, the same as a cell whose phase is None.
                var cell = graph.Find(id, c);
                var brush = BrushFor(cell?.Phase ?? TransitStrengthPhase.None);
                // The rectangle is inset by 1 px on each side and 2 px top and bottom, which
                // leaves visible gaps between cells; Math.Max keeps tiny cells at 1 px or more.
                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(1, cellWidth - 2),
                    Height = Math.Max(1, cellHeight - 4),
                    Fill = brush,
                    Stroke = ChartColors.Grid,
                    StrokeThickness = 0.6,
                    ToolTip = cell is not null && cell.Phase != TransitStrengthPhase.None
                        ? $"{name}→{cell.NatalPoint} {cell.AspectLabel}"
                        : null
                };
                Canvas.SetLeft(rect, leftLabel + c * cellWidth + 1);
                Canvas.SetTop(rect, rowTop + 2);
                _canvas.Children.Add(rect);
            }
        }

        // The legend sits 14 px below the last row, inside the 26 px strip that was kept back from
        // the cell height, with swatches spaced a fixed 90 px apart.
        double legendTop = topLabel + rows * cellHeight + 14;
        AddLegendSwatch(leftLabel, legendTop, ExactBrush, "正確");
        AddLegendSwatch(leftLabel + 90, legendTop, ApproachingBrush, "接近");
        AddLegendSwatch(leftLabel + 180, legendTop, SeparatingBrush, "離反");
        AddLegendSwatch(leftLabel + 270, legendTop, NoneBrush, "なし");
    }

    /// <summary>
    /// Every phase other than Exact, Applying and Separating maps to the none brush, so unknown
    /// values are drawn like None.
    /// </summary>
    private static Brush BrushFor(TransitStrengthPhase phase) =>
        phase switch
        {
            TransitStrengthPhase.Exact => ExactBrush,
            TransitStrengthPhase.Approaching => ApproachingBrush,
            TransitStrengthPhase.Separating => SeparatingBrush,
            _ => NoneBrush
        };

    /// <summary>
    /// Draws a 12 px square, with its label 16 px to the right and raised 2 px so the 9 pt text
    /// lines up with the swatch.
    /// </summary>
    private void AddLegendSwatch(double x, double y, Brush brush, string label)
    {
        var swatch = new System.Windows.Shapes.Rectangle
        {
            Width = 12,
            Height = 12,
            Fill = brush,
            Stroke = ChartColors.Grid,
            StrokeThickness = 0.6
        };
        Canvas.SetLeft(swatch, x);
        Canvas.SetTop(swatch, y);
        _canvas.Children.Add(swatch);

        var text = new TextBlock
        {
            Text = label,
            FontSize = 9,
            Foreground = ChartColors.Muted
        };
        Canvas.SetLeft(text, x + 16);
        Canvas.SetTop(text, y - 2);
        _canvas.Children.Add(text);
    }
}

/// <summary>共用プレゼンターから惑星配置を描画する WPF 専用ボード。</summary>
public sealed class WesternAstroBoard : Control
{
    /// <summary>
    /// The only visual child; each rebuild replaces all of its children.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(4) };

    /// <summary>
    /// Only a data-context change triggers a rebuild; resizing is left to the normal layout of the
    /// stacked elements.
    /// </summary>
    public WesternAstroBoard()
    {
        AddVisualChild(_root);
        AddLogicalChild(_root);
        DataContextChanged += (_, _) => Redraw();
        MinHeight = 480;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _root;

    protected override Size MeasureOverride(Size constraint)
    {
        double width = double.IsInfinity(constraint.Width) ? 640 : constraint.Width;
        var size = new Size(width, constraint.Height);
        _root.Measure(size);
        // Reports the full width and grows past MinHeight when the stacked content is taller, so a
        // parent that offers infinite height gets the real content height.
        return new Size(width, Math.Max(_root.DesiredSize.Height, MinHeight));
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _root.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void Redraw()
    {
        _root.Children.Clear();
        if (DataContext is not ShellViewModel shell || shell.Presenter is not { } presenter)
            return;

        _root.Children.Add(new TextBlock
        {
            Text = presenter.HeaderLine,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = ChartColors.Ink,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        });
        _root.Children.Add(new TextBlock
        {
            Text = presenter.RuleSetLabel + "　｜　" + presenter.ZodiacHouseLabel,
            FontSize = 12,
            Foreground = ChartColors.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });

        var summaryRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Chips appear in the order sun, moon, ascendant, midheaven, and the WrapPanel moves them
        // onto further lines when the width runs short.
        string[] summaryValues = [presenter.SunLabel, presenter.MoonLabel, presenter.AscLabel, presenter.McLabel];
        foreach (var value in summaryValues)
        {
            summaryRow.Children.Add(SummaryChip(value));
        }

        _root.Children.Add(summaryRow);

        var grid = new Grid();
        for (int col = 0; col < 4; col++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        IReadOnlyList<PlanetRow> rows = presenter.PlanetRows;
        // Rounds up: 10 planets give (10 + 3) / 4 = 3 rows, with only two cards in the last row,
        // and zero planets give no rows.
        int rowCount = (rows.Count + 3) / 4;
        for (int r = 0; r < rowCount; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (int i = 0; i < rows.Count; i++)
        {
            var cell = BuildPlanetCell(rows[i]);
            // Fills row by row: index 5 goes to row 5 / 4 = 1, column 5 % 4 = 1.
            Grid.SetRow(cell, i / 4);
            Grid.SetColumn(cell, i % 4);
            grid.Children.Add(cell);
        }

        _root.Children.Add(grid);

        // The warning line is added only when the presenter reports warnings, so a clean chart
        // ends with the planet grid.
        if (presenter.HasWarnings)
        {
            _root.Children.Add(new TextBlock
            {
                Text = presenter.WarningsText,
                FontSize = 11,
                Foreground = ChartColors.Accent,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
    }

    private static Border SummaryChip(string text)
    {
        return new Border
        {
            BorderBrush = ChartColors.Accent,
            BorderThickness = new Thickness(1),
            Background = ChartColors.AccentSoft,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 6),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = ChartColors.Ink,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    /// <summary>
    /// Builds one planet card: a bold name, then sign and degree, then house and motion, then an
    /// optional dignity line.
    /// </summary>
    private static Border BuildPlanetCell(PlanetRow row)
    {
        var cell = new Border
        {
            BorderBrush = ChartColors.Grid,
            BorderThickness = new Thickness(0.75),
            Background = Brushes.White,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 6, 6)
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = row.Planet,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = ChartColors.Ink
        });
        stack.Children.Add(new TextBlock
        {
            Text = row.Sign + " " + row.Degree,
            FontSize = 12,
            Foreground = ChartColors.Accent,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = row.House + "　" + row.Motion,
            FontSize = 10.5,
            Foreground = ChartColors.Muted,
            TextWrapping = TextWrapping.Wrap
        });
        // The dignity line is left out when the value is blank or exactly the dash "—", so the
        // card has one line fewer.
        if (!string.IsNullOrWhiteSpace(row.Dignity) && row.Dignity != "—")
        {
            stack.Children.Add(new TextBlock
            {
                Text = "品位 " + row.Dignity,
                FontSize = 10,
                Foreground = ChartColors.Current
            });
        }

        cell.Child = stack;
        return cell;
    }
}
