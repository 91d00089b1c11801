/*
 * Turns configuration bytes into a tree of CfgNode objects and back into bytes. Load checks the
 * first four bytes to choose a binary reader or a text path, where text is line-spliced,
 * preprocessed and then parsed, and it copies the tree, errors and warnings into a ConvertResult.
 * Render takes a successful result and writes it as binary, text or XML, passing any float
 * formatter through to the text and XML renderers. CFloat turns raw float bits into C-style %g
 * strings by expanding each float to its exact decimal digits.
 */
using System.Globalization;
using System.Numerics;

namespace JALLETOR.G;
public sealed class ConvertResult
{
    public bool Success;
    public bool WasBinarized;
    public CfgNode? Root;
    public readonly List<string> Errors = new();
    public readonly List<string> Warnings = new();
}
/// <summary>
/// The output form that CfgConvertService.Render writes.
/// </summary>
public enum OutputMode { Bin, Txt, Xml }
public static class CfgConvertService
{
    /// <summary>
    /// Input shorter than four bytes can never match the signature, so it always takes the text
    /// path.
    /// </summary>
    public static bool IsBinarized(byte[] data) =>
        data.Length >= 4 && data[0] == 0 && data[1] == (byte)'r' && data[2] == (byte)'a' && data[3] == (byte)'P';
    public static ConvertResult Load(byte[] data, string fileName)
    {
        var r = new ConvertResult();
        if (IsBinarized(data))
        {
            r.WasBinarized = true;
            var doc = RapReader.Read(data);
            r.Root = doc.Root;
            r.Errors.AddRange(doc.Errors);
            r.Warnings.AddRange(doc.Warnings);
            // Success needs both a non-fatal read and a root, so a successful load may still carry
            // errors.
            r.Success = !doc.Fatal && doc.Root != null;
        }
        else
        {
            var pp = new CppPreprocessor();
            var prep = pp.Process(CppParser.SpliceLines(data), fileName);
            // A null result from the preprocessor means text preprocessing failed; only the
            // preprocessor's errors are reported and parsing never runs.
            if (prep == null)
            {
                r.Errors.AddRange(pp.Errors);
                r.Success = false;
                return r;
            }
            r.Root = CppParser.Parse(prep, fileName, out var parser);
            r.Errors.AddRange(parser.Errors);
            r.Warnings.AddRange(parser.Warnings);
            // Success depends only on the parser producing a root, not on Errors being empty.
            r.Success = r.Root != null;
        }
        return r;
    }

    public static byte[]? Render(ConvertResult loaded, OutputMode mode,
        Func<uint, string>? txtFloatFormatter = null, Func<uint, string>? xmlFloatFormatter = null)
    {
        // A failed load or an unhandled OutputMode gives null rather than an empty array.
        if (!loaded.Success || loaded.Root == null) return null;
        switch (mode)
        {
            case OutputMode.Bin:
                return RapWriter.Write(loaded.Root);
            case OutputMode.Txt:
                return Latin1.GetBytes(TxtRenderer.Render(loaded.Root, txtFloatFormatter));
            case OutputMode.Xml:
                return Latin1.GetBytes(XmlRenderer.Render(loaded.Root, xmlFloatFormatter));
            default:
                return null;
        }
    }
}
/// <summary>
/// What a CfgNode stands for: a class with a body, a class declaration (`class X;`), a delete, an
/// array or a single value.
/// </summary>
public enum CfgKind { Class, Decl, Delete, Array, Value }
/// <summary>
/// Kind decides what the node is. For values, VType decides which field holds the data: 1 uses
/// FloatBits, 2 uses IntValue, 6 uses LongValue, and any other type uses Text, as the factories and
/// ToString show.
/// </summary>
public sealed class CfgNode
{
    public CfgKind Kind;
    public string Name = "";
    public byte VType;
    public int IntValue;
    public long LongValue;
    public uint FloatBits;
    public string Text = "";
    public readonly List<CfgNode> Children = new();
    public CfgNode? Parent;
    public string ParentName = "";
    public CfgNode? BaseClass;
    public uint BodyOffset;
    public uint Trail;
    public uint ListOffset;
    public CfgNode() { }
    public CfgNode(CfgKind kind, string name = "") { Kind = kind; Name = name; }
    /// <summary>
    /// Sets the child's Parent before appending it and returns the child, so a new node can be
    /// built and linked in one expression.
    /// </summary>
    public CfgNode Add(CfgNode child) { child.Parent = this; Children.Add(child); return child; }
    public static CfgNode NewValue(string name, byte vtype, string text) =>
        new CfgNode(CfgKind.Value, name) { VType = vtype, Text = text };
    public static CfgNode NewFloat(string name, uint bits) =>
        new CfgNode(CfgKind.Value, name) { VType = 1, FloatBits = bits };
    public static CfgNode NewInt(string name, int value) =>
        new CfgNode(CfgKind.Value, name) { VType = 2, IntValue = value };
    public static CfgNode NewLong(string name, long value) =>
        new CfgNode(CfgKind.Value, name) { VType = 6, LongValue = value };
    public override string ToString()
    {
        switch (Kind)
        {
            case CfgKind.Class:
                return "class " + Name + (ParentName.Length > 0 ? " : " + ParentName : "") + " (" + Children.Count + " children)";
            case CfgKind.Decl:
                return "class " + Name + "; (decl)";
            case CfgKind.Delete:
                return "delete " + Name + ";";
            case CfgKind.Array:
                return Name + "[] (" + Children.Count + " items)";
            default:
                switch (VType)
                {
                    case 1:
                        return Name + " = <float:" + FloatBits.ToString("X8") + ">";
                    case 2:
                        return Name + " = " + IntValue.ToString();
                    case 6:
                        return Name + " = " + LongValue.ToString();
                    default:
                        return Name + " = \"" + Text + "\"";
                }
        }
    }
}

