/*
 * RapReader's checks on the binary form: the magic, the end marker, truncation, unknown entry
 * types and the legacy2008 reading of property type 6.
 */
using Xunit;

namespace JALLETOR.G.Tests;

public class RapReaderTests
{
    static byte[] Binary(string text) => RapWriter.Write(Support.Load(text).Root!);

    [Theory]
    [InlineData(new byte[] { 0, (byte)'r', (byte)'a', (byte)'P' })]
    [InlineData(new byte[] { 0, (byte)'r', (byte)'a', (byte)'Q', 0, 0, 0, 0, 8, 0, 0, 0, 16, 0, 0, 0, 0, 0, 0, 0, 0 })]
    public void BadMagicIsFatal(byte[] data)
    {
        var doc = RapReader.Read(data);

        Assert.True(doc.BadMagic);
        Assert.True(doc.Fatal);
        Assert.Null(doc.Root);
        Assert.False(CfgConvertService.Load(data, "x.bin").Success);
    }

    [Fact]
    public void WrongEndMarkerIsAnErrorButKeepsTheTree()
    {
        var data = Binary("class A { x = 1; };");
        Latin1.WriteU32(data, 12, 99);

        var doc = RapReader.Read(data);

        Assert.False(doc.Fatal);
        Assert.Contains("end marker 63 != filesize-4", doc.Errors.Single());
        Assert.Equal("x", doc.Root!.Children[0].Children[0].Name);
    }

    [Fact]
    public void TruncatedFileIsFatal()
    {
        var data = Binary("class A { s = \"text\"; };");

        var doc = RapReader.Read(data[..^8]);

        Assert.True(doc.Fatal);
        Assert.Null(doc.Root);
        Assert.False(CfgConvertService.Load(data[..^8], "x.bin").Success);
    }

    [Fact]
    public void UnknownEntryTypeIsRecorded()
    {
        var data = Binary("class A;");
        data[18] = 9; // the entry type byte after the empty parent name and the count

        var doc = RapReader.Read(data);

        Assert.Contains(doc.Errors, e => e.StartsWith("unknown entry type 9"));
    }

    [Fact]
    public void Legacy2008ReadsType6AsAString()
    {
        var data = Binary("s = \"abcdefgh\";");
        data[19] = 6; // the value type byte after the count and the property entry byte

        var legacy = RapReader.Read(data, legacy2008: true);
        var current = RapReader.Read(data);

        Assert.Empty(legacy.Errors);
        Assert.Equal("abcdefgh", legacy.Root!.Children[0].Text);
        Assert.Equal(6, current.Root!.Children[0].VType);
        Assert.NotEmpty(current.Errors);
    }
}
