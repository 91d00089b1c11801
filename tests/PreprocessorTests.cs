/*
 * The preprocessor as Load runs it: conditionals, macros, includes beside the input file, and the
 * directive errors that stop a load before parsing.
 */
using Xunit;

namespace JALLETOR.G.Tests;

/// <summary>
/// Each test loads text through Support.Load and checks either which members survive and what they
/// hold, or a failure with a null Root and one error. When includes matter, the input path is
/// placed in a fresh temporary folder, because include paths are resolved against the input file's
/// folder.
/// </summary>
public class PreprocessorTests
{
    [Fact]
    public void ConditionalsKeepOnlyLiveBranches()
    {
        var r = Support.Load("""
            #define ON
            #ifdef ON
            a = 1;
            #ifndef ON
            b = 2;
            #else
            c = 3;
            #endif
            #else
            d = 4;
            #endif
            #undef ON
            #ifdef ON
            e = 5;
            #endif
            """);

        Assert.True(r.Success);
        // The #ifndef inside the live branch sends c through instead of b, and after #undef the
        // last #ifdef drops e.
        Assert.Equal(new[] { "a", "c" }, r.Root!.Children.Select(c => c.Name));
    }

    [Fact]
    public void MacrosExpandOutsideStrings()
    {
        var r = Support.Load("""
            #define SIZE 4 // comment
            #define TWICE(x, y) x##y x y
            #define SELF SELF+1
            a = SIZE;
            b = "SIZE";
            c = TWICE(SIZE, (1,2));
            d = SELF;
            """);

        Assert.True(r.Success);
        // The // comment is not part of SIZE, and SIZE inside quotes is not replaced. The
        // parentheses keep (1,2) as one argument, ## stays literal with both sides substituted,
        // and SELF expands only once.
        Assert.Equal(new[] { "4", "SIZE", "4##(1,2) 4 (1,2)", "SELF+1" },
            r.Root!.Children.Select(c => c.VType == 2 ? c.IntValue.ToString() : c.Text));
    }

    [Fact]
    public void IncludeReadsTheFileBesideTheInput()
    {
        string dir = Support.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        // The include starts with a byte order mark and still defines SPEED for the text that
        // follows it.
        File.WriteAllText(Path.Combine(dir, "sub", "inc.hpp"), "\uFEFF#define SPEED 12\nclass Base {};\n");
        string input = Path.Combine(dir, "main.cpp");

        var r = Support.Load("#include \"sub/inc.hpp\"\nclass Car: Base { speed = SPEED; };\n", input);

        Assert.True(r.Success);
        // Children[0] is Base from the include, so Car is Children[1].
        Assert.Equal(12, r.Root!.Children[1].Children[0].IntValue);
    }

    [Theory]
    [InlineData("#include \"../outside.hpp\"", "#include escapes the base directory")]
    [InlineData("#include \"/etc/hostname\"", "#include rejects the absolute path")]
    [InlineData("#include \"missing.hpp\"", "cannot open include file 'missing.hpp'")]
    [InlineData("#include missing.hpp", "#include without a file name")]
    [InlineData("#ifdef X\na = 1;", "unterminated conditional directive")]
    [InlineData("#else", "#else without #ifdef/#ifndef")]
    [InlineData("#ifdef X\n#else\n#else\n#endif", "duplicate #else")]
    [InlineData("#endif", "#endif without #ifdef/#ifndef")]
    [InlineData("#pragma once", "unsupported preprocessor directive #pragma")]
    [InlineData("#define F(a a", "bad macro parameter list")]
    public void DirectiveErrorsFailTheLoad(string text, string error)
    {
        string input = Path.Combine(Support.NewFolder(), "main.cpp");

        var r = Support.Load(text, input);

        Assert.False(r.Success);
        Assert.Null(r.Root);
        // Only the start of the message is compared.
        Assert.StartsWith(error, r.Errors.Single());
    }

    [Fact]
    public void SelfIncludeStopsAtTheDepthLimit()
    {
        string dir = Support.NewFolder();
        string input = Path.Combine(dir, "loop.cpp");
        File.WriteAllText(input, "#include \"loop.cpp\"\n");

        // The input is read from a real path, so "loop.cpp" includes itself until the include
        // depth limit stops the load.
        var r = CfgConvertService.Load(File.ReadAllBytes(input), input);

        Assert.False(r.Success);
        Assert.Contains("include depth exceeded", r.Errors);
    }
}
