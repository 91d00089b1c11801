/*
 * Writes a CfgNode tree back out as config text or as XML. TxtRenderer writes the form that
 * CppParser reads, one entry a line with nested bodies indented one level more, so its output
 * loads back to the same tree. XmlRenderer writes one root element with an element for each
 * entry. Both print floats through the caller's formatter when one is given, and otherwise through
 * CFloat: FormatText for text and FormatXml for XML.
 */
using System.Globalization;
using System.Text;

namespace JALLETOR.G;

public static class TxtRenderer
{
    public static string Render(CfgNode root, Func<uint, string>? floatFormatter)
    {
        var sb = new StringBuilder();
        WriteBody(sb, root, 0, floatFormatter ?? CFloat.FormatText);
        return sb.ToString();
    }

    static void WriteBody(StringBuilder sb, CfgNode cls, int depth, Func<uint, string> formatFloat)
    {
        string indent = new string(' ', depth * 4);
        foreach (var c in cls.Children)
        {
            sb.Append(indent);
            switch (c.Kind)
            {
                case CfgKind.Class:
                    sb.Append("class ").Append(c.Name);
                    if (c.ParentName.Length > 0) sb.Append(": ").Append(c.ParentName);
                    sb.Append('\n').Append(indent).Append("{\n");
                    WriteBody(sb, c, depth + 1, formatFloat);
                    sb.Append(indent).Append("};\n");
                    break;
                case CfgKind.Decl:
                    sb.Append("class ").Append(c.Name).Append(";\n");
                    break;
                case CfgKind.Delete:
                    sb.Append("delete ").Append(c.Name).Append(";\n");
                    break;
                default:
                    sb.Append(c.Name).Append(c.Kind == CfgKind.Array ? "[] = " : " = ");
                    AppendValue(sb, c, formatFloat);
                    sb.Append(";\n");
                    break;
            }
        }
    }

    /// <summary>
    /// An array becomes `{a, b, {c}}`. A string is quoted with `"` doubled, and each newline closes
    /// the quote and continues as `" \n "`, the form CppParser.ParseStringSequence reads back.
    /// </summary>
    static void AppendValue(StringBuilder sb, CfgNode v, Func<uint, string> formatFloat)
    {
        if (v.Kind == CfgKind.Array)
        {
            sb.Append('{');
            for (int k = 0; k < v.Children.Count; k++)
            {
                if (k > 0) sb.Append(", ");
                AppendValue(sb, v.Children[k], formatFloat);
            }
            sb.Append('}');
            return;
        }
        switch (v.VType)
        {
            case 1: sb.Append(formatFloat(v.FloatBits)); break;
            case 2: sb.Append(v.IntValue.ToString(CultureInfo.InvariantCulture)); break;
            case 6: sb.Append(v.LongValue.ToString(CultureInfo.InvariantCulture)); break;
            default:
                sb.Append('"').Append(v.Text.Replace("\"", "\"\"").Replace("\n", "\" \\n \"")).Append('"');
                break;
        }
    }
}

public static class XmlRenderer
{
    public static string Render(CfgNode root, Func<uint, string>? floatFormatter)
    {
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<config>\n");
        WriteChildren(sb, root, 1, floatFormatter ?? CFloat.FormatXml);
        sb.Append("</config>\n");
        return sb.ToString();
    }

    /// <summary>
    /// One element a line: class (name, base), decl, delete, value (name, type) and array (name),
    /// where array elements carry no name and nested arrays nest as array elements.
    /// </summary>
    static void WriteChildren(StringBuilder sb, CfgNode node, int depth, Func<uint, string> formatFloat)
    {
        string indent = new string(' ', depth * 2);
        foreach (var c in node.Children)
        {
            sb.Append(indent);
            switch (c.Kind)
            {
                case CfgKind.Class:
                    sb.Append("<class name=\"").Append(Escape(c.Name)).Append('"');
                    if (c.ParentName.Length > 0) sb.Append(" base=\"").Append(Escape(c.ParentName)).Append('"');
                    sb.Append(">\n");
                    WriteChildren(sb, c, depth + 1, formatFloat);
                    sb.Append(indent).Append("</class>\n");
                    break;
                case CfgKind.Decl:
                    sb.Append("<decl name=\"").Append(Escape(c.Name)).Append("\"/>\n");
                    break;
                case CfgKind.Delete:
                    sb.Append("<delete name=\"").Append(Escape(c.Name)).Append("\"/>\n");
                    break;
                case CfgKind.Array:
                    sb.Append("<array").Append(NameAttribute(c)).Append(">\n");
                    WriteChildren(sb, c, depth + 1, formatFloat);
                    sb.Append(indent).Append("</array>\n");
                    break;
                default:
                    string type, text;
                    switch (c.VType)
                    {
                        case 1: type = "float"; text = formatFloat(c.FloatBits); break;
                        case 2: type = "int"; text = c.IntValue.ToString(CultureInfo.InvariantCulture); break;
                        case 6: type = "long"; text = c.LongValue.ToString(CultureInfo.InvariantCulture); break;
                        default: type = "string"; text = c.Text; break;
                    }
                    sb.Append("<value").Append(NameAttribute(c)).Append(" type=\"").Append(type).Append("\">")
                        .Append(Escape(text)).Append("</value>\n");
                    break;
            }
        }
    }

    static string NameAttribute(CfgNode c) => c.Name.Length > 0 ? " name=\"" + Escape(c.Name) + "\"" : "";

    static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
