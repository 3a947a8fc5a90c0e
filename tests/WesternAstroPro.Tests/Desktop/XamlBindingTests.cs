/*
 * WPF can't run here, so the desktop program's markup is read as XML: every {Binding} path in the
 * .xaml files of WesternAstroPro.Desktop and FortuneKit.Wpf must name public properties, found by
 * reflection, of the type it binds to. That type is the shell view model (the base shell for FortuneKit.Wpf's views),
 * changed by a DataContext binding; inside an item template or DataGrid columns it is the item
 * type of the ItemsSource, inside a content template the Content's type, on a template with a
 * DataType that type, and through RelativeSource the ancestor's DataContext. A two-way binding
 * must reach a property with a public setter, an ElementName an element of the file, and a
 * DisplayMemberPath or SelectedValuePath a property of the item type.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;
using FortuneKit.Presentation.ViewModels;
using WesternAstroPro.Presentation.ViewModels;

namespace WesternAstroPro.Tests.Desktop;

/// <summary>
/// The fields collect results across the whole walk, so one run reports every broken binding at
/// once instead of stopping at the first.
/// </summary>
public class XamlBindingTests
{
    /// <summary>
    /// x:Name lives in this namespace. It is needed to gather the names that ElementName bindings
    /// may use.
    /// </summary>
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
    private readonly List<string> _errors = [];
    /// <summary>
    /// Counts every binding parsed, including those whose type can't be checked. The lower bound in
    /// the test catches a walk that finds almost nothing.
    /// </summary>
    private int _checked;

    [Fact]
    public void EveryBindingInTheDesktopMarkupResolvesOnItsDataType()
    {
        // The source folder is tests/WesternAstroPro.Tests/Desktop. Going three levels up reaches
        // the folder that holds tests, where both project folders are looked for.
        var root = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", ".."));
        foreach (var part in new[] { "WesternAstroPro.Desktop", "FortuneKit.Wpf" })
        {
            var shell = part == "FortuneKit.Wpf" ? typeof(FortuneShellViewModelBase) : typeof(ShellViewModel);
            // Files under obj folders are skipped, so only markup kept in the source tree is read.
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, part), "*.xaml", SearchOption.AllDirectories)
                         .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
            {
                var document = XDocument.Load(file, LoadOptions.SetLineInfo);
                // Names are gathered from the whole document before the walk, so an ElementName
                // can point to an element later in the file.
                var names = document.Descendants().Select(e => (string?)e.Attribute(Xaml + "Name")).OfType<string>().ToHashSet();
                Walk(Path.GetFileName(file), names, document.Root!, shell, null, []);
            }
        }
        Assert.True(_errors.Count == 0, string.Join("\n", _errors));
        Assert.True(_checked > 400, $"only {_checked} bindings were found");
    }

    /// <summary>
    /// context is the type bindings resolve on. templateType is what a DataTemplate below takes
    /// when it has no DataType. ancestors is a stack of element names and their contexts for
    /// RelativeSource.
    /// </summary>
    private void Walk(string file, HashSet<string> names, XElement element, Type? context, Type? templateType, List<(string Name, Type? Context)> ancestors)
    {
        var name = element.Name.LocalName;
        // Property elements such as "ListBox.ItemTemplate" have a dot in their name.
        var isPropertyElement = name.Contains('.');
        // A DataType wins over the type passed down. With neither, context becomes null and later
        // bindings fail as unknown.
        if (name is "DataTemplate")
            context = (string?)element.Attribute("DataType") is { } dataType ? TypeOf(element, dataType) : templateType;
        // DataContext is checked against the outer context first, and its result becomes the
        // context for the element's other bindings.
        if ((string?)element.Attribute("DataContext") is { } dataContext && Parse(dataContext) is { } contextBinding)
            context = Check(file, names, element, "DataContext", contextBinding, context, ancestors);

        Type? itemType = null;
        foreach (var attribute in element.Attributes().Where(a => a.Name.LocalName != "DataContext"))
        {
            if (Parse(attribute.Value) is not { } binding) continue;
            var type = Check(file, names, element, attribute.Name.LocalName, binding, context, ancestors);
            if (attribute.Name.LocalName == "ItemsSource") itemType = ItemTypeOf(type);
            // ItemsSource gives the element type of the collection, while Content gives the bound
            // type itself. If both are present, the later attribute wins.
            if (attribute.Name.LocalName == "Content") itemType = type;
        }
        foreach (var memberPath in new[] { "DisplayMemberPath", "SelectedValuePath" })
            if ((string?)element.Attribute(memberPath) is { } path && itemType is not null)
                Resolve(file, element, memberPath, itemType, path);

        // The element is pushed before its children so RelativeSource bindings inside can find it.
        // It is popped again so its siblings can't.
        ancestors.Add((name, context));
        foreach (var child in element.Elements())
        {
            var property = child.Name.LocalName;
            // For example, under a DataGrid the child "DataGrid.Columns" gets the row item type as
            // its context, and under a ListBox "ListBox.ItemTemplate" passes the item type on. A
            // property element then hands that type on to the DataTemplate it contains.
            var ofThis = property.StartsWith(name + ".", StringComparison.Ordinal);
            var childTemplateType = ofThis && property.EndsWith("Template", StringComparison.Ordinal) ? itemType
                : isPropertyElement ? templateType : null;
            Walk(file, names, child, ofThis && property.EndsWith(".Columns", StringComparison.Ordinal) ? itemType : context, childTemplateType, ancestors);
        }
        ancestors.RemoveAt(ancestors.Count - 1);
    }

    /// <summary>The type the binding reaches, or null when it can't be known (its error recorded).</summary>
    private Type? Check(string file, HashSet<string> names, XElement element, string attribute, Dictionary<string, string> binding,
        Type? context, List<(string Name, Type? Context)> ancestors)
    {
        // The count goes up before any early return.
        _checked++;
        var path = binding.GetValueOrDefault("Path", "");
        if (binding.TryGetValue("ElementName", out var elementName))
        {
            if (!names.Contains(elementName)) Fail(file, element, $"{attribute}: no element named {elementName}");
            return null;
        }
        if (binding.ContainsKey("Source")) return null;
        if (binding.TryGetValue("RelativeSource", out var relative))
        {
            // "{RelativeSource AncestorType={x:Type Window}}" reduces to "Window", which is
            // matched against element names on the stack, innermost first. When nothing matches,
            // the default tuple has a null Name.
            var ancestorType = relative.Split("AncestorType=").ElementAtOrDefault(1)?.Replace("{x:Type ", "").TrimEnd('}', ' ');
            var ancestor = ancestors.LastOrDefault(a => a.Name == ancestorType);
            if (ancestor.Name is null || !path.StartsWith("DataContext.", StringComparison.Ordinal))
            {
                Fail(file, element, $"{attribute}: only DataContext.… of a named ancestor type is checked ({relative})");
                return null;
            }
            (context, path) = (ancestor.Context, path["DataContext.".Length..]);
        }
        // "{Binding}" or "{Binding .}" binds to the context itself, so the type is passed on
        // unchanged.
        if (path is "" or ".") return context;
        if (context is null)
        {
            Fail(file, element, $"{attribute}: the data type of {{Binding {path}}} is unknown (give the template a DataType)");
            return null;
        }
        var property = Resolve(file, element, attribute, context, path);
        // The setter check applies only to the attributes TwoWayByDefault lists, unless Mode makes
        // them one-way.
        var oneWay = binding.GetValueOrDefault("Mode") is "OneWay" or "OneTime";
        if (property is not null && !oneWay && TwoWayByDefault(element.Name.LocalName, attribute) && property.SetMethod?.IsPublic != true)
            Fail(file, element, $"{attribute}: two-way binding to {context.Name}.{path}, which has no public setter");
        // Nullable<T> is unwrapped, so an int? property yields int for the checks that follow.
        return property is null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
    }

    /// <summary>
    /// Resolves a dotted path one segment at a time, moving the type along each step. Interfaces
    /// are searched as well, because GetProperties on an interface doesn't return members of the
    /// interfaces it extends.
    /// </summary>
    private PropertyInfo? Resolve(string file, XElement element, string attribute, Type type, string path)
    {
        PropertyInfo? property = null;
        foreach (var segment in path.Split('.'))
        {
            property = new[] { type }.Concat(type.GetInterfaces())
                .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)).FirstOrDefault(p => p.Name == segment);
            if (property is null)
            {
                Fail(file, element, $"{attribute}: {type.Name} has no public property {segment} (path {path})");
                return null;
            }
            type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        }
        return property;
    }

    private static bool TwoWayByDefault(string element, string attribute) =>
        attribute is "SelectedItem" or "SelectedValue" or "SelectedIndex" or "IsChecked"
        || (attribute, element) is ("Text", "TextBox" or "ComboBox" or "Run") or ("Value", "ProgressBar" or "Slider");

    /// <summary>
    /// string is excluded because it is IEnumerable&lt;char&gt;. For a type such as
    /// List&lt;Row&gt;, the first IEnumerable&lt;T&gt; found gives Row. A collection that isn't
    /// generic gives null.
    /// </summary>
    private static Type? ItemTypeOf(Type? type) => type is null || type == typeof(string) ? null
        : new[] { type }.Concat(type.GetInterfaces())
            .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

    /// <summary>Resolves "{x:Type p:Name}" or "p:Name" through the clr-namespace of the prefix.</summary>
    private Type? TypeOf(XElement element, string value)
    {
        // "{x:Type p:Name}" becomes ["p", "Name"]. The prefix's xmlns of the form
        // "clr-namespace:Ns;assembly=Asm" then splits into the namespace and the assembly, and any
        // other shape gives null.
        var parts = value.Replace("{x:Type ", "").TrimEnd('}', ' ').Split(':');
        var clr = element.GetNamespaceOfPrefix(parts[0])?.NamespaceName.Replace("clr-namespace:", "").Split(";assembly=");
        var type = clr is { Length: 2 } ? Type.GetType($"{clr[0]}.{parts[1]}, {clr[1]}") : null;
        if (type is null) Fail("", element, $"DataType {value} not found in a referenced assembly");
        return type;
    }

    /// <summary>The parts of a {Binding …} markup extension (the positional path as "Path"), or null.</summary>
    private static Dictionary<string, string>? Parse(string value)
    {
        value = value.Trim();
        if (!value.StartsWith("{Binding", StringComparison.Ordinal) || !value.EndsWith('}')) return null;
        var parts = new Dictionary<string, string>();
        // The trailing comma makes the loop flush the last part. Nested braces and quotes stop a
        // split inside, for example, Converter={StaticResource X} or StringFormat='a, b'.
        var (depth, quoted, start, body) = (0, false, 0, value[8..^1] + ",");
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            if (c == '\'') quoted = !quoted;
            else if (!quoted && c == '{') depth++;
            else if (!quoted && c == '}') depth--;
            else if (!quoted && depth == 0 && c == ',')
            {
                var part = body[start..i].Trim();
                var equals = part.IndexOf('=');
                // A part without '=' is the positional path: "{Binding Name, Mode=OneWay}" gives
                // Path=Name and Mode=OneWay. "{Binding}" gives an empty dictionary.
                if (part.Length > 0) parts[equals < 0 ? "Path" : part[..equals].Trim()] = equals < 0 ? part : part[(equals + 1)..].Trim();
                start = i + 1;
            }
        }
        return parts;
    }

    /// <summary>
    /// The line number is there because the document was loaded with SetLineInfo.
    /// </summary>
    private void Fail(string file, XElement element, string message) =>
        _errors.Add($"{file}:{((IXmlLineInfo)element).LineNumber} <{element.Name.LocalName}> {message}");

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the markup is found
    /// relative to the source tree rather than the build output.
    /// </summary>
    private static string SourceDirectory([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
