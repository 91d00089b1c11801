/*
 * Holds byte-level helpers and the reader for the compiled binary config format. Latin1 maps bytes
 * and chars one to one and reads or writes little-endian 32-bit values, and the parser uses it for
 * strings and numbers. RapReader.Read checks the 16-byte header, then Parser reads the root entry
 * list at offset 16 and queues each class body offset, parsing bodies from the queue one at a time
 * so nested classes never deepen the call stack. Problems go into RapDocument.Errors; an exception
 * or more than 30 errors stops parsing, marks Fatal and drops the tree. RapWriter.Write is the
 * inverse: it writes the root list at offset 16, then every class body in the order the reader's
 * queue takes them, patching each class entry's body offset once the body is placed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JALLETOR.G;

// Config text is handled byte for byte: each byte maps to the char with the
// same code, so config paths are kept as Latin-1 strings.
public static class Latin1
{
    /// <summary>
    /// end is exclusive; end &lt;= start gives an empty string. Example: bytes 41 E9 give 'A'
    /// followed by U+00E9.
    /// </summary>
    public static string GetString(byte[] data, int start, int end)
    {
        int n = end - start;
        if (n <= 0) return "";
        var chars = new char[n];
        for (int i = 0; i < n; i++) chars[i] = (char)data[start + i];
        return new string(chars);
    }

    public static string GetString(byte[] data)
    {
        return GetString(data, 0, data.Length);
    }

    // Chars above U+00FF fall back to '?' (0x3f).
    public static byte[] GetBytes(string s)
    {
        // One byte per char, so the output length equals s.Length, and GetBytes applied to a
        // GetString result returns the original bytes.
        var outBytes = new byte[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            outBytes[i] = c <= 0xFF ? (byte)c : (byte)'?';
        }
        return outBytes;
    }

    /// <summary>
    /// Linear scan from start; returns -1 when the value is absent, including when start is at or
    /// past the end.
    /// </summary>
    public static int IndexOf(byte[] data, byte value, int start)
    {
        for (int i = start; i < data.Length; i++) if (data[i] == value) return i;
        return -1;
    }

    /// <summary>
    /// Little-endian with no bounds check: bytes 78 56 34 12 give 0x12345678, so callers such as
    /// Parser.ReadU32 check the range first.
    /// </summary>
    public static uint ReadU32(byte[] d, int off)
    {
        return (uint)(d[off] | (d[off + 1] << 8) | (d[off + 2] << 16) | (d[off + 3] << 24));
    }

    /// <summary>
    /// Inverse of ReadU32, writing the low byte first.
    /// </summary>
    public static void WriteU32(byte[] d, int off, uint v)
    {
        d[off] = (byte)(v);
        d[off + 1] = (byte)(v >> 8);
        d[off + 2] = (byte)(v >> 16);
        d[off + 3] = (byte)(v >> 24);
    }
}

/// <summary>
/// Result of one Read call: the tree plus header values and diagnostics. Errors can be non-empty
/// while Fatal is false, in which case the tree was still built.
/// </summary>
public sealed class RapDocument
{
    /// <summary>
    /// Null whenever Fatal is set, whether by bad magic or by a stopped parse.
    /// </summary>
    public CfgNode? Root;
    /// <summary>
    /// Header words at offsets 4, 8 and 12; Parse expects EndMarker to equal the file length minus
    /// 4.
    /// </summary>
    public uint Version;
    public uint Unk8;
    public uint EndMarker;
    /// <summary>
    /// Whole input length, set before any check.
    /// </summary>
    public int FileSize;
    public readonly List<string> Errors = new();
    public readonly List<string> Warnings = new();
    /// <summary>
    /// Set when the input is shorter than 16 bytes or does not start with the bytes 00 'r' 'a' 'P';
    /// Fatal is set along with it.
    /// </summary>
    public bool BadMagic;
    // Set when the parser bailed out (too many errors, unexpected EOF, or an
    // unhandled exception). The caller must not write the partial model back
    // out, or converting a broken config to rap would emit a truncated file.
    public bool Fatal;
}

public static class RapReader
{
    public static RapDocument Read(byte[] data)
    {
        return Read(data, false);
    }

    /// <summary>
    /// legacy2008 makes property type 6 and unknown property types read as plain strings. Both
    /// catch blocks record the message, set Fatal and drop Root, so callers only need Fatal;
    /// ParseFailException comes from bounds checks and the error limit, and other exceptions
    /// include the stack guard in ReadElement.
    /// </summary>
    public static RapDocument Read(byte[] data, bool legacy2008)
    {
        var doc = new RapDocument { FileSize = data.Length };
        if (data.Length < 16 || data[0] != 0 || data[1] != (byte)'r' || data[2] != (byte)'a' || data[3] != (byte)'P')
        {
            doc.BadMagic = true;
            doc.Errors.Add("bad magic");
            doc.Fatal = true;
            return doc;
        }
        var parser = new Parser(data, doc) { Legacy2008 = legacy2008 };
        try
        {
            doc.Root = parser.Parse();
        }
        catch (ParseFailException ex)
        {
            doc.Errors.Add(ex.Message);
            doc.Fatal = true;
            doc.Root = null;
        }
        catch (Exception ex)
        {
            doc.Errors.Add(ex.Message);
            doc.Fatal = true;
            doc.Root = null;
        }
        return doc;
    }

    sealed class ParseFailException : Exception
    {
        public ParseFailException(string message) : base(message) { }
    }

    sealed class Parser
    {
        readonly byte[] d;
        readonly RapDocument doc;
        // List/class bodies form a DAG; a malformed file can encode a cycle or a
        // self-referencing body that would recurse without bound, so bodies are
        // parsed iteratively through an explicit queue and each offset is only
        // consumed once. endOfLists records the list section's furthest extent
        // for the final size sanity check.
        readonly Queue<(uint off, CfgNode cls)> queue = new();
        /// <summary>
        /// Body offsets already parsed; a second class pointing at the same body gets an error and
        /// keeps no children.
        /// </summary>
        readonly HashSet<uint> seenBodies = new();
        int endOfLists;
        /// <summary>
        /// Set by Read before Parse runs.
        /// </summary>
        public bool Legacy2008;

        public Parser(byte[] data, RapDocument document)
        {
            d = data;
            doc = document;
        }

        /// <summary>
        /// Records a recoverable error; the 31st error throws, and Read then adds the exception
        /// message as a further entry.
        /// </summary>
        void Err(string msg)
        {
            doc.Errors.Add(msg);
            if (doc.Errors.Count > 30) throw new ParseFailException("too many errors");
        }

        /// <summary>
        /// Returns the byte widened to int; any offset outside the data becomes a
        /// ParseFailException naming that offset.
        /// </summary>
        static int At(byte[] data, int off)
        {
            // bounds-checked access
            if (off < 0 || off >= data.Length) throw new ParseFailException("unexpected end of file at 0x" + off.ToString("X"));
            return data[off];
        }

        /// <summary>
        /// All four bytes must lie inside the data.
        /// </summary>
        uint ReadU32(int off)
        {
            if (off < 0 || off + 4 > d.Length) throw new ParseFailException("u32 out of range at 0x" + off.ToString("X"));
            return Latin1.ReadU32(d, off);
        }

        /// <summary>
        /// Reads bytes up to the next zero byte, returns them as Latin-1 and moves off past the
        /// terminator; a missing terminator stops the parse.
        /// </summary>
        string ReadCString(ref int off)
        {
            int end = Latin1.IndexOf(d, 0, off);
            if (end < 0) throw new ParseFailException("unterminated cstring at 0x" + off.ToString("X"));
            string s = Latin1.GetString(d, off, end);
            off = end + 1;
            return s;
        }

        /// <summary>
        /// Seven bits per byte, low group first, with the high bit meaning more bytes follow.
        /// Example: 96 01 gives 0x16 + (1 &lt;&lt; 7) = 150. A tenth byte that still has its high
        /// bit set stops the parse.
        /// </summary>
        ulong ReadVarint(ref int off)
        {
            ulong v = 0;
            int shift = 0;
            for (;;)
            {
                byte b = (byte)At(d, off++);
                v |= (ulong)(b & 0x7F) << shift;
                shift += 7;
                if ((b & 0x80) == 0) return v;
                if (shift > 63) throw new ParseFailException("varint too long at 0x" + off.ToString("X"));
            }
        }

        /// <summary>
        /// Reads the header words, parses the root list at offset 16, then drains the body queue
        /// breadth first. A mismatched end marker, or a list section that ends neither at the file
        /// length nor 4 bytes before it, is only recorded as an error.
        /// </summary>
        public CfgNode Parse()
        {
            doc.Version = ReadU32(4);
            doc.Unk8 = ReadU32(8);
            doc.EndMarker = ReadU32(12);
            if ((int)doc.EndMarker != d.Length - 4)
                Err(string.Format("end marker {0:X} != filesize-4 {1:X}", doc.EndMarker, d.Length - 4));

            var root = new CfgNode(CfgKind.Class, "");
            root.ListOffset = 16; // root list starts right after the header
            // The root list starts with a parent-name string like any body; ParseListAfterParent
            // then replaces ListOffset with the offset just after that string.
            ParseList(16, root);

            // Drain the queue of class bodies. Each body is parsed exactly once;
            // a body just appends to its parent class, never recursing to the
            // parser, so an arbitrarily deep or cyclic body list cannot blow the
            // stack or the heap.
            while (queue.Count > 0)
            {
                var (bodyOff, newClass) = queue.Dequeue();
                if (!seenBodies.Add(bodyOff))
                {
                    Err("duplicate body offset 0x" + bodyOff.ToString("X"));
                    continue;
                }
                // Bodies run in queue order, so a class is filled only after every class in the
                // enclosing list has been created.
                ParseBody((int)bodyOff, newClass);
            }
            // sanity: list section should end at or near end
            if (endOfLists != d.Length && endOfLists != d.Length - 4)
                Err(string.Format("list section ended at {0:X}, file len {1:X}", endOfLists, d.Length));
            return root;
        }

        /// <summary>
        /// A body is the parent-class name string followed by an entry list, both read into cls.
        /// </summary>
        void ParseBody(int off, CfgNode cls)
        {
            cls.ParentName = ReadCString(ref off);
            ParseListAfterParent(off, cls);
        }

        /// <summary>
        /// Same steps as ParseBody, used for the root list.
        /// </summary>
        void ParseList(int off, CfgNode cls)
        {
            cls.ParentName = ReadCString(ref off);
            ParseListAfterParent(off, cls);
        }

        /// <summary>
        /// Reads a varint entry count, then entries each led by a type byte, then a trailing u32
        /// stored in Trail, and returns the offset after it. An unknown entry or property type
        /// records an error and returns at once, so the remaining entries and the trail are not
        /// read.
        /// </summary>
        int ParseListAfterParent(int off, CfgNode parent)
        {
            parent.ListOffset = (uint)off;
            ulong count = ReadVarint(ref off);
            for (ulong i = 0; i < count; i++)
            {
                byte type = (byte)At(d, off++);
                switch (type)
                {
                    // Class entry: name plus a 4-byte body offset; the child is added now and
                    // filled later from the queue.
                    case 0: // class
                        {
                            string name = ReadCString(ref off);
                            uint bodyOff = ReadU32(off);
                            off += 4;
                            var child = new CfgNode(CfgKind.Class, name);
                            child.BodyOffset = bodyOff;
                            parent.Add(child);
                            // Validate at enqueue time so a bad offset fails loudly
                            // here instead of being silently dropped in the drain loop.
                            if (bodyOff >= d.Length || bodyOff > int.MaxValue)
                                throw new ParseFailException("class body offset 0x" + bodyOff.ToString("X") + " is outside the file (len 0x" + d.Length.ToString("X") + ")");
                            // The range check above also keeps the later (int) cast in Parse from
                            // going negative.
                            queue.Enqueue((bodyOff, child));
                            break;
                        }
                    case 3: // forward class decl
                        {
                            string name = ReadCString(ref off);
                            parent.Add(new CfgNode(CfgKind.Decl, name));
                            break;
                        }
                    case 4: // deletion
                        {
                            string name = ReadCString(ref off);
                            parent.Add(new CfgNode(CfgKind.Delete, name));
                            break;
                        }
                    // Property layout: value-type byte, name, value. Types 0 and 3 are strings, 1
                    // is a float kept as its raw 32 bits, 2 is a signed 32-bit int and 6 is a
                    // 64-bit int.
                    case 1: // property
                        {
                            byte vtype = (byte)At(d, off++);
                            string name = ReadCString(ref off);
                            CfgNode node;
                            switch (vtype)
                            {
                                case 0:
                                    node = CfgNode.NewValue(name, 0, ReadCString(ref off));
                                    break;
                                case 1:
                                    {
                                        uint f = ReadU32(off);
                                        off += 4;
                                        node = CfgNode.NewFloat(name, f);
                                        break;
                                    }
                                case 2:
                                    {
                                        int iv = (int)ReadU32(off);
                                        off += 4;
                                        node = CfgNode.NewInt(name, iv);
                                        break;
                                    }
                                case 3:
                                    node = CfgNode.NewValue(name, 0, ReadCString(ref off));
                                    break;
                                case 6:
                                    // In legacy mode type 6 holds a string rather than eight
                                    // bytes.
                                    if (Legacy2008)
                                    {
                                        node = CfgNode.NewValue(name, 0, ReadCString(ref off));
                                        break;
                                    }
                                    if (off + 8 > d.Length)
                                        throw new ParseFailException("int64 out of range");
                                    // Low word first, so the 8 bytes form a little-endian 64-bit
                                    // value.
                                    long v6 = (long)Latin1.ReadU32(d, off) | ((long)Latin1.ReadU32(d, off + 4) << 32);
                                    off += 8;
                                    node = CfgNode.NewLong(name, v6);
                                    break;
                                default:
                                    if (Legacy2008)
                                    {
                                        node = CfgNode.NewValue(name, 0, ReadCString(ref off));
                                        break;
                                    }
                                    Err(string.Format("unknown vtype {0} at 0x{1:X}", vtype, off));
                                    return off;
                            }
                            parent.Add(node);
                            break;
                        }
                    // Array entry: name, varint element count, elements; a bad element abandons
                    // this list without adding the array.
                    case 2: // sub-array
                        {
                            string name = ReadCString(ref off);
                            ulong n = ReadVarint(ref off);
                            var arr = new CfgNode(CfgKind.Array, name);
                            for (ulong k = 0; k < n; k++)
                            {
                                var el = ReadElement(ref off);
                                if (el == null) return off;
                                arr.Children.Add(el);
                            }
                            parent.Add(arr);
                            break;
                        }
                    default:
                        Err(string.Format("unknown entry type {0} at 0x{1:X}", type, off));
                        return off;
                }
            }
            // Each list ends with a u32 kept on the node, and endOfLists tracks the furthest such
            // end for the size check in Parse.
            parent.Trail = ReadU32(off);
            off += 4;
            if (off > endOfLists) endOfLists = off;
            return off;
        }

        /// <summary>
        /// Element type 0 is a string, 1 a float's raw bits, 2 a 32-bit int and 3 a nested array
        /// read recursively; an unknown type records an error, and the null result unwinds every
        /// enclosing array. The stack check throws InsufficientExecutionStackException, which the
        /// general catch in Read turns into a fatal error.
        /// </summary>
        CfgNode? ReadElement(ref int off)
        {
            // Nested arrays recurse here; fail with a catchable exception
            // before a deeply nested file can exhaust the thread's stack.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            byte etype = (byte)At(d, off++);
            switch (etype)
            {
                case 0:
                    return CfgNode.NewValue("", 0, ReadCString(ref off));
                case 1:
                    {
                        uint f = ReadU32(off);
                        off += 4;
                        return CfgNode.NewFloat("", f);
                    }
                case 2:
                    {
                        int i = (int)ReadU32(off);
                        off += 4;
                        return CfgNode.NewInt("", i);
                    }
                case 3:
                    {
                        ulong n = ReadVarint(ref off);
                        var arr = new CfgNode(CfgKind.Array, "");
                        for (ulong k = 0; k < n; k++)
                        {
                            var el = ReadElement(ref off);
                            if (el == null) return null;
                            arr.Children.Add(el);
                        }
                        return arr;
                    }
                default:
                    Err(string.Format("unknown elemtype {0} at 0x{1:X}", etype, off));
                    return null;
            }
        }
    }
}

public static class RapWriter
{
    /// <summary>
    /// Writes the 16-byte header (00 'r' 'a' 'P', version 0, 8, end marker), the root list, the
    /// class bodies breadth first and a final empty u32 section, whose offset is the end marker.
    /// </summary>
    public static byte[] Write(CfgNode root)
    {
        var w = new List<byte>(new byte[16]);
        var queue = new Queue<(CfgNode cls, int patchAt)>();
        var patches = new List<(int at, int value)>();
        WriteList(w, root, queue);
        while (queue.Count > 0)
        {
            var (cls, patchAt) = queue.Dequeue();
            patches.Add((patchAt, w.Count));
            WriteList(w, cls, queue);
        }
        AddU32(w, 0);
        var d = w.ToArray();
        d[1] = (byte)'r'; d[2] = (byte)'a'; d[3] = (byte)'P';
        Latin1.WriteU32(d, 8, 8);
        Latin1.WriteU32(d, 12, (uint)(d.Length - 4));
        foreach (var (at, value) in patches) Latin1.WriteU32(d, at, (uint)value);
        return d;
    }

    /// <summary>
    /// Parent name, varint entry count, the entries, then a u32 holding the offset just past it. A
    /// class entry leaves a zero body offset and queues the class, so Write can patch it later.
    /// </summary>
    static void WriteList(List<byte> w, CfgNode cls, Queue<(CfgNode, int)> queue)
    {
        AddCString(w, cls.ParentName);
        AddVarint(w, (ulong)cls.Children.Count);
        foreach (var c in cls.Children)
        {
            switch (c.Kind)
            {
                case CfgKind.Class:
                    w.Add(0);
                    AddCString(w, c.Name);
                    queue.Enqueue((c, w.Count));
                    AddU32(w, 0);
                    break;
                case CfgKind.Decl:
                    w.Add(3);
                    AddCString(w, c.Name);
                    break;
                case CfgKind.Delete:
                    w.Add(4);
                    AddCString(w, c.Name);
                    break;
                case CfgKind.Array:
                    w.Add(2);
                    AddCString(w, c.Name);
                    AddElements(w, c);
                    break;
                default:
                    byte vtype = c.VType is 1 or 2 or 6 ? c.VType : (byte)0;
                    w.Add(1);
                    w.Add(vtype);
                    AddCString(w, c.Name);
                    if (vtype == 0) AddCString(w, c.Text);
                    else if (vtype == 1) AddU32(w, c.FloatBits);
                    else if (vtype == 2) AddU32(w, (uint)c.IntValue);
                    else { AddU32(w, (uint)c.LongValue); AddU32(w, (uint)(c.LongValue >> 32)); }
                    break;
            }
        }
        AddU32(w, (uint)(w.Count + 4));
    }

    /// <summary>
    /// Varint count, then each element as type 0 string, 1 float bits, 2 int or 3 nested array.
    /// </summary>
    static void AddElements(List<byte> w, CfgNode arr)
    {
        AddVarint(w, (ulong)arr.Children.Count);
        foreach (var el in arr.Children)
        {
            if (el.Kind == CfgKind.Array) { w.Add(3); AddElements(w, el); }
            else if (el.VType == 1) { w.Add(1); AddU32(w, el.FloatBits); }
            else if (el.VType == 2) { w.Add(2); AddU32(w, (uint)el.IntValue); }
            else { w.Add(0); AddCString(w, el.Text); }
        }
    }

    static void AddCString(List<byte> w, string s)
    {
        w.AddRange(Latin1.GetBytes(s));
        w.Add(0);
    }

    static void AddU32(List<byte> w, uint v)
    {
        var b = new byte[4];
        Latin1.WriteU32(b, 0, v);
        w.AddRange(b);
    }

    /// <summary>
    /// Seven bits a byte, low group first, with the high bit set on every byte but the last.
    /// </summary>
    static void AddVarint(List<byte> w, ulong v)
    {
        while (v >= 0x80)
        {
            w.Add((byte)(v | 0x80));
            v >>= 7;
        }
        w.Add((byte)v);
    }
}