public static class CFloat
{
    public const uint NaNSentinelPositive = 0x7FFFFFFFu;
    public const uint NaNSentinelNegative = 0xFFFFFFFFu;
    private static BigInteger[] BuildPow5(int max)
    {
        var a = new BigInteger[max + 1];
        a[0] = 1;
        for (int i = 1; i <= max; i++) a[i] = a[i - 1] * 5;
        return a;
    }
    /// <summary>
    /// The table reaches 5^160. FormatG needs at most 5^149, for subnormals, and 5^149 for normal
    /// floats with the smallest exponent.
    /// </summary>
    private static readonly BigInteger[] Pow5 = BuildPow5(160);
    public static bool IsNaN(uint bits) =>
        (bits & 0x7F800000u) == 0x7F800000u && (bits & 0x7FFFFFu) != 0;
    public static bool IsInfinity(uint bits) =>
        (bits & 0x7FFFFFFFu) == 0x7F800000u;
    public static bool IsNegative(uint bits) => (bits & 0x80000000u) != 0;
    public static float BitsToFloat(uint bits) => BitConverter.Int32BitsToSingle((int)bits);
    public static uint FloatToBits(float f) => (uint)BitConverter.SingleToInt32Bits(f);
    /// <summary>
    /// A float equals mant·2^-k, which is mant·5^k/10^k, so the decimal digits of mant·5^k are
    /// exact and the decimal point sits k places from their right. For example, 1.5 has bits
    /// 0x3FC00000, so mant is 12582912 and k is 23, which gives the digits "15" followed by 22
    /// zeros.
    /// </summary>
    public static string FormatG(uint bits, int precision)
    {
        if (IsNaN(bits))
        {
            // This one NaN bit pattern prints as "-nan(ind)"; every other NaN prints by its sign
            // alone.
            if (bits == 0xFFC00000u) return "-nan(ind)";
            return IsNegative(bits) ? "-nan" : "nan";
        }
        if (IsInfinity(bits)) return IsNegative(bits) ? "-inf" : "inf";
        bool neg = IsNegative(bits);
        int e = (int)(bits >> 23) & 0xFF;
        uint m = bits & 0x7FFFFFu;
        if (e == 0 && m == 0) return neg ? "-0" : "0";
        BigInteger mant;
        int k;
        // Subnormals have no implicit leading bit and a fixed scale, so the value is m·2^-149.
        if (e == 0) { mant = m; k = 149; }
        else
        {
            int E = e - 127;
            mant = (BigInteger)(0x800000u | m);
            int scl = E - 23;
            // When the scale is not negative the value is a whole number, so it is shifted left
            // and needs no power of five.
            if (scl >= 0) { mant <<= scl; k = 0; }
            else { k = -scl; }
        }
        if (k > 0) mant *= Pow5[k];
        string digits = mant.ToString(CultureInfo.InvariantCulture);
        // This is the decimal exponent of the leading digit. For 1.5 it is 24 - 23 - 1 = 0.
        int E10 = digits.Length - k - 1;
        string round;
        if (digits.Length > precision)
        {
            // Only the first dropped digit is checked, and 5 or more rounds the kept digits up.
            bool up = digits[precision] >= '5';
            var head = digits.Substring(0, precision).ToCharArray();
            if (up)
            {
                int i = head.Length - 1;
                while (i >= 0)
                {
                    if (head[i] == '9') { head[i] = '0'; i--; }
                    else { head[i]++; break; }
                }
                // A carry through all nines, such as 99999999|9 at precision 8, gives "1" before
                // eight zeros and raises the exponent by one.
                if (i < 0) { round = "1" + new string(head); E10++; }
                else round = new string(head);
            }
            else round = new string(head);
        }
        else round = digits;
        // Trailing zeros are dropped, so 1.5 ends up as "15" with a decimal point added later.
        round = round.TrimEnd('0');
        if (round.Length == 0) round = "0";
        string mag;
        // As in C's %g, scientific form is used when the exponent is below -4 or at least the
        // precision. For example, 0.00001 has E10 = -5.
        if (E10 < -4 || E10 >= precision)
        {
            string mant2 = round.Length > 1 ? round.Substring(0, 1) + "." + round.Substring(1) : round;
            // The exponent always has a sign and at least two digits, as in "1e-05".
            string expsign = E10 < 0 ? "-" + (-E10).ToString("D2", CultureInfo.InvariantCulture) : "+" + E10.ToString("D2", CultureInfo.InvariantCulture);
            mag = mant2 + "e" + expsign;
        }
        else
        {
            int intLen = E10 + 1;
            string intPart, fracPart;
            // Values below 1 get leading zeros after the point. For 0.001, E10 is -3, so intLen is
            // -2 and the result is "0.001".
            if (intLen <= 0)
            {
                intPart = "0";
                fracPart = new string('0', -intLen) + round;
            }
            else if (intLen >= round.Length)
            {
                // Large whole numbers with few significant digits are padded. For example, "12"
                // with E10 = 3 becomes "1200".
                intPart = round + new string('0', intLen - round.Length);
                fracPart = "";
            }
            else
            {
                intPart = round.Substring(0, intLen);
                fracPart = round.Substring(intLen);
            }
            fracPart = fracPart.TrimEnd('0');
            mag = fracPart.Length > 0 ? intPart + "." + fracPart : intPart;
        }
        return neg ? "-" + mag : mag;
    }
    /// <summary>
    /// Text output uses 8 significant digits and XML output uses 6.
    /// </summary>
    public static string FormatText(uint bits) => FormatG(bits, 8);
    public static string FormatXml(uint bits) => FormatG(bits, 6);
}
