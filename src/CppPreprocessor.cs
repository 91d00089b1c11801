/*
 * Turns a config source into plain text by walking it line by line: lines starting with '#' go to
 * the directive handler, and other lines are macro-expanded and copied out only while every
 * enclosing conditional is active. Macros, the conditional stack, the current file name, the
 * include depth and the expansion counters live in instance fields that all recursion shares. An
 * #include therefore re-enters the same line loop on the included bytes and writes into the same
 * output list. Problems are collected in Errors rather than thrown, and Process returns null
 * whenever Errors holds anything. Process resets only the expansion counters and flags, so macros
 * and Errors carry over when one instance handles several files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JALLETOR.G;

// Rough C/C++ preprocessor sufficient for CfgConvert-style .cpp sources.

public sealed class CppPreprocessor
{
    /// <summary>
    /// Collects messages from directives, includes and expansion; nothing in this class clears it,
    /// so any entry makes every later Process call on this instance return null.
    /// </summary>
    public readonly List<string> Errors = new();

    /// <summary>
    /// Cap of 32 MiB (33,554,432 bytes) on an included file's length, checked before the file is
    /// read.
    /// </summary>
    private const int MaxIncludeFileBytes = 32 * 1024 * 1024;

    /// <summary>
    /// One #define: for a function-like macro Params holds the parameter names in order and Body
    /// gets them substituted per call; for an object-like macro Params stays empty and Body is
    /// rescanned as is.
    /// </summary>
    private sealed class Macro
    {
        public List<string> Params = new();
        public string Body = "";
        public bool FunctionLike;
    }

    /// <summary>
    /// State of one open #ifdef/#ifndef: ParentActive is whether the enclosing lines were live when
    /// it opened, Active whether its current branch emits, Taken whether a branch has already
    /// emitted so #else stays off, and SawElse rejects a second #else.
    /// </summary>
    private sealed class CondFrame
    {
        public bool ParentActive;
        public bool Active;
        public bool Taken;
        public bool SawElse;
    }

    /// <summary>
    /// Defined macros by exact, case-sensitive name; a later #define of the same name replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, Macro> macros = new(StringComparer.Ordinal);
    /// <summary>
    /// Stack of open conditionals shared across includes; a line is live only when every frame is
    /// Active.
    /// </summary>
    private readonly List<CondFrame> conds = new();
    /// <summary>
    /// Path of the file being read, used for __FILE__ and swapped in and out around each include.
    /// </summary>
    private string fileName = "";
    /// <summary>
    /// Current include nesting, incremented on entry to ProcessInto and restored on exit.
    /// </summary>
    private int depth;

    // Expansion limits. Mirrors CfgConvertC's MAX_EXPANSION_DEPTH/COUNT/CHARS.
    private const int MaxExpansionDepth = 32;
    /// <summary>
    /// Total macro replacements allowed across one Process call; expansionCount is reset only
    /// there.
    /// </summary>
    private const int MaxExpansionCount = 1_000_000;
    /// <summary>
    /// Ceiling on replacement characters for one source line, because Expand resets expandedChars
    /// before each line.
    /// </summary>
    private const int MaxExpansionOutputChars = 1_000_000;

    private int expansionCount;
    private int expandedChars;
    /// <summary>
    /// Once set, expansion is skipped for the rest of the Process call, and only the first overrun
    /// adds an error.
    /// </summary>
    private bool expansionBudgetExceeded;
    /// <summary>
    /// Keeps the depth error to one message per Process call; unlike the budget flag it does not
    /// stop later lines from expanding.
    /// </summary>
    private bool expansionDepthExceeded;

    /// <summary>
    /// Strips a UTF-8 BOM, preprocesses the bytes and returns the output, or null if Errors is
    /// non-empty, including errors left from an earlier call on this instance.
    /// </summary>
    public byte[]? Process(byte[] data, string sourcePath)
    {
        // Each top-level Process call gets a fresh expansion budget so one
        // project file can expand a lot without tripping a previous run.
        expansionCount = 0;
        expandedChars = 0;
        expansionBudgetExceeded = false;
        expansionDepthExceeded = false;

        // Included files append into this same list, so the initial size is only a starting
        // capacity.
        var output = new List<byte>(data.Length + 64);
        ProcessInto(data, sourcePath, output);
        // On preprocessor errors report failure (matching CfgConvertC, which exits
        // non-zero) so the caller does not write a partially preprocessed file.
        if (Errors.Count != 0)
            return null;
        return output.ToArray();
    }

    /// <summary>
    /// Processes one file's bytes into output and recurses through Include for nested files. The
    /// check lets the top-level file plus up to 32 nested includes run; the next level records an
    /// error and emits nothing.
    /// </summary>
    private void ProcessInto(byte[] data, string sourcePath, List<byte> output)
    {
        // Mirrors CfgConvertC's MAX_EXPANSION_DEPTH guard on #include nesting:
        // a self-including file would otherwise recurse without bound.
        if (depth > MaxExpansionDepth)
        {
            Errors.Add("include depth exceeded");
            return;
        }
        depth++;
        // Conditionals should not span files; keep the global stack but
        // restore fileName afterwards.
        string saveFile = fileName; fileName = sourcePath;
        // record the conds depth to detect an unbalanced file
        int condBase = conds.Count;

        // Drop a UTF-8 BOM here, so the top-level file and each included one see a directive on
        // their first line.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            byte[] nd = new byte[data.Length - 3];
            Buffer.BlockCopy(data, 3, nd, 0, nd.Length);
            data = nd;
        }

        // Lines are split on '\n' only. Empty input runs the loop once with an empty line and
        // emits nothing.
        int pos = 0;
        int total = data.Length;
        while (pos <= total)
        {
            // explicit stop: final empty line
            if (pos == total && total > 0 && data[total - 1] == (byte)'\n') break;
            int lineStart = pos;
            int lineEnd = pos;
            while (lineEnd < total && data[lineEnd] != (byte)'\n') lineEnd++;
            // nextStart skips the '\n'; on a last line without one it equals lineEnd, which ends
            // the loop below.
            int nextStart = lineEnd < total ? lineEnd + 1 : lineEnd;
            int contentEnd = lineEnd;
            // Trims a trailing '\r' so CRLF lines expand the same as LF lines; the '\r' is still
            // written back with the line ending below.
            if (contentEnd > lineStart && data[contentEnd - 1] == (byte)'\r') contentEnd--;

            // determine directive
            int i = lineStart;
            while (i < contentEnd && (data[i] == (byte)' ' || data[i] == (byte)'\t')) i++;
            // Use the active state BEFORE this line's directive (matching CfgConvertC):
            // #else/#endif must run even while nested in an inactive branch.
            bool firstActive = CurrentActive();
            // Only '#' after optional spaces or tabs makes a directive; directives are handled
            // even inside inactive branches, and HandleDirective decides what an inactive one may
            // still do.
            bool isDirective = i < contentEnd && data[i] == (byte)'#';
            if (isDirective)
            {
                HandleDirective(data, i + 1, contentEnd, sourcePath, output);
            }
            else if (firstActive)
            {
                // Bytes map to chars one to one, so unexpanded text passes through Expand and
                // GetBytes unchanged byte for byte.
                string line = Latin1.GetString(data, lineStart, contentEnd);
                string expanded = Expand(line);
                output.AddRange(Latin1.GetBytes(expanded));
            }
            // newline (only if the line actually had one)
            if (lineEnd < total)
            {
                // Preserve actively emitted lines and active directive newlines.
                if (firstActive || isDirective)
                {
                    // A directive line contributes only its line ending. A non-directive line in
                    // an inactive branch contributes nothing, so it vanishes together with its
                    // newline.
                    for (int k = contentEnd; k < nextStart; k++) output.Add(data[k]);
                }
            }
            pos = nextStart;
            if (pos >= total) break;
        }

        // check unterminated conds within this file
        if (conds.Count != condBase)
        {
            // One error covers any number of frames this file left open, or closed for its
            // includer with an #endif; the latter leaves fewer frames, with nothing to drop.
            Errors.Add("unterminated conditional directive");
            if (conds.Count > condBase) conds.RemoveRange(condBase, conds.Count - condBase); // don't leak into caller
        }
        // Restored even after errors, so __FILE__ in the including file names that file again.
        fileName = saveFile;
        depth--;
    }

    /// <summary>
    /// With no frames open this returns true; it walks the whole stack on each call.
    /// </summary>
    bool CurrentActive()
    {
        for (int i = 0; i < conds.Count; i++)
            if (!conds[i].Active) return false;
        return true;
    }

    /// <summary>
    /// Parses '#name rest' and dispatches. define, undef and include act only in live regions,
    /// while ifdef/ifndef always push a frame and else/endif always adjust one, so nesting stays
    /// balanced inside skipped branches. A bare '#' or an unknown name reaches the default case and
    /// records an error, even in an inactive branch.
    /// </summary>
    void HandleDirective(byte[] data, int start, int end, string sourcePath, List<byte> output)
    {
        int p = start;
        while (p < end && (data[p] == (byte)' ' || data[p] == (byte)'\t')) p++;
        int nameStart = p;
        // directive names are alphabetic only; a bare '#' or '#1' has no name
        while (p < end && char.IsAsciiLetter((char)data[p])) p++;
        string name = Latin1.GetString(data, nameStart, p);
        while (p < end && (data[p] == (byte)' ' || data[p] == (byte)'\t')) p++;
        // rest still carries any trailing comment; each handler parses it itself.
        string rest = Latin1.GetString(data, p, end);

        bool active = CurrentActive();
        switch (name)
        {
            case "define":
                if (active) Define(rest);
                break;
            case "undef":
                // #undef of an unknown or empty name does nothing.
                if (active) macros.Remove(FirstToken(rest));
                break;
            case "ifdef":
                // The frame records whether the enclosing lines are live, so a nested #ifdef
                // inside a dead branch stays dead even when its macro is defined.
                PushCond(active, IsDefined(FirstToken(rest)));
                break;
            case "ifndef":
                PushCond(active, !IsDefined(FirstToken(rest)));
                break;
            case "else":
                if (conds.Count == 0) { Errors.Add("#else without #ifdef/#ifndef"); break; }
                {
                    var f = conds[conds.Count - 1];
                    if (f.SawElse) { Errors.Add("duplicate #else"); break; }
                    f.SawElse = true;
                    // Example: #ifdef X with X defined starts Active=true and Taken=true, so #else
                    // sets Active=false; with X undefined both start false and #else turns Active
                    // and Taken true. Inside a dead parent ParentActive keeps Active false either
                    // way.
                    f.Active = f.ParentActive && !f.Taken;
                    // Once a branch was taken, #else must stay inactive
                    // (matching CfgConvertC's taken flag).
                    f.Taken = f.Taken || f.Active;
                }
                break;
            case "endif":
                if (conds.Count == 0) { Errors.Add("#endif without #ifdef/#ifndef"); break; }
                // Pops the innermost frame, and the enclosing state applies from the next line
                // because CurrentActive is evaluated per line.
                conds.RemoveAt(conds.Count - 1);
                break;
            case "include":
                if (active) Include(rest, sourcePath, output);
                break;
            default:
                Errors.Add("unsupported preprocessor directive #" + name);
                break;
        }
    }

    /// <summary>
    /// Active and Taken both start as parentActive &amp;&amp; condition, so a branch opened inside
    /// dead code can never be taken later by #else.
    /// </summary>
    void PushCond(bool parentActive, bool condition)
    {
        var f = new CondFrame { ParentActive = parentActive, Active = parentActive && condition, Taken = parentActive && condition };
        conds.Add(f);
    }

    /// <summary>
    /// Returns the identifier after leading blanks and stops at the first non-name char; '#ifdef
    /// (X)' or a bare '#ifdef' gives an empty string, which IsDefined treats as undefined.
    /// </summary>
    static string FirstToken(string s)
    {
        int i = 0; while (i < s.Length && (s[i] == ' ' || s[i] == '\t')) i++;
        int st = i; while (i < s.Length && IsNameChar(s[i])) i++;
        return s.Substring(st, i - st);
    }

    bool IsDefined(string name) => name.Length > 0 && macros.ContainsKey(name);

    /// <summary>
    /// Parses '#define NAME body' or '#define NAME(a, b) body'. A '(' must follow the name directly
    /// to start a parameter list, so '#define X (1)' is object-like with body '(1)'. Example:
    /// '#define F(a,b) a+b // sum' stores Params [a, b] and Body 'a+b'.
    /// </summary>
    void Define(string rest)
    {
        // parse name
        int i = 0;
        while (i < rest.Length && (rest[i] == ' ' || rest[i] == '\t')) i++;
        int ns = i; while (i < rest.Length && IsNameChar(rest[i])) i++;
        string name = rest.Substring(ns, i - ns);
        if (name.Length == 0) { Errors.Add("#define without a name"); return; }

        var m = new Macro();
        if (i < rest.Length && rest[i] == '(')
        {
            // function-like: params directly after name, no space
            m.FunctionLike = true;
            i++;
            while (true)
            {
                while (i < rest.Length && (rest[i] == ' ' || rest[i] == '\t')) i++;
                // Errors here return before storing, so a malformed #define leaves an earlier
                // macro of the same name in place.
                if (i >= rest.Length) { Errors.Add("unterminated macro parameter list"); return; }
                if (rest[i] == ')') { i++; break; }
                int ps = i; while (i < rest.Length && IsNameChar(rest[i])) i++;
                if (i == ps) { Errors.Add("bad macro parameter list"); return; }
                m.Params.Add(rest.Substring(ps, i - ps));
                while (i < rest.Length && (rest[i] == ' ' || rest[i] == '\t')) i++;
                if (i < rest.Length && rest[i] == ',') { i++; continue; }
                if (i < rest.Length && rest[i] == ')') { i++; break; }
                Errors.Add("bad macro parameter list"); return;
            }
        }
        // value: rest of line without a trailing // comment
        string body = rest.Substring(i);
        // An empty body is allowed, so '#define X' makes X expand to nothing.
        body = StripLineComment(body).Trim();
        m.Body = body;
        // Redefinition overwrites the old macro without any message.
        macros[name] = m;
    }

    /// <summary>
    /// Cuts at the first '//' anywhere in the text, including inside quotes.
    /// </summary>
    static string StripLineComment(string s)
    {
        for (int i = 0; i + 1 < s.Length; i++)
        {
            if (s[i] == '/' && s[i + 1] == '/') return s.Substring(0, i);
        }
        return s;
    }

    void Include(string rest, string sourcePath, List<byte> output)
    {
        string s = rest.Trim();
        string path;
        if (s.Length >= 2 && s[0] == '"')
        {
            int e = s.IndexOf('"', 1);
            if (e < 0) { Errors.Add("#include without closing quote"); return; }
            path = s.Substring(1, e - 1);
        }
        else if (s.Length >= 2 && s[0] == '<')
        {
            int e = s.IndexOf('>', 1);
            if (e < 0) { Errors.Add("#include without closing >"); return; }
            path = s.Substring(1, e - 1);
        }
        else { Errors.Add("#include without a file name"); return; }
        // Catches "" and <>, which parse but name nothing.
        if (path.Length == 0) { Errors.Add("#include without a file name"); return; }

        // CfgConvertC rejects absolute or rooted include paths and anything that
        // resolves outside the including file's own directory.
        if (Path.IsPathRooted(path)) { Errors.Add("#include rejects the absolute path '" + path + "'"); return; }
        string baseDir;
        try
        {
            baseDir = Path.GetDirectoryName(Path.GetFullPath(sourcePath)) ?? "";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Errors.Add("cannot resolve the directory of '" + sourcePath + "': " + ex.Message); return;
        }
        // GetDirectoryName yields null for a root path; that becomes empty and is refused here.
        if (baseDir.Length == 0) { Errors.Add("cannot resolve the directory of '" + sourcePath + "'"); return; }

        string full;
        // GetFullPath collapses '..' segments, so '../x.hpp' is checked against where it actually
        // lands.
        try { full = Path.GetFullPath(Path.Combine(baseDir, path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            Errors.Add("#include has an invalid path '" + path + "': " + ex.Message); return;
        }
        if (!IsUnderBaseDirectory(baseDir, full))
        { Errors.Add("#include escapes the base directory '" + path + "'"); return; }

        byte[] inc;
        try
        {
            // Refuse a missing file, and apply a hard size cap so a stray huge
            // file cannot exhaust memory.
            var fi = new FileInfo(full);
            if (!fi.Exists) { Errors.Add("cannot open include file '" + path + "': file not found"); return; }
            if (fi.Length > MaxIncludeFileBytes)
            {
                // The message shows the cap in whole MiB, 32 for the current constant.
                Errors.Add("include file exceeds " + (MaxIncludeFileBytes / (1024 * 1024)) + " MB '" + path + "'");
                return;
            }
            inc = File.ReadAllBytes(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException or ArgumentException)
        {
            Errors.Add("cannot open include file '" + path + "': " + ex.Message); return;
        }
        ProcessInto(inc, full, output);
    }

    /// <summary>
    /// Requires fullPath to begin with the base plus a separator, so 'C:\cfg\a.hpp' passes under
    /// 'C:\cfg' while 'C:\cfgx\a.hpp' and 'C:\cfg' itself fail. The comparison ignores case
    /// whatever the platform.
    /// </summary>
    static bool IsUnderBaseDirectory(string baseDir, string fullPath)
    {
        string b = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (b.Length == 0) return false;
        if (string.Equals(fullPath, b, StringComparison.OrdinalIgnoreCase)) return false;
        string boundary = b + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(boundary, StringComparison.OrdinalIgnoreCase);
    }

    // ---- expansion ----

    string Expand(string text)
    {
        // Once the budget is exhausted keep returning the raw text so the line
        // still terminates and the caller sees a clear error.
        if (expansionBudgetExceeded) return text;
        // The character budget is per source line while the expansion count runs for the whole
        // Process call; a fresh guard set means each line starts with no macro marked as in use.
        expandedChars = 0;
        return ExpandText(text, new HashSet<string>(StringComparer.Ordinal), 0);
    }

    /// <summary>
    /// Adds one error per Process call however often the budget is hit, and latches the flag that
    /// makes Expand and ExpandText return text unchanged.
    /// </summary>
    void ReportExpansionBudget(string what)
    {
        if (!expansionBudgetExceeded)
            Errors.Add("macro expansion budget exceeded: " + what);
        expansionBudgetExceeded = true;
    }

    /// <summary>
    /// Adds each replacement's length at every nesting level, so text produced deep inside is
    /// counted again by each enclosing level; returns true once the per-line total passes
    /// 1,000,000.
    /// </summary>
    bool CountExpandedChars(int count)
    {
        expandedChars += count;
        if (expandedChars > MaxExpansionOutputChars)
        {
            ReportExpansionBudget("more than " + MaxExpansionOutputChars + " characters in one expansion");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Scans text once, copying string literals and non-name chars and offering each identifier to
    /// TryExpandMacro; replacements arrive already expanded by the recursive call and are not
    /// rescanned here. A number like 12 is copied char by char, but letters right after digits, as
    /// in 1e5, are scanned as the name e5. Past nesting level 32 it returns the text unexpanded.
    /// </summary>
    string ExpandText(string text, HashSet<string> activeMacros, int recursion)
    {
        if (expansionBudgetExceeded) return text;
        if (recursion > MaxExpansionDepth)
        {
            if (!expansionDepthExceeded)
                Errors.Add("macro expansion depth exceeded (" + MaxExpansionDepth + ")");
            expansionDepthExceeded = true;
            return text;
        }
        var sb = new StringBuilder(text.Length + 16);
        int i = 0;
        int n = text.Length;
        bool inString = false;
        while (i < n)
        {
            char c = text[i];
            if (inString)
            {
                sb.Append(c);
                if (c == '"')
                {
                    // A doubled "" inside a string literal is an escaped quote,
                    // not a terminator, so expansion stays inside the string across it.
                    if (i + 1 < n && text[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                    inString = false;
                }
                i++;
                continue;
            }
            // An opening quote switches to literal mode, in which nothing is expanded until a
            // quote that is not doubled.
            if (c == '"') { inString = true; sb.Append(c); i++; continue; }
            if (IsNameStart(c))
            {
                int st = i;
                while (i < n && IsNameChar(text[i])) i++;
                string name = text.Substring(st, i - st);
                if (TryExpandMacro(name, text, ref i, activeMacros, recursion, out string repl))
                {
                    sb.Append(repl);
                    // On overrun the whole input of this level is returned unexpanded, and what
                    // was built so far is discarded.
                    if (CountExpandedChars(repl.Length))
                        return text;
                }
                else
                {
                    // Names that are not macros, are already being expanded, or lack the '(' of a
                    // function-like call are copied as written.
                    sb.Append(name);
                }
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns true with an expanded replacement and, for a function-like call, advances i past the
    /// closing ')'; on false i is unchanged and the caller copies the name. __LINE__ always becomes
    /// 0 and __FILE__ the quoted current path, and a #define of either name is never consulted.
    /// </summary>
    bool TryExpandMacro(string name, string text, ref int i, HashSet<string> activeMacros, int recursion, out string replacement)
    {
        replacement = "";
        // Built-in standard macros, matching CfgConvertC.
        if (name == "__LINE__") { replacement = "0"; return true; }
        if (name == "__FILE__") { replacement = "\"" + fileName + "\""; return true; }

        if (!macros.TryGetValue(name, out var m)) return false;
        // A name already in activeMacros is left as written, so '#define A A+1' expands A to 'A+1'
        // instead of looping; the finally block removes the name again, so a later, separate use
        // still expands.
        if (activeMacros.Contains(name)) return false;

        // Bound the number of expansions and output size, matching CfgConvertC's
        // MAX_EXPANSION_COUNT / MAX_EXPANSION_OUTPUT_CHARS budgets.
        if (++expansionCount > MaxExpansionCount)
        {
            // The count also includes function-like names that turn out to have no '(', because it
            // is incremented before that check.
            ReportExpansionBudget("more than " + MaxExpansionCount + " expansions");
            return false;
        }

        activeMacros.Add(name);
        try
        {
            if (!m.FunctionLike)
            {
                // Object-like bodies are rescanned one level deeper with this name marked as in
                // use.
                replacement = ExpandText(m.Body, activeMacros, recursion + 1);
                return true;
            }
            // function-like: next non-space must be '('
            // Blanks between the name and '(' are allowed at the call site, unlike in the #define.
            int j = i; while (j < text.Length && (text[j] == ' ' || text[j] == '\t')) j++;
            if (j >= text.Length || text[j] != '(') return false;
            j++;
            var args = new List<string>();
            var cur = new StringBuilder();
            // Paren nesting within the arguments.
            int parenDepth = 0;
            // Parens inside string literals are text, not nesting.
            bool inString = false;
            while (j < text.Length)
            {
                char c = text[j];
                if (inString)
                {
                    cur.Append(c);
                    if (c == '"')
                    {
                        // doubled "" is an escaped quote inside the literal
                        if (j + 1 < text.Length && text[j + 1] == '"') { cur.Append('"'); j += 2; continue; }
                        inString = false;
                    }
                    j++;
                    continue;
                }
                if (c == '"') { inString = true; cur.Append(c); j++; continue; }
                if (c == '(') { parenDepth++; cur.Append(c); j++; continue; }
                if (c == ')')
                {
                    // The ')' matching the call's '(' ends the arguments; if none is found, the
                    // scan runs to the end of the text and everything after '(' becomes arguments.
                    if (parenDepth == 0) { j++; break; }
                    parenDepth--; cur.Append(c); j++;
                    continue;
                }
                // Only top-level commas split, so F(g(1,2),3) gives the two arguments 'g(1,2)' and
                // '3'.
                if (c == ',' && parenDepth == 0)
                {
                    args.Add(cur.ToString().Trim());
                    cur.Clear();
                    j++;
                    continue;
                }
                cur.Append(c);
                j++;
            }
            // F() yields no arguments, while F( ) yields one empty argument because the blank
            // reaches cur; each argument is trimmed.
            if (cur.Length > 0 || args.Count > 0) args.Add(cur.ToString().Trim());
            i = j;
            // build body with parameter substitution, preserving string literals
            var body = new StringBuilder();
            // Arguments are pasted unexpanded into the body, and macros inside them are expanded
            // afterwards when the combined text is rescanned.
            string def = m.Body;
            int p = 0;
            while (p < def.Length)
            {
                char c = def[p];
                // Parameter names inside quotes are not replaced; the literal is copied with
                // doubled quotes kept.
                if (c == '"')
                {
                    // copy string literal verbatim
                    body.Append(c); p++;
                    while (p < def.Length)
                    {
                        body.Append(def[p]);
                        if (def[p] == '"')
                        {
                            if (p + 1 < def.Length && def[p + 1] == '"')
                            { body.Append('"'); p += 2; continue; } // doubled quote
                            p++; break;
                        }
                        p++;
                    }
                    continue;
                }
                if (IsNameStart(c))
                {
                    int st = p;
                    while (p < def.Length && IsNameChar(def[p])) p++;
                    string id = def.Substring(st, p - st);
                    int pi = m.Params.IndexOf(id);
                    // Parameters with no matching argument keep their own name. Example: F(a,b)
                    // with body a+b called as F(1) gives '1+b'.
                    if (pi >= 0 && pi < args.Count) body.Append(args[pi]);
                    else body.Append(id);
                    continue;
                }
                body.Append(c);
                p++;
            }
            replacement = ExpandText(body.ToString(), activeMacros, recursion + 1);
            return true;
        }
        finally
        {
            activeMacros.Remove(name);
        }
    }

    /// <summary>
    /// char.IsLetter also accepts non-ASCII letters, so a Latin-1 byte such as 0xE9 can start or
    /// continue a name.
    /// </summary>
    static bool IsNameStart(char c) => char.IsLetter(c) || c == '_';
    static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
