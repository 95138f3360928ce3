/*
 * Renders a meta tree as indented XML text. Write emits the declaration, then the private
 * overloads pick an object, array or scalar writer by runtime type, and each writer appends to one
 * shared StringBuilder. Every nesting level adds two spaces. Objects become elements holding their
 * fields. Arrays become either one line of space-separated numbers or a list of Item elements.
 * Scalars become a value attribute, x/y/z/w attributes or text content.
 */
using System.Text;

namespace GtaAssistant.Rpf.Meta;

/// <summary>XML rendering of the typed meta tree.</summary>
public static class MetaXml
{
    private const string Header = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

    public static string FromResource(RageResource resource) => Write(MetaReader.Read(MetaFile.Read(resource)));

    public static string Write(MetaObject root)
    {
        var builder = new StringBuilder();
        builder.AppendLine(Header);
        // The root element is named after the object's type name, whereas nested objects are named
        // after their field name.
        Write(builder, root, root.TypeName, 0);
        return builder.ToString();
    }

    private static void Write(StringBuilder builder, MetaValue value, int indent)
    {
        switch (value)
        {
            case MetaObject obj: Write(builder, obj, obj.Name, indent); break;
            case MetaArray array: Write(builder, array, indent); break;
            // A value of any other runtime type produces no output.
            case MetaScalar scalar: Write(builder, scalar, scalar.Name, indent); break;
        }
    }

    /// <summary>
    /// closeTag lets a caller pass an opening tag that carries attributes, such as Item type="X",
    /// while the closing tag stays the bare element name.
    /// </summary>
    private static void Write(StringBuilder builder, MetaObject value, string tag, int indent, string? closeTag = null)
    {
        if (value.Fields.Count == 0)
        {
            Indent(builder, indent).Append('<').Append(tag).AppendLine(" />");
            return;
        }
        Indent(builder, indent).Append('<').Append(tag).AppendLine(">");
        foreach (var field in value.Fields)
            Write(builder, field, indent + 1);
        Indent(builder, indent).Append("</").Append(closeTag ?? tag).AppendLine(">");
    }

    private static void Write(StringBuilder builder, MetaArray value, int indent)
    {
        // The itemType attribute is folded into the tag string itself, which is why the closing
        // tags below use value.Name and not open.
        var open = value.Name;
        if (value.ItemTypeName != null)
            open += " itemType=\"" + value.ItemTypeName + "\"";

        if (value.Items.Count == 0)
        {
            Indent(builder, indent).Append('<').Append(open).AppendLine(" />");
            return;
        }
        // Arrays whose items are all non-vector, non-text scalars are written on one line, e.g.
        // integers 1, 2, 3 give <Name>1 2 3</Name>. Vectors are excluded because each one needs its
        // own x/y/z/w attributes, and text because an item may be empty or hold a space.
        if (value.Items.All(item => item is MetaScalar { Kind: not (MetaScalarKind.Vector or MetaScalarKind.Text) }))
        {
            Indent(builder, indent).Append('<').Append(open).Append('>');
            builder.Append(string.Join(' ', value.Items.Cast<MetaScalar>().Select(scalar => Escape(scalar.Text))));
            builder.Append("</").Append(value.Name).AppendLine(">");
            return;
        }
        Indent(builder, indent).Append('<').Append(open).AppendLine(">");
        foreach (var item in value.Items)
        {
            switch (item)
            {
                case MetaObject obj:
                    // With polymorphic items each object names its own type in the opening tag,
                    // and the closing tag is always </Item>.
                    Write(builder, obj, value.ItemsArePolymorphic ? "Item type=\"" + obj.TypeName + "\"" : "Item", indent + 1, "Item");
                    break;
                case MetaScalar scalar:
                    Write(builder, scalar, "Item", indent + 1);
                    break;
                default:
                    // Items that are neither objects nor scalars, such as nested arrays, keep
                    // their own name as the tag.
                    Write(builder, item, indent + 1);
                    break;
            }
        }
        Indent(builder, indent).Append("</").Append(value.Name).AppendLine(">");
    }

    private static void Write(StringBuilder builder, MetaScalar value, string tag, int indent)
    {
        switch (value.Kind)
        {
            case MetaScalarKind.Vector:
                // Vector text holds space-separated components, and at most the first four are
                // emitted, so "1 2 3" yields x, y and z only.
                var parts = value.Text.Split(' ');
                Indent(builder, indent).Append('<').Append(tag);
                foreach (var (name, index) in new[] { ("x", 0), ("y", 1), ("z", 2), ("w", 3) })
                    if (index < parts.Length)
                        builder.Append(' ').Append(name).Append("=\"").Append(parts[index]).Append('"');
                builder.AppendLine(" />");
                break;
            case MetaScalarKind.Text:
                // Empty text becomes a self-closing element rather than an empty open/close pair.
                if (value.Text.Length == 0)
                    Indent(builder, indent).Append('<').Append(tag).AppendLine(" />");
                else
                    Indent(builder, indent).Append('<').Append(tag).Append('>').Append(Escape(value.Text)).Append("</").Append(tag).AppendLine(">");
                break;
            default:
                // Integers, floats and booleans carry their text in a value attribute.
                Indent(builder, indent).Append('<').Append(tag).Append(" value=\"").Append(Escape(value.Text)).AppendLine("\" />");
                break;
        }
    }

    private static StringBuilder Indent(StringBuilder builder, int level) => builder.Append(' ', level * 2);

    /// <summary>
    /// Text with none of the four special characters is returned unchanged, which avoids four
    /// Replace allocations. Ampersand is replaced first so that the entities added afterwards are
    /// not escaped twice.
    /// </summary>
    private static string Escape(string text) =>
        text.AsSpan().IndexOfAny('&', '<', '>') < 0 && !text.Contains('"')
            ? text
            : text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
