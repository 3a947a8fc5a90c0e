/*
 * Stand-in for QuestPDF (served, but not used here because of its licence): the fluent surface
 * the PDF exporters call. Each descriptor lambda runs at once, while its parent is composed, so
 * the element tree is complete when Document.Create returns and any exception in a lambda comes
 * out of it. One Page call is one page section: its content flows over as many A4 pages as it
 * needs, and each of them repeats the section's margin, colour, footer and foreground.
 */
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal readonly List<PageDescriptor> Pages = [];

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        // The handler runs here, once, as Create is called; QuestPDF itself stores it and calls it
        // only when the document is generated, so there an exception in it comes out of the
        // Generate calls instead.
        handler(document);
        return document;
    }
}

public sealed class PageDescriptor
{
    internal TextStyle Style = new();
    internal float MarginSize = 36;
    internal SKColor Color = SKColors.White;
    internal Slot? ContentSlot, FooterSlot, ForegroundSlot;

    internal PageDescriptor()
    {
    }

    public IContainer Content() => ContentSlot ??= new Slot(Style);
    public IContainer Footer() => FooterSlot ??= new Slot(Style);
    /// <summary>Drawn over the content of every page of the section, from its top-left corner.</summary>
    public IContainer Foreground() => ForegroundSlot ??= new Slot(Style);
    public void Margin(float value) => MarginSize = value;
    public void PageColor(string color) => Color = SKColor.Parse(color);
    /// <summary>
    /// Slots made by Content, Footer or Foreground take the style they were created with, so a
    /// later call does not reach them; in QuestPDF, the page's default text style covers all of the
    /// page's content, whatever order it is set in.
    /// </summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
}

public sealed class ColumnDescriptor
{
    private readonly TextStyle style;
    internal readonly Column Element = new([]);

    internal ColumnDescriptor(TextStyle style) => this.style = style;

    public IContainer Item()
    {
        var slot = new Slot(style);
        Element.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    private readonly TextStyle style;
    internal readonly Row Element = new();

    internal RowDescriptor(TextStyle style) => this.style = style;

    public IContainer RelativeItem(float size = 1) => Add('r', size);
    public IContainer ConstantItem(float size) => Add('c', size);
    public IContainer AutoItem() => Add('a', 0);

    private Slot Add(char kind, float size)
    {
        var slot = new Slot(style);
        Element.Items.Add((kind, size, slot));
        return slot;
    }
}

public sealed class TableDescriptor
{
    private readonly TextStyle style;
    internal readonly Table Element = new();

    internal TableDescriptor(TextStyle style) => this.style = style;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Element));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.Header, style));

    public IContainer Cell()
    {
        var slot = new Slot(style);
        Element.Cells.Add(slot);
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly Table table;

    internal TableColumnsDefinitionDescriptor(Table table) => this.table = table;

    public void ConstantColumn(float width) => table.Columns.Add((true, width));
    public void RelativeColumn(float width = 1) => table.Columns.Add((false, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> cells;
    private readonly TextStyle style;

    internal TableCellDescriptor(List<Slot> cells, TextStyle style) => (this.cells, this.style) = (cells, style);

    public IContainer Cell()
    {
        var slot = new Slot(style);
        cells.Add(slot);
        return slot;
    }
}

/// <summary>Style calls on one text; they may come in any order.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextBlock text;

    internal TextSpanDescriptor(TextBlock text) => this.text = text;

    public TextSpanDescriptor FontSize(float value) => Set(text.Style.FontSize(value));
    public TextSpanDescriptor FontColor(string color) => Set(text.Style.FontColor(color));
    public TextSpanDescriptor LineHeight(float factor) => Set(text.Style.LineHeight(factor));
    public TextSpanDescriptor SemiBold() => Set(text.Style with { Weight = 600 });
    public TextSpanDescriptor Bold() => Set(text.Style with { Weight = 700 });
    public TextSpanDescriptor Italic() => Set(text.Style with { Slanted = true });

    private TextSpanDescriptor Set(TextStyle style)
    {
        text.Style = style;
        return this;
    }
}

public sealed class LineDescriptor
{
    private readonly Line line;

    internal LineDescriptor(Line line) => this.line = line;

    public LineDescriptor LineColor(string color)
    {
        line.Color = SKColor.Parse(color);
        return this;
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
    public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
    /// <summary>Line height as a factor of the font size.</summary>
    public static TextStyle LineHeight(this TextStyle style, float factor) => style with { Height = factor };
}

public static class ContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        ((Document)document).Pages.Add(page);
        handler(page);
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var slot = (Slot)container;
        var descriptor = new ColumnDescriptor(slot.Style);
        slot.Fill(descriptor.Element);
        handler(descriptor);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var slot = (Slot)container;
        var descriptor = new RowDescriptor(slot.Style);
        slot.Fill(descriptor.Element);
        handler(descriptor);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var slot = (Slot)container;
        var descriptor = new TableDescriptor(slot.Style);
        slot.Fill(descriptor.Element);
        handler(descriptor);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var slot = (Slot)container;
        return new TextSpanDescriptor(slot.Fill(new TextBlock(text ?? "", slot.Style)));
    }

    public static void Svg(this IContainer container, string svg) => ((Slot)container).Fill(new SvgImage(svg, ((Slot)container).Style.Family));
    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(((Slot)container).Fill(new Line(thickness)));
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Padding(this IContainer container, float value) => Wrap(container, new Padding(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new Padding(0, value, 0, 0));
    public static IContainer PaddingLeft(this IContainer container, float value) => Wrap(container, new Padding(value, 0, 0, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Wrap(container, new Padding(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Wrap(container, new Padding(value, 0, value, 0));
    public static IContainer Background(this IContainer container, string color) => Wrap(container, new Background(SKColor.Parse(color)));
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, new AlignCenter());
    public static IContainer Width(this IContainer container, float value) => Wrap(container, new Width(value));
    public static IContainer Height(this IContainer container, float value) => Wrap(container, new Height(value));
    public static IContainer ShowEntire(this IContainer container) => Wrap(container, new ShowEntire());

    public static IContainer Border(this IContainer container, float value) => SetBorder(container, b => b.Left = b.Top = b.Right = b.Bottom = value);
    public static IContainer BorderTop(this IContainer container, float value) => SetBorder(container, b => b.Top = value);
    /// <summary>
    /// The unit argument is ignored and the value is taken as points; QuestPDF converts the value
    /// by its unit, though here the unit can only be Point.
    /// </summary>
    public static IContainer BorderBottom(this IContainer container, float value, Unit unit = Unit.Point) => SetBorder(container, b => b.Bottom = value);

    /// <summary>Colours the border that the Border* calls just before it defined.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is Border border) border.Color = SKColor.Parse(color);
        return container;
    }

    /// <summary>Sets the style inherited by all text composed inside this container.</summary>
    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler)
    {
        var slot = (Slot)container;
        slot.Style = handler(slot.Style);
        return slot;
    }

    // Consecutive Border* calls on one chain build one border.
    private static IContainer SetBorder(IContainer container, Action<Border> set)
    {
        var slot = (Slot)container;
        if (slot.Owner is Border border && slot.Child == null)
        {
            set(border);
            return slot;
        }
        border = new Border();
        set(border);
        return Wrap(container, border);
    }

    private static IContainer Wrap(IContainer container, Wrapper wrapper)
    {
        var slot = (Slot)container;
        slot.Fill(wrapper);
        var inner = new Slot(slot.Style, wrapper);
        wrapper.Inner = inner;
        return inner;
    }
}
