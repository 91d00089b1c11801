/*
 * Turns configuration bytes into a tree of CfgNode entries. The constructor first strips
 * backslash-newline splices; ParseRoot then descends through ParseList, ParseClass, ParseDelete
 * and ParseProperty, and arrays and scalars are split off to ParseArray and Classify. Every method
 * shares one byte cursor `i` over the spliced buffer and moves it forward. Base-class names are
 * resolved against the tree built so far, so a base must appear earlier in the input. Non-fatal
 * problems go to Errors or Warnings; a fatal one is recorded and then thrown as ParseError, which
 * the static Parse overloads turn into a null result.
 */
using System.Globalization;
using System.Text;
using System.Numerics;

namespace JALLETOR.G;

/// <summary>
/// One instance parses one buffer, once: the cursor and the Errors and Warnings lists are never
/// reset, so a second parse would start where the first one stopped.
/// </summary>
public sealed class CppParser
{
    /// <summary>
    /// Used only to unwind the recursive descent; the static Parse methods catch it, and any other
    /// exception type passes through them.
    /// </summary>
    private sealed class ParseError : Exception
    {
        public ParseError(string message) : base(message) { }
    }

    /// <summary>
    /// `d` holds the input after line splicing and `n` is its length; every bounds check in the
    /// parser compares against `n`, not the raw input length.
    /// </summary>
    private readonly byte[] d;
    private readonly int n;
    /// <summary>
    /// Shared read position; each parse method starts at `i` and leaves it just after what it
    /// consumed.
    /// </summary>
    private int i;
    private readonly string filename;
    /// <summary>
    /// When set, decimal integers are clamped to int32 by ClampInt32Literal, and inf/nan words and
    /// hex floats are not recognised, so such text falls through to a plain string value.
    /// </summary>
    private readonly bool _legacy2008;

    /// <summary>
    /// Can hold messages even when parsing succeeds, for example an unterminated block comment,
    /// which is recorded without stopping the parse.
    /// </summary>
    public readonly List<string> Errors = new();
    public readonly List<string> Warnings = new();

    /// <summary>
    /// Splicing runs before `n` is set, so the length and every later position refer to the spliced
    /// buffer.
    /// </summary>
    public CppParser(byte[] data, string fileName, bool legacy2008 = false)
    {
        _legacy2008 = legacy2008;
        d = SpliceLines(data);
        n = d.Length;
        filename = fileName;
    }

    /// <summary>
    /// ParseRoot starts at depth 0, and each nested class or array level adds one, so 64 levels are
    /// allowed and level 65 records the message and throws.
    /// </summary>
    internal const int MaxDepth = 64;
    internal const string DepthExceededMessage = "nesting depth exceeded (64)";

    // DoEscape translates `\<LF>` and `\<CRLF>` into nothing before the
    // tokenizer runs, so comments / strings / numbers can't see the
    // backslash. Match that by removing both bytes from the input.
    public static byte[] SpliceLines(byte[] data)
    {
        // A first pass only looks for a splice, so input without one is returned as the same array
        // with no copy.
        bool needsProcessing = false;
        for (int i = 0; i + 1 < data.Length; i++)
        {
            if (data[i] != '\\') continue;
            if (data[i + 1] == '\n' || (data[i + 1] == '\r' && i + 2 < data.Length && data[i + 2] == '\n'))
            {
                needsProcessing = true;
                break;
            }
        }
        if (!needsProcessing) return data;

        // Second pass copies every byte except the splice pairs, so `a\<CR><LF>b` becomes `ab`; a
        // backslash followed by a lone CR or any other byte is kept.
        var output = new MemoryStream(data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            if (b == '\\')
            {
                if (i + 1 < data.Length && data[i + 1] == '\n')
                {
                    i++;
                    continue;
                }
                if (i + 2 < data.Length && data[i + 1] == '\r' && data[i + 2] == '\n')
                {
                    i += 2;
                    continue;
                }
            }
            output.WriteByte(b);
        }
        return output.ToArray();
    }

    /// <summary>
    /// The parser is handed out even on failure, so the caller can read Errors and Warnings; the
    /// result is null only when a ParseError escapes.
    /// </summary>
    public static CfgNode? Parse(byte[] data, string fileName, out CppParser parser)
    {
        parser = new CppParser(data, fileName);
        try
        {
            return parser.ParseRoot();
        }
        catch (ParseError)
        {
            return null;
        }
    }

