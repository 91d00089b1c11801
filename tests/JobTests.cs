/*
 * One test for each job the program does: text to binary, binary to text, either to XML, and the
 * command-line start that joins them.
 */
using System.Xml.Linq;
using Xunit;

namespace JALLETOR.G.Tests;

/// <summary>
/// Each test runs Support.Sample, or a small broken text, through CfgConvertService.Load and
/// Render, or through Program.Main, and then reads the output back to check it: binary through
/// RapReader, text by loading it again and rendering it to binary, XML through XDocument.
/// </summary>
public class JobTests
{
    [Fact]
    public void TextToBinaryReadsBackAsTheSameTree()
    {
        var text = Support.Load(Support.Sample);
        Assert.True(text.Success);

        var bin = CfgConvertService.Render(text, OutputMode.Bin)!;
        var doc = RapReader.Read(bin);

        Assert.Empty(doc.Errors);
        // Dump prints each node's kind, value type and printed form, so equal dumps mean the
        // binary kept the whole tree.
        Assert.Equal(Support.Dump(text.Root!), Support.Dump(doc.Root!));
        // 3000000000 is above int.MaxValue, so it is held as value type 6 (long), and the binary
        // keeps that type.
        Assert.Contains("Value/6 big = 3000000000", Support.Dump(doc.Root!));
    }

    [Fact]
    public void BinaryToTextConvertsBackToTheSameBinary()
    {
        var bin = CfgConvertService.Render(Support.Load(Support.Sample), OutputMode.Bin)!;
        var loaded = CfgConvertService.Load(bin, "in.bin");
        Assert.True(loaded.WasBinarized);

        var txt = CfgConvertService.Render(loaded, OutputMode.Txt)!;
        var again = CfgConvertService.Load(txt, "out.cpp");

        Assert.Empty(again.Errors);
        // The two binaries are equal byte for byte, so text made from the binary holds everything
        // the binary held.
        Assert.Equal(bin, CfgConvertService.Render(again, OutputMode.Bin));
        // The formatter gets the raw float bits. Ratio's bits, 0x3FC00000, print as 1.5 by default
        // (see CFloatTests) and here come out as F3FC00000.
        string custom = Latin1.GetString(CfgConvertService.Render(loaded, OutputMode.Txt, txtFloatFormatter: b => "F" + b.ToString("X8"))!);
        Assert.Contains("ratio = F3FC00000;", custom);
    }

    [Fact]
    public void XmlHoldsEveryEntry()
    {
        var loaded = Support.Load(Support.Sample);
        var xml = CfgConvertService.Render(loaded, OutputMode.Xml)!;

        var root = XDocument.Load(new MemoryStream(xml)).Root!;
        var derived = root.Elements("class").Single(e => (string?)e.Attribute("name") == "Derived");
        Assert.Equal("Base", (string?)derived.Attribute("base"));
        Assert.Equal("He said \"hi\"\nline two", derived.Elements("value").First().Value);
        // Only the first array's direct values are listed, because the nested {3, "y", {0.5}} is
        // written as an array element.
        Assert.Equal(new[] { "1", "2.25", "x" }, derived.Element("array")!.Elements("value").Select(e => e.Value));
        Assert.Equal("0.5", derived.Element("array")!.Element("array")!.Element("array")!.Element("value")!.Value);
        Assert.Single(root.Elements("decl"));
        Assert.Single(derived.Elements("delete"));
        // 13 values in all: speed in Base, five values in Derived, six in list and its nested
        // arrays, and v in Inner.
        Assert.Equal(13, root.Descendants("value").Count());
        string custom = Latin1.GetString(CfgConvertService.Render(loaded, OutputMode.Xml, xmlFloatFormatter: b => "F" + b.ToString("X8"))!);
        Assert.Contains(">F3FC00000</value>", custom);
    }

    [Fact]
    public void StartConvertsAndRefusesABrokenConfig()
    {
        string dir = Support.NewFolder();
        string good = Path.Combine(dir, "in.cpp"), bad = Path.Combine(dir, "bad.cpp");
        File.WriteAllText(good, Support.Sample);
        File.WriteAllText(bad, "class B: Missing {};");

        Assert.Equal(0, Program.Main(new[] { "-bin", good, Path.Combine(dir, "out.bin") }));
        Assert.Equal(0, Program.Main(new[] { "-txt", Path.Combine(dir, "out.bin"), Path.Combine(dir, "out.cpp") }));
        Assert.Contains("class Derived: Base", File.ReadAllText(Path.Combine(dir, "out.cpp")));
        Assert.NotEqual(0, Program.Main(new[] { "-xml", bad, Path.Combine(dir, "bad.xml") }));
        // Main returns before File.WriteAllBytes when Render gives null, so no file is left
        // behind.
        Assert.False(File.Exists(Path.Combine(dir, "bad.xml")));
        // An unknown switch gets the usage message and exit code 2.
        Assert.NotEqual(0, Program.Main(new[] { "-pdf", good, Path.Combine(dir, "out.pdf") }));
    }
}
