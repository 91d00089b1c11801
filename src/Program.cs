/*
 * The command-line start: `CfgConvert -bin|-txt|-xml <input> <output>`. It loads the input through
 * CfgConvertService.Load, prints every error and warning to stderr, and writes the rendered bytes
 * only when both the load and the render succeed.
 */
namespace JALLETOR.G;

public static class Program
{
    public static int Main(string[] args)
    {
        OutputMode mode;
        switch (args.Length == 3 ? args[0] : "")
        {
            case "-bin": mode = OutputMode.Bin; break;
            case "-txt": mode = OutputMode.Txt; break;
            case "-xml": mode = OutputMode.Xml; break;
            default:
                Console.Error.WriteLine("usage: CfgConvert -bin|-txt|-xml <input> <output>");
                return 2;
        }
        var result = CfgConvertService.Load(File.ReadAllBytes(args[1]), args[1]);
        foreach (var e in result.Errors) Console.Error.WriteLine("error: " + e);
        foreach (var w in result.Warnings) Console.Error.WriteLine("warning: " + w);
        var bytes = CfgConvertService.Render(result, mode);
        if (bytes == null)
        {
            Console.Error.WriteLine("conversion of '" + args[1] + "' failed");
            return 1;
        }
        File.WriteAllBytes(args[2], bytes);
        return 0;
    }
}