    /// <summary>
    /// Same as the overload above, but with the legacy number rules chosen by the caller.
    /// </summary>
    public static CfgNode? Parse(byte[] data, string fileName, bool legacy2008, out CppParser parser)
    {
        parser = new CppParser(data, fileName, legacy2008);
        try
        {
            return parser.ParseRoot();
        }
        catch (ParseError)
        {
            return null;
        }
    }

    private void Err(string msg) => Errors.Add(msg);
    /// <summary>
    /// Records the message and returns the exception, so call sites can write `throw Fail(...)` in
    /// one expression.
    /// </summary>
    private ParseError Fail(string msg)
    {
        Err(msg);
        return new ParseError(msg);
    }
    private void Warn(string msg) => Warnings.Add(msg);

    /// <summary>
    /// Called on entry to class, list and array parsing, so any recursion path hits the limit
    /// before the stack grows further.
    /// </summary>
    private void EnsureDepth(int depth)
    {
        if (depth <= MaxDepth) return;
        Err(DepthExceededMessage);
        throw new ParseError(DepthExceededMessage);
    }

    private static bool IsDigit(byte b) => b >= '0' && b <= '9';
    /// <summary>
    /// Clearing bit 0x20 folds ASCII lowercase onto uppercase, and the unsigned subtraction makes
    /// bytes below 'A' wrap to large values, so one compare checks both bounds: 'z' (0x7A) becomes
    /// 0x5A, and 0x5A minus 'A' is 25, which is below 26.
    /// </summary>
    private static bool IsAlpha(byte b) => (uint)((b & 0xDF) - 'A') < 26;
    private static bool IsAlnum(byte b) => IsAlpha(b) || IsDigit(b);
    private static bool IsNameChar(byte b) => IsAlnum(b) || b == '_';
    /// <summary>
    /// The same folding trick limited to six letters accepts a-f and A-F.
    /// </summary>
    private static bool IsHexDigit(byte b) => IsDigit(b) || (uint)((b & 0xDF) - 'A') < 6;

