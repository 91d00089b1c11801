/*
 * CppParser's rules as Load runs them: base lookup, duplicates, how values are classified, the
 * legacy2008 number rules, line splicing and the syntax errors that stop a parse.
 */
using Xunit;

namespace JALLETOR.G.Tests;

/// <summary>
/// Most tests load a small text through Support.Load and check Success, the Errors or Warnings
/// list, or the tree. The tree is checked either by indexing into Children or through the
/// Support.Dump text. The legacy2008 test calls CppParser.Parse directly so that it can pass the
/// flag and read the parser's Errors.
/// </summary>
public class ParserTests
{
    [Fact]
    public void UndefinedBaseClassFailsTheLoad()
    {
        var r = Support.Load("class A {};\nclass B: Missing {};");

        Assert.False(r.Success);
        Assert.Equal("Undefined base class 'Missing'", r.Errors.Single());
        // Render returns null after a failed load, which is how Program knows to write nothing.
        Assert.Null(CfgConvertService.Render(r, OutputMode.Txt));
    }

    [Fact]
    public void BaseIsFoundThroughTheEnclosingClassesBase()
    {
        var r = Support.Load("class A { class Inner {}; };\nclass B: A { class X: Inner {}; };");

        Assert.True(r.Success);
        var x = r.Root!.Children[1].Children[0];
        // Inner is neither in B nor at the root. It is found through B's base A, and BaseClass is
        // that same node object, not a copy.
        Assert.Same(r.Root.Children[0].Children[0], x.BaseClass);
    }

    [Fact]
    public void DuplicatesWarnAndKeepTheFirst()
    {
        var r = Support.Load("a = 1; a = 2;\nclass C { x = 1; };\nclass C { y = 2; };\ndelete a;");

        Assert.True(r.Success);
        // The third warning comes from `delete a`, which counts as a second member named a. The
        // first definition wins each time: a stays 1, and C keeps only x because the second body
        // is not merged in.
        Assert.Equal(new[] { "Member already defined: a", "Member already defined: C", "Member already defined: a" }, r.Warnings);
        Assert.Equal(1, r.Root!.Children[0].IntValue);
        Assert.Equal("x", r.Root.Children[1].Children.Single().Name);
    }

    [Fact]
    public void ValuesAreClassifiedByTheirText()
    {
        var r = Support.Load("""
            long = 3000000000;
            arr[] = {3000000000, 0x1FFFFFFFF, -inf, 0x1.8p1, 1.2.3, , 1e3};
            hex = 0x10;
            n = nan;
            text = abc def;
            joined = "a" \n "b";
            deleteMe = 1;
            """);

        Assert.True(r.Success);
        // Worked cases: 3000000000 alone becomes a long, but inside an array it becomes a float.
        // 0x1FFFFFFFF keeps its low 32 bits, all ones, giving -1. 0x1.8p1 is 1.5×2 = 3. 1.2.3, the
        // empty element and abc def stay text. Two quoted parts joined by \n become one string
        // with a newline.
        Assert.Equal("""
            Class/0 class  (7 children)
             Value/6 long = 3000000000
             Array/0 arr[] (7 items)
              Value/1  = <float:4F32D05E>
              Value/2  = -1
              Value/1  = <float:FF800000>
              Value/1  = <float:40400000>
              Value/0  = "1.2.3"
              Value/0  = ""
              Value/1  = <float:447A0000>
             Value/2 hex = 16
             Value/1 n = <float:7FFFFFFF>
             Value/0 text = "abc def"
             Value/0 joined = "a
            b"
             Value/2 deleteMe = 1

            """.ReplaceLineEndings("\n"), Support.Dump(r.Root!));
    }

    [Fact]
    public void Legacy2008ClampsIntsAndKeepsSpecialWordsAsText()
    {
        var root = CppParser.Parse(Latin1.GetBytes("a = 3000000000;\nb = -00000000002147483649;\nc = nan;\nd = 0x1p3;"),
            "in.cpp", legacy2008: true, out var parser);

        Assert.Empty(parser.Errors);
        Assert.Equal(int.MaxValue, root!.Children[0].IntValue);
        // Legacy mode clamps to the int range instead of moving to a long, and the leading zeros
        // do not change the value.
        Assert.Equal(int.MinValue, root.Children[1].IntValue);
        Assert.Equal("nan", root.Children[2].Text);
        Assert.Equal("0x1p3", root.Children[3].Text);
    }

    [Fact]
    public void BackslashNewlineSplicesLines()
    {
        // A backslash followed by \r\n or \n is removed with the line break, so "val"+"ue" makes
        // value and "1"+"2" makes 12. The backslash inside "a\b" is not at a line end, so it
        // stays.
        var r = Support.Load("val\\\r\nue = 1\\\n2;\nkeep = \"a\\b\";");

        Assert.True(r.Success);
        Assert.Equal("value", r.Root!.Children[0].Name);
        Assert.Equal(12, r.Root.Children[0].IntValue);
        Assert.Equal("a\\b", r.Root.Children[1].Text);
    }

    [Theory]
    [InlineData("class A { x = 1;", "expected }")]
    [InlineData("class { };", "class name expected")]
    [InlineData("class A x", "expected { or ; after class A")]
    [InlineData("a [] = {1};", "expected = after a")]
    [InlineData("a[ ] = {1};", "expected ]")]
    [InlineData("a[] = 1;", "expected { for array a")]
    [InlineData("a[] = {\"x\" 2};", "expected , or } in array")]
    [InlineData("a[] = {{1,", "eof in nested array")]
    [InlineData("s = \"open;", "unterminated string")]
    [InlineData("= 1;", "name expected at 0")]
    public void SyntaxErrorsFailTheLoad(string text, string error)
    {
        var r = Support.Load(text);

        Assert.False(r.Success);
        // Only the last error is compared, and it carries the syntax message.
        Assert.Equal(error, r.Errors.Last());
    }

    [Fact]
    public void NestingPastTheLimitFails()
    {
        // The nested classes close with bare braces and no semicolons, and 64 levels still load.
        string deep(int n) => string.Concat(Enumerable.Repeat("class C {", n)) + new string('}', n);

        Assert.True(Support.Load(deep(64)).Success);
        var r = Support.Load(deep(65));
        Assert.False(r.Success);
        // One more level fails with a single error that names the limit.
        Assert.Equal("nesting depth exceeded (64)", r.Errors.Single());
    }
}
