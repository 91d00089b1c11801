/*
 * Shared test helpers: loading config text the way the start does, a one-line-per-node dump of a
 * tree for comparing two trees, and a throwaway folder for include files.
 */
using System.Text;

namespace JALLETOR.G.Tests;

static class Support
{
    public const string Sample = """"
        class Base { speed = 12; };
        class Gone;
        class Derived: Base
        {
            name = "He said ""hi""" \n "line two";
            ratio = 1.5;
            small = -0.1;
            count = -7;
            big = 3000000000;
            list[] = {1, 2.25, "x", {3, "y", {0.5}}};
            class Inner: Base { v = 1; };
            delete speed;
        };
        """";

    public static ConvertResult Load(string text, string fileName = "in.cpp") =>
        CfgConvertService.Load(Latin1.GetBytes(text), fileName);

    public static string Dump(CfgNode node)
    {
        var sb = new StringBuilder();
        Dump(node, 0, sb);
        return sb.ToString();
    }

    static void Dump(CfgNode node, int depth, StringBuilder sb)
    {
        sb.Append(' ', depth).Append(node.Kind).Append('/').Append(node.VType).Append(' ').Append(node).Append('\n');
        foreach (var c in node.Children) Dump(c, depth + 1, sb);
    }

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cfgconvert-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