    /// <summary>
    /// Loops until a byte is neither whitespace nor the start of a comment, so runs of mixed
    /// comments and blanks are skipped in one call.
    /// </summary>
    private void SkipWs()
    {
        while (i < n)
        {
            byte c = d[i];
            if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f' || c == '\v')
            {
                i++;
                continue;
            }
            if (i + 1 < n && d[i] == '/' && d[i + 1] == '/')
            {
                // The newline itself is left in place and is skipped as whitespace on the next
                // pass; without a newline the cursor jumps to the end.
                int end = Latin1.IndexOf(d, (byte)'\n', i);
                i = end < 0 ? n : end;
                continue;
            }
            if (i + 1 < n && d[i] == '/' && d[i + 1] == '*')
            {
                int end = IndexOfPair(d, i + 2, (byte)'*', (byte)'/');
                // An unterminated block comment is recorded but not thrown, and the rest of the
                // input is treated as consumed.
                if (end < 0) { Err("unterminated comment"); i = n; }
                else i = end + 2;
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Returns the index of `a` in the first adjacent `a`,`b` pair at or after start, or -1.
    /// </summary>
    private static int IndexOfPair(byte[] data, int start, byte a, byte b)
    {
        for (int k = start; k + 1 < data.Length; k++)
        {
            if (data[k] == a && data[k + 1] == b) return k;
        }
        return -1;
    }

    /// <summary>
    /// Returns null without moving when the current byte can't start a name; digits are name bytes,
    /// so a name may begin with one.
    /// </summary>
    private string? ReadName()
    {
        if (i >= n || !IsNameChar(d[i])) return null;
        int start = i;
        while (i < n && IsNameChar(d[i])) i++;
        return Latin1.GetString(d, start, i);
    }

    private CfgNode ParseRoot()
    {
        var root = new CfgNode(CfgKind.Class, "");
        ParseList(root, 0);
        return root;
    }

    /// <summary>
    /// Returns at end of input or at a '}' it leaves unconsumed; the enclosing ParseClass decides
    /// whether that brace is required.
    /// </summary>
    private void ParseList(CfgNode parent, int depth)
    {
        EnsureDepth(depth);
        while (true)
        {
            SkipWs();
            if (i >= n) return;
            if (d[i] == '}') return;

            // Keywords are tested before properties, so `class` and `delete` followed by a
            // non-name byte can't be used as property names.
            if (StartsWithKeyword(i, "class"))
            {
                i += 5;
                ParseClass(parent, depth);
            }
            else if (StartsWithKeyword(i, "delete"))
            {
                i += 6;
                ParseDelete(parent);
            }
            else
            {
                ParseProperty(parent, depth);
            }
        }
    }

    /// <summary>
    /// Matches exact, case-sensitive bytes and rejects a following name byte, so `deleteMe = 1` is
    /// read as a property, not a delete.
    /// </summary>
    private bool StartsWithKeyword(int pos, string keyword)
    {
        if (pos + keyword.Length > n) return false;
        for (int k = 0; k < keyword.Length; k++)
            if (d[pos + k] != (byte)keyword[k]) return false;
        int after = pos + keyword.Length;
        // Reaching the end right after the keyword still counts as a match.
        if (after < n && IsNameChar(d[after])) return false;
        return true;
    }

    /// <summary>
    /// Handles `delete Name;`; with no name the entry gets an empty name.
    /// </summary>
    private void ParseDelete(CfgNode parent)
    {
        SkipWs();
        string name = ReadName() ?? "";
        SkipWs();
        if (i < n && d[i] == ';') i++;
        // An existing sibling of the same name, of any kind, blocks the delete entry and gives
        // only a warning.
        bool exists = false;
        foreach (var c in parent.Children) if (c.Name == name) { exists = true; break; }
        if (exists) Warn("Member already defined: " + name);
        else parent.Add(new CfgNode(CfgKind.Delete, name));
        // consume further trailing `;`s
        int save;
        // Eats any number of further ';', each optionally preceded by whitespace; on the first
        // non-';' the cursor is put back to just after the last one.
        do
        {
            save = i;
            SkipWs();
            if (i < n && d[i] == ';') i++;
            else { i = save; break; }
        } while (true);
    }

    /// <summary>
    /// Resolves a base-class name by walking outward from the current scope through its enclosing
    /// scopes; in each one the direct children are checked first, then the members inherited
    /// through that scope's own base chain.
    /// </summary>
    private CfgNode? FindBase(CfgNode parent, string name)
    {
        for (var scope = parent; scope != null; scope = scope.Parent)
        {
            foreach (var c in scope.Children)
            {
                if (c.Name != name) continue;
                if (c.Kind == CfgKind.Class || c.Kind == CfgKind.Decl) return c;
            }
            // Each scope gets a fresh visited set, so a cycle in one scope's base chain does not
            // hide bases found through another scope.
            var inherited = FindInheritedMember(scope, name, new HashSet<CfgNode>());
            if (inherited != null) return inherited;
        }
        return null;
    }

    /// <summary>
    /// Follows one scope's base chain, returning the first class or declaration with the given
    /// name; the visited set stops the walk when a base repeats.
    /// </summary>
    private CfgNode? FindInheritedMember(CfgNode scope, string name, HashSet<CfgNode> visited)
    {
        var baseScope = scope.BaseClass;
        // When no base node is stored but a base name is, the base is looked up from the enclosing
        // scope of `scope`, not from inside it.
        if (baseScope == null && scope.ParentName.Length > 0)
            baseScope = FindClassInScope(scope.Parent, scope.ParentName, new HashSet<CfgNode>());
        if (baseScope == null || !visited.Add(baseScope)) return null;
        foreach (var c in baseScope.Children)
        {
            if (c.Name != name) continue;
            if (c.Kind == CfgKind.Class || c.Kind == CfgKind.Decl) return c;
        }
        return FindInheritedMember(baseScope, name, visited);
    }

    /// <summary>
    /// Same search as FindBase, but the visited set is passed through, so nested lookups triggered
    /// from FindInheritedMember share cycle detection.
    /// </summary>
    private CfgNode? FindClassInScope(CfgNode? scope, string name, HashSet<CfgNode> visited)
    {
        for (var s = scope; s != null; s = s.Parent)
        {
            foreach (var c in s.Children)
            {
                if (c.Name != name) continue;
                if (c.Kind == CfgKind.Class || c.Kind == CfgKind.Decl) return c;
            }
            var inherited = FindInheritedMember(s, name, visited);
            if (inherited != null) return inherited;
        }
        return null;
    }

    /// <summary>
    /// Parses `Name [: Base]` followed by `{ body }` or `;`; the keyword has already been consumed
    /// by ParseList.
    /// </summary>
    private void ParseClass(CfgNode parent, int depth)
    {
        EnsureDepth(depth);
        SkipWs();
        string? name = ReadName();
        if (name == null) { Err("class name expected"); throw new ParseError("class name expected"); }

        SkipWs();
        string parentName = "";
        // Without ':', parentName stays empty and no base is resolved; `: ` followed by no name
        // also leaves it empty.
        if (i < n && d[i] == ':')
        {
            i++;
            SkipWs();
            parentName = ReadName() ?? "";
        }

        SkipWs();
        bool decl = false;
        // The ';' of a declaration is not consumed here; the trailing loop at the end takes it.
        if (i < n && d[i] == ';') decl = true;
        else if (i < n && d[i] == '{') i++;
        else { Err("expected { or ; after class " + name); throw new ParseError("expected brace"); }

        // The duplicate check only looks at direct siblings; a duplicate is still checked for a
        // valid base and still has its body parsed.
        bool exists = false;
        foreach (var c in parent.Children) if (c.Name == name) { exists = true; break; }
        if (exists) Warn("Member already defined: " + name);

        CfgNode? baseClass = null;
        if (parentName.Length > 0)
        {
            // The class being parsed is not in the tree yet, so its own name can resolve only to
            // an earlier definition.
            baseClass = FindBase(parent, parentName);
            if (baseClass == null) { Err("Undefined base class '" + parentName + "'"); throw new ParseError("undefined base"); }
        }

        CfgNode? target = null;
        if (!exists)
        {
            target = new CfgNode(decl ? CfgKind.Decl : CfgKind.Class, name);
            target.ParentName = parentName;
            target.BaseClass = baseClass;
            parent.Add(target);
        }

        if (!decl)
        {
            // For a duplicate the body goes into a detached node, so the input is still consumed
            // and its syntax checked, but its contents are not kept. Its Parent is set so bases in
            // outer scopes still resolve inside it.
            var classNode = target ?? new CfgNode(CfgKind.Class, name) { Parent = parent };
            classNode.ParentName = parentName;
            classNode.BaseClass = baseClass;
            ParseList(classNode, depth + 1);
            // ParseList stops at '}' or at end of input; only the brace case is valid here.
            if (i < n && d[i] == '}') i++;
            else { Err("expected }"); throw new ParseError("expected }"); }
        }
        // trailing `;`s
        int save;
        do { save = i; SkipWs(); if (i < n && d[i] == ';') i++; else { i = save; break; } } while (true);
    }

    /// <summary>
    /// Parses `name = value` or `name[] = { ... }`; the caller has already skipped leading
    /// whitespace, so the name starts at the cursor.
    /// </summary>
    private void ParseProperty(CfgNode parent, int depth)
    {
        string? name = ReadName();
        if (name == null)
        {
            Err("name expected at " + i.ToString(CultureInfo.InvariantCulture));
            throw new ParseError("name expected");
        }
        // optional []
        bool isArray = false;
        // The '[' must follow the name directly and ']' must follow '[' directly; `name [] =` or
        // `name[ ] =` ends in an error.
        if (i < n && d[i] == '[')
        {
            i++;
            if (i < n && d[i] == ']') { i++; isArray = true; }
            else { Err("expected ]"); throw new ParseError("expected ]"); }
        }

        SkipWs();
        if (i >= n || d[i] != '=') { Err("expected = after " + name); throw new ParseError("expected ="); }
        i++;

        CfgNode node = isArray ? ParseArray(name, depth) : ParseScalar(name);
        // The value is parsed before the duplicate check, so the input is consumed either way; the
        // first definition is kept.
        bool exists = false;
        foreach (var c in parent.Children) if (c.Name == name) { exists = true; break; }
        if (exists) Warn("Member already defined: " + name);
        else parent.Add(node);

        // The ';' is optional: if it is absent the cursor returns to the end of the value, and
        // ParseList carries on from there.
        int save = i;
        SkipWs();
        if (i < n && d[i] == ';') { i++; return; }
        i = save;
    }

    /// <summary>
    /// A quoted value becomes a string node; otherwise the raw text runs up to ';', CR, LF or '}',
    /// so `  12 ;` yields text `12` and an int node.
    /// </summary>
    private CfgNode ParseScalar(string name)
    {
        SkipWs();
        if (i < n && d[i] == '"')
        {
            string s = ParseStringSequence();
            return CfgNode.NewValue(name, 0, s);
        }
        int start = i;
        // Allowing int64 here means a scalar such as 3000000000 keeps its exact value as a long
        // node, unlike the same text inside an array.
        while (i < n && d[i] != ';' && d[i] != '\r' && d[i] != '\n' && d[i] != '}')
            i++;
        string text = TrimSpaceTab(Latin1.GetString(d, start, i));
        var node = Classify(text, allowInt64: true);
        node.Name = name;
        return node;
    }

    /// <summary>
    /// Only spaces and tabs are trimmed; other whitespace such as form feed stays part of the
    /// value.
    /// </summary>
    private static string TrimSpaceTab(string s)
    {
        int start = 0, end = s.Length;
        while (start < end && (s[start] == ' ' || s[start] == '\t')) start++;
        while (end > start && (s[end - 1] == ' ' || s[end - 1] == '\t')) end--;
        // Returns the same instance when there is nothing to trim, avoiding a new string.
        if (start == 0 && end == s.Length) return s;
        return s.Substring(start, end - start);
    }

    /// <summary>
    /// Elements are nested arrays, strings or raw text up to ',', '}', CR or LF; raw text is
    /// classified without int64, so integers outside int32 become floats.
    /// </summary>
    private CfgNode ParseArray(string name, int depth)
    {
        EnsureDepth(depth);
        SkipWs();
        if (i >= n || d[i] != '{') { throw Fail("expected { for array " + name); }
        i++;
        var arr = new CfgNode(CfgKind.Array, name);
        while (true)
        {
            SkipWs();
            if (i >= n) { Err("eof in array"); throw new ParseError("eof in array"); }
            if (d[i] == '}') { i++; return arr; }
            // The nested call is one level deeper, so deep `{{{...}}}` nesting counts toward
            // MaxDepth.
            if (d[i] == '{')
            {
                arr.Children.Add(ParseNestedArray(depth + 1));
            }
            else if (d[i] == '"')
            {
                string s = ParseStringSequence();
                arr.Children.Add(CfgNode.NewValue("", 0, s));
            }
            else
            {
                // Empty raw text classifies as a string, so `{1,,2}` yields three elements with an
                // empty string in the middle.
                int start = i;
                while (i < n && d[i] != ',' && d[i] != '}' && d[i] != '\r' && d[i] != '\n')
                    i++;
                string text = TrimSpaceTab(Latin1.GetString(d, start, i));
                var child = Classify(text, allowInt64: false);
                arr.Children.Add(child);
            }
            SkipWs();
            // A comma loops back; because the loop first checks for '}', a trailing comma such as
            // `{1,2,}` is accepted.
            if (i < n && d[i] == ',') { i++; continue; }
            break;
        }
        // Reached only when an element is followed by neither ',' nor '}'.
        if (i < n && d[i] == '}') i++;
        else { Err("expected , or } in array"); throw new ParseError("bad array"); }
        return arr;
    }

    /// <summary>
    /// Same element rules as ParseArray but yields an unnamed array node; the caller has left the
    /// cursor on the '{'.
    /// </summary>
    private CfgNode ParseNestedArray(int depth)
    {
        EnsureDepth(depth);
        if (d[i] != '{') throw Fail("expected {");
        i++;
        var arr = new CfgNode(CfgKind.Array, "");
        while (true)
        {
            SkipWs();
            if (i >= n) throw Fail("eof in nested array");
            if (d[i] == '}') { i++; return arr; }
            if (d[i] == '{') arr.Children.Add(ParseNestedArray(depth + 1));
            else if (d[i] == '"')
            {
                string s = ParseStringSequence();
                arr.Children.Add(CfgNode.NewValue("", 0, s));
            }
            else
            {
                int start = i;
                while (i < n && d[i] != ',' && d[i] != '}' && d[i] != '\r' && d[i] != '\n')
                    i++;
                string text = TrimSpaceTab(Latin1.GetString(d, start, i));
                arr.Children.Add(Classify(text, allowInt64: false));
            }
            SkipWs();
            if (i < n && d[i] == ',') { i++; continue; }
            break;
        }
        if (i < n && d[i] == '}') i++; else throw Fail("bad nested array");
        return arr;
    }

    /// <summary>
    /// Reads one quoted string and then any continuations joined by a backslash, so `"a" \n "b"`
    /// gives a, a newline, then b.
    /// </summary>
    private string ParseStringSequence()
    {
        if (d[i] != '"') throw Fail("expected quote");
        i++;
        var buf = new StringBuilder();
        while (true)
        {
            if (!ReadStringContent(buf))
            {
                Err("unterminated string");
                throw new ParseError("unterminated string");
            }
            int save = i;
            SkipWs();
            // After SkipWs, a backslash means another piece follows; if anything else is there,
            // the cursor returns to just after the closing quote.
            if (i < n && d[i] == '\\')
            {
                i++;
                if (i >= n) { Err("unexpected end of file after '\\'"); throw new ParseError("bad escape"); }
                // The byte after the backslash and the first non-whitespace byte after it are
                // consumed as the newline and the opening quote.
                i++; // newline
                buf.Append('\n');
                SkipWs();
                if (i >= n) { Err("unexpected end of file after escape"); throw new ParseError("bad escape"); }
                i++; // opening quote
                continue;
            }
            i = save;
            break;
        }
        return buf.ToString();
    }

    // Copies string content byte-for-byte (source is already Latin-1 bytes),
    // collapses "" -> ", drops CR, warns on bare newline. Does NOT consume
    // the opening `"`.
    private bool ReadStringContent(StringBuilder buf)
    {
        // Returns false when the input ends before a closing quote; with content `say ""hi"""` the
        // buffer gets `say "hi"`.
        while (i < n)
        {
            byte c = d[i];
            if (c == '"')
            {
                // A doubled quote is one literal quote and does not end the string.
                if (i + 1 < n && d[i + 1] == '"')
                {
                    buf.Append('"');
                    i += 2;
                    continue;
                }
                i++; // consume closing
                return true;
            }
            // CR is dropped, so CRLF inside a string ends up as a lone newline.
            if (c == '\r') { i++; continue; }
            if (c == '\n')
            {
                Warn("End of line encountered in string");
                buf.Append('\n');
                i++;
                continue;
            }
            buf.Append((char)c);
            i++;
        }
        return false;
    }

    /// <summary>
    /// An optional sign followed by at least one digit and nothing else: `-0` matches, `+` alone or
    /// `1.0` does not.
    /// </summary>
    private static bool IsIntLiteral(string s)
    {
        int k = 0;
        if (k < s.Length && (s[k] == '+' || s[k] == '-')) k++;
        if (k >= s.Length) return false;
        for (; k < s.Length; k++)
            if (s[k] < '0' || s[k] > '9') return false;
        return true;
    }

    /// <summary>
    /// No sign is allowed and at least one hex digit must follow `0x`; a length limit is applied
    /// only later, in Classify.
    /// </summary>
    private static bool IsHexLiteral(string s)
    {
        if (s.Length < 3) return false;
        if (s[0] != '0' || (s[1] != 'x' && s[1] != 'X')) return false;
        for (int k = 2; k < s.Length; k++) if (!IsHexDigit((byte)s[k])) return false;
        return true;
    }

    // Accepts inf/infinity/nan/nan(...) so .cfg files written with "nan" round-trip.
    private static bool IsSpecialLiteral(string s)
    {
        // Letters are lowercased first, so `-Infinity` and `NaN(Q_1)` both match; inside
        // `nan(...)` only digits, letters and underscores are allowed.
        int k = 0;
        if (k < s.Length && (s[k] == '+' || s[k] == '-')) k++;
        if (s.Length - k <= 0) return false;
        var rest = s.Substring(k).ToLowerInvariant();
        if (rest is "inf" or "infinity") return true;
        if (rest == "nan") return true;
        if (rest.StartsWith("nan(", StringComparison.Ordinal) && rest.EndsWith(")", StringComparison.Ordinal))
        {
            for (int j = 4; j < rest.Length - 1; j++)
            {
                char ch = rest[j];
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'z') || ch == '_') continue;
                return false;
            }
            return true;
        }
        return false;
    }

    // Hex float 0x<hex>[.<hex>] [pP[+-]<dec>]. Underscore separators are
    // not accepted.
    private static bool TryParseHexFloat(string s, out double value)
    {
        // The local `i` and `n` shadow the cursor fields; this static method works only on the
        // string it is given.
        value = 0.0;
        int i = 0, n = s.Length;
        bool neg = false;
        if (i < n && (s[i] == '+' || s[i] == '-')) { neg = s[i] == '-'; i++; }
        if (i + 1 >= n || s[i] != '0' || (s[i + 1] != 'x' && s[i + 1] != 'X')) return false;
        i += 2;
        var mant = new StringBuilder();
        int intDigits = 0;
        while (i < n && IsHexDigit((byte)s[i])) { mant.Append(s[i]); intDigits++; i++; }
        int fracDigits = 0;
        if (i < n && s[i] == '.')
        {
            i++;
            while (i < n && IsHexDigit((byte)s[i])) { mant.Append(s[i]); fracDigits++; i++; }
        }
        // `0x.` or `0xp3` has no mantissa digit and is rejected.
        if (intDigits + fracDigits == 0) return false;
        long exp = 0;
        if (i < n && (s[i] == 'p' || s[i] == 'P'))
        {
            i++;
            int sign = 1;
            if (i < n && (s[i] == '+' || s[i] == '-')) { if (s[i] == '-') sign = -1; i++; }
            int expStart = i;
            while (i < n && IsDigit((byte)s[i])) { i++; }
            if (i == expStart) return false;
            // An exponent too large for long is replaced by a huge value, so the result saturates
            // to infinity or zero instead of failing.
            if (!long.TryParse(s[expStart..i], NumberStyles.None, CultureInfo.InvariantCulture, out long ev)) ev = long.MaxValue / 2;
            exp = sign * ev;
        }
        // Any leftover character rejects the whole literal, so `0x1g` is not a hex float.
        if (i != n) return false;

        // Truncating to 53-bit precision before rounding double-rounds: RNE
        // around a "below M+2^-54" value would tie at M+2^-53 and round to
        // even. Pass the full mantissa then scale.
        BigInteger M = BigInteger.Zero;
        // All digits, integer and fraction, are packed into one integer; each fraction digit is
        // then undone by subtracting 4 from the exponent.
        for (int k = 0; k < mant.Length; k++) M = (M << 4) | HexVal(mant[k]);
        if (M.IsZero) { value = neg ? -0.0 : 0.0; return true; }
        // For `0x1.8p1`, M is 0x18 = 24, fracDigits is 1 and exp is 1, so the value is 24 ×
        // 2^(1−4) = 3.
        double val = BigIntegerToDoubleScaled(M, exp - 4L * fracDigits);
        value = neg ? -val : val;
        return true;
    }

    /// <summary>
    /// Expects a hex digit that has already been checked; any other character falls through to the
    /// uppercase formula.
    /// </summary>
    private static int HexVal(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        return c - 'A' + 10;
    }

    // Rounds the mantissa to 53 bits (round-nearest-ties-to-even) before
    // converting, then applies the binary exponent.
    private static double BigIntegerToDoubleScaled(BigInteger mant, long e2)
    {
        // `excess` is how many low bits don't fit in a 53-bit significand; when it is positive
        // they are rounded away and added to the exponent.
        int excess = (int)mant.GetBitLength() - 53;
        if (excess > 0)
        {
            var dropped = mant & ((BigInteger.One << excess) - BigInteger.One);
            mant >>= excess;
            var halfway = BigInteger.One << (excess - 1);
            // Round-to-nearest-even: with excess 2 the halfway point is binary 10, so dropped bits
            // 11 round up, 01 round down, and 10 round up only when the kept part is odd.
            if (dropped > halfway || (dropped == halfway && !mant.IsEven))
                mant += BigInteger.One;
            e2 += excess;
        }
        // Exponents far outside the double range saturate to Inf or 0.
        double dv = (double)mant;
        // After rounding the mantissa is below 2^54, so an exponent past ±4000 is far outside the
        // double range in either direction.
        if (e2 > 4000) return double.PositiveInfinity;
        if (e2 < -4000) return 0.0;
        return Math.ScaleB(dv, (int)e2);
    }

    // Dec float: [+-]? digits [. digits?] [eE [+-]? digits]. At least one
    // digit is required before or after the `.`.
    private static bool IsDecFloatLiteral(string s)
    {
        // Examples: `.5`, `5.` and `1e-3` match; `.`, `1e` and `1.5f` do not.
        int i = 0, n = s.Length;
        if (i < n && (s[i] == '+' || s[i] == '-')) i++;
        int intStart = i;
        while (i < n && s[i] >= '0' && s[i] <= '9') i++;
        int intDigits = i - intStart;
        int fracDigits = 0;
        if (i < n && s[i] == '.')
        {
            i++;
            int fs = i;
            while (i < n && s[i] >= '0' && s[i] <= '9') i++;
            fracDigits = i - fs;
        }
        if (intDigits + fracDigits == 0) return false;
        if (i < n && (s[i] == 'e' || s[i] == 'E'))
        {
            i++;
            if (i < n && (s[i] == '+' || s[i] == '-')) i++;
            int es = i;
            while (i < n && s[i] >= '0' && s[i] <= '9') i++;
            if (i == es) return false;
        }
        return i == n;
    }

    /// <summary>
    /// Narrows the double to float and passes it to CFloat.FloatToBits; float nodes store the uint
    /// that comes back.
    /// </summary>
    private static uint ToFloatBits(double value) => CFloat.FloatToBits((float)value);

    // Skips the sign and leading zeros; more than 10 remaining digits
    // saturates, otherwise the value is clamped to the int32 range.
    private static int ClampInt32Literal(string text)
    {
        // Traced: `-00000000002147483649` skips its zeros to 10 digits, gives −2147483649 and
        // clamps to int.MinValue; `00000000000005` becomes 5 instead of saturating.
        int i = 0;
        bool neg = false;
        if (i < text.Length && (text[i] == '+' || text[i] == '-'))
        {
            neg = text[i] == '-';
            i++;
        }
        while (i < text.Length - 1 && text[i] == '0') i++;
        // The zero-skipping loop stops one short of the end, so `000` keeps a final `0` and still
        // parses as 0.
        if (text.Length - i > 10)
            return neg ? int.MinValue : int.MaxValue;
        long val = 0;
        for (; i < text.Length; i++) val = val * 10 + (text[i] - '0');
        if (neg) val = -val;
        if (val < int.MinValue) return int.MinValue;
        if (val > int.MaxValue) return int.MaxValue;
        return (int)val;
    }

    /// <summary>
    /// Tests are tried in order — decimal int, hex int, inf/nan, hex float, decimal float — and the
    /// first match wins; text matching none is kept as a string value.
    /// </summary>
    private CfgNode Classify(string text, bool allowInt64)
    {
        if (IsIntLiteral(text))
        {
            if (_legacy2008)
            {
                // Legacy DJGPP's strtol saturates at int32; route the
                // overflow through ClampInt32Literal so leading-zero padding
                // doesn't break the sentinel check.
                return CfgNode.NewInt("", ClampInt32Literal(text));
            }
            // A literal fits in long up to 19 digits; past that it takes the double path below.
            if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long lv))
            {
                if (lv >= int.MinValue && lv <= int.MaxValue) return CfgNode.NewInt("", (int)lv);
                // Example: `3000000000` becomes a long node in a scalar, but in an array it is
                // narrowed to float.
                return allowInt64 ? CfgNode.NewLong("", lv) : CfgNode.NewFloat("", ToFloatBits(lv));
            }
            // Failure here maps to infinity, with the sign taken from a leading '-'.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
                dv = text.Length > 0 && text[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
            return CfgNode.NewFloat("", ToFloatBits(dv));
        }
        // Hex ints are handled the same way in both modes and are checked before hex floats, so
        // `0x10` is the int 16.
        if (IsHexLiteral(text))
        {
            uint u = 0;
            // Shifting keeps only the low 32 bits, so `0x1FFFFFFFF` keeps its last eight digits
            // and becomes −1 as an int.
            for (int j = 2; j < text.Length; j++) u = (u << 4) + (uint)HexVal(text[j]);
            int iv = unchecked((int)u);
            return CfgNode.NewInt("", iv);
        }
        // Legacy mode skips this branch, so `nan` or `inf` in legacy input stays a string value.
        if (!_legacy2008 && IsSpecialLiteral(text))
        {
            bool neg = text.Length > 0 && text[0] == '-';
            // In IEEE single precision 0x7F800000 and 0xFF800000 are +inf and −inf; the patterns
            // with an all-ones exponent and a full mantissa are NaNs, signed by a leading minus.
            if (text.ToLowerInvariant().IndexOf("nan", StringComparison.Ordinal) >= 0)
                return CfgNode.NewFloat("", neg ? CFloat.NaNSentinelNegative : CFloat.NaNSentinelPositive);
            return CfgNode.NewFloat("", neg ? 0xFF800000u : 0x7F800000u);
        }
        // Reached only by hex text with a '.', a 'p' exponent or a sign, since plain `0x...`
        // digits were taken as an int above.
        if (!_legacy2008 && TryParseHexFloat(text, out double hv))
            return CfgNode.NewFloat("", ToFloatBits(hv));
        // Decimal floats go through double, then narrow to float, so `0.1` is stored with float
        // precision.
        if (IsDecFloatLiteral(text))
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
                dv = text.Length > 0 && text[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
            return CfgNode.NewFloat("", ToFloatBits(dv));
        }
        // Anything unmatched, such as `abc` or `1.2.3`, keeps its trimmed raw text as a string
        // value.
        return CfgNode.NewValue("", 0, text);
    }
}
