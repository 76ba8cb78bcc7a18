/*
 * Shared fixtures for the test classes. T creates unique temporary folders, runs Program.Run with
 * captured output, and handles JSON, SHA-256, UTF-8 without BOM, zips and BinaryWriter helpers.
 * Bsp assembles a version-20 file from a dictionary of raw lumps: a 1036-byte header, lumps
 * aligned to 4 bytes, and directory entries filled in as each lump is written. Its Props and
 * Materials methods fill the game lump list or the texture lumps and return the builder, so calls
 * can be chained before Build. Vmf produces CRLF, tab-indented Hammer text for box solids,
 * entities and the world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

// The passes keep their reports in static Last* fields: the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared test helpers: temporary folders, the command entry, hashes, zips and small binary writers.</summary>
static class T
{
    public static string Dir()
    {
        // Uses the first 12 hex digits of a new GUID under the temp folder, so each call gets its
        // own folder. Nothing here deletes it.
        string d = Path.Combine(Path.GetTempPath(), "mapatelier-tests", Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(d); return d;
    }
    public sealed class Result { public int Code; public string Output, Error; }
    public static Result Run(params string[] args)
    {
        var output = new StringWriter(); var error = new StringWriter();
        // Program.Run writes into the two StringWriters, so a test sees exit code, output and
        // error text without touching the console.
        int code = Program.Run(args, output, error);
        return new Result { Code = code, Output = output.ToString(), Error = error.ToString() };
    }
    /// <summary>
    /// Both serializers raise the length limit to 16 MiB (16 × 1024 × 1024 characters).
    /// </summary>
    public static string Json(object value) { return new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(value); }
    /// <summary>
    /// The cast requires a JSON object at the top level; an array or scalar throws
    /// InvalidCastException.
    /// </summary>
    public static Dictionary<string, object> Parse(string json) { return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = 16777216 }.DeserializeObject(json); }
    /// <summary>
    /// Lowercase hex with no dashes, the form the manifest's sha256 fields are compared against.
    /// </summary>
    public static string Sha(byte[] data) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
    public static byte[] Utf8(string text) { return new UTF8Encoding(false).GetBytes(text); }
    public static string Write(string dir, string name, string text) { string p = Path.Combine(dir, name); File.WriteAllText(p, text, new UTF8Encoding(false)); return p; }
    /// <summary>
    /// Creates the parent folder first, so the name may contain subfolders.
    /// </summary>
    public static string Write(string dir, string name, byte[] data) { string p = Path.Combine(dir, name); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(p, data); return p; }
    /// <summary>
    /// Flushes the writer before ToArray so that no buffered bytes are lost.
    /// </summary>
    public static byte[] B(Action<BinaryWriter> write) { using (var ms = new MemoryStream()) using (var w = new BinaryWriter(ms)) { write(w); w.Flush(); return ms.ToArray(); } }
    public static void Floats(this BinaryWriter w, params float[] values) { foreach (float v in values) w.Write(v); }
    /// <summary>
    /// Writes a fixed-size field padded with zeros. Non-ASCII characters become '?', and text
    /// longer than the size makes GetBytes throw ArgumentException.
    /// </summary>
    public static void Name(this BinaryWriter w, string text, int size) { var b = new byte[size]; Encoding.ASCII.GetBytes(text, 0, text.Length, b, 0); w.Write(b); }
    public static byte[] Zip(IDictionary<string, byte[]> files)
    {
        using (var ms = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing
            // the archive is what writes the central directory before ToArray.
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in files) using (var s = z.CreateEntry(f.Key, CompressionLevel.NoCompression).Open()) s.Write(f.Value, 0, f.Value.Length);
            return ms.ToArray();
        }
    }
    public static Dictionary<string, byte[]> Unzip(byte[] zip)
    {
        // Keys ignore case, and an entry name that repeats overwrites the earlier one.
        var r = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        using (var z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            foreach (var e in z.Entries) using (var s = e.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); r[e.FullName] = m.ToArray(); }
        return r;
    }
}

/// <summary>One builder for synthetic Source BSP v20 files holding just the lumps a pass reads.</summary>
sealed class Bsp
{
    /// <summary>
    /// Written into the header at byte 4; the tests change it to check that other versions are
    /// refused.
    /// </summary>
    public int Version = 20;
    public readonly Dictionary<int, byte[]> Lumps = new Dictionary<int, byte[]>();
    /// <summary>
    /// Per-lump values for the third and fourth fields of a directory entry; a missing key writes
    /// 0.
    /// </summary>
    public readonly Dictionary<int, int> Versions = new Dictionary<int, int>(), FourCC = new Dictionary<int, int>();
    /// <summary>
    /// Game lump entries as (id, version, data); when any are present, they replace whatever Lumps
    /// holds at index 35.
    /// </summary>
    public readonly List<Tuple<uint, ushort, byte[]>> Games = new List<Tuple<uint, ushort, byte[]>>();

    public byte[] Build()
    {
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            // Header: "VBSP", version, a 64-entry directory of 16 bytes each (1032 bytes so far),
            // then the int 7 at byte 1032, which brings the header to 1036 bytes.
            w.Write(Encoding.ASCII.GetBytes("VBSP")); w.Write(Version); ms.SetLength(1036); ms.Position = 1032; w.Write(7);
            for (int i = 0; i < 64; i++)
            {
                while (ms.Length % 4 != 0) ms.WriteByte(0);
                int offset = (int)ms.Length; byte[] data = i == 35 && Games.Count > 0 ? GameLump(offset) : Lumps.ContainsKey(i) ? Lumps[i] : null;
                // Lumps with no data keep an all-zero directory entry.
                if (data == null) continue;
                ms.Position = offset; w.Write(data);
                // Directory entry layout: offset, length, version, fourth field.
                ms.Position = 8 + i * 16; w.Write(offset); w.Write(data.Length); w.Write(Versions.ContainsKey(i) ? Versions[i] : 0); w.Write(FourCC.ContainsKey(i) ? FourCC[i] : 0);
                // Moves back to the end so that the next offset is taken after this lump.
                ms.Position = ms.Length;
            }
            w.Flush(); return ms.ToArray();
        }
    }
    byte[] GameLump(int at)
    {
        // Data offsets are absolute in the file: the count plus 16 bytes per entry. For example,
        // one entry in a lump at 1036 puts its data at 1056.
        int data = at + 4 + Games.Count * 16;
        return T.B(w =>
        {
            w.Write(Games.Count);
            // Entry layout: id, flags 0, version, offset, length. Each entry's data follows the
            // previous one.
            foreach (var g in Games) { w.Write(g.Item1); w.Write((ushort)0); w.Write(g.Item2); w.Write(data); w.Write(g.Item3.Length); data += g.Item3.Length; }
            foreach (var g in Games) w.Write(g.Item3);
        });
    }
    public static byte[] Lump(byte[] file, int index)
    {
        // Reads offset and length from the directory. Skip and Take return a shorter or empty
        // array instead of throwing when they fall outside the file.
        int o = BitConverter.ToInt32(file, 8 + index * 16), l = BitConverter.ToInt32(file, 12 + index * 16);
        return file.Skip(o).Take(l).ToArray();
    }

    public const uint SprpId = 0x73707270;
    /// <summary>A GMod v10 static prop lump: model dictionary, leaf references, 72-byte entries.</summary>
    public Bsp Props(string[] models, ushort[] leaves, params byte[][] props)
    {
        // Registers under SprpId with version 10. Model names take 128-byte zero-padded fields,
        // and each prop is copied as given.
        Games.Add(Tuple.Create(SprpId, (ushort)10, T.B(w =>
        {
            w.Write(models.Length); foreach (string m in models) w.Name(m, 128);
            w.Write(leaves.Length); foreach (ushort l in leaves) w.Write(l);
            w.Write(props.Length); foreach (byte[] p in props) w.Write(p);
        })));
        return this;
    }
    public static byte[] Prop(float[] origin, float[] angles, ushort model, ushort firstLeaf = 0, ushort leafCount = 1, byte solid = 6, int skin = 0, float fadeMin = 0, float fadeMax = 0, float fadeScale = 1, uint flags = 0)
    {
        return T.B(w =>
        {
            // Fields 2 + 2 + 2 + 1 + 1 bytes after origin and angles make 32 bytes so far.
            w.Floats(origin); w.Floats(angles); w.Write(model); w.Write(firstLeaf); w.Write(leafCount); w.Write(solid); w.Write((byte)0);
            // The origin is written a second time after the fade distances; the fields add up to
            // 72 bytes per prop.
            w.Write(skin); w.Write(fadeMin); w.Write(fadeMax); w.Floats(origin); w.Write(fadeScale); w.Write(0); w.Write(flags); w.Write(0);
        });
    }
    /// <summary>Texture names (lumps 43/44), one texdata (lump 2) and one texinfo (lump 6) per name, with its flags.</summary>
    public Bsp Materials(string[] names, int[] flags)
    {
        var strings = new MemoryStream(); var table = new List<int>();
        // Records each name's byte offset before appending it with its terminating zero, so
        // table[i] points at names[i].
        foreach (string n in names) { table.Add((int)strings.Length); byte[] b = Encoding.ASCII.GetBytes(n + "\0"); strings.Write(b, 0, b.Length); }
        Lumps[43] = strings.ToArray(); Lumps[44] = T.B(w => table.ForEach(w.Write));
        // 32-byte texdata entries: three reflectivity floats, name index i, and four ints of 64.
        Lumps[2] = T.B(w => { for (int i = 0; i < names.Length; i++) { w.Floats(0.5f, 0.5f, 0.5f); w.Write(i); w.Write(64); w.Write(64); w.Write(64); w.Write(64); } });
        // 72-byte texinfo entries: 64 zero bytes, flags[i], then texdata i, so flags needs at
        // least as many items as names.
        Lumps[6] = T.B(w => { for (int i = 0; i < names.Length; i++) { w.Write(new byte[64]); w.Write(flags[i]); w.Write(i); } });
        return this;
    }
}

/// <summary>Small Hammer VMF texts: axis-aligned box solids with outward planes, entities and the world.</summary>
static class Vmf
{
    /// <summary>Three points per face (+z, -z, +x, -x, +y, -y) in the order that gives the outward normal.</summary>
    public static double[][][] Points(double[] a, double[] b)
    {
        return new[] {
            new[] { new[] { a[0], b[1], b[2] }, new[] { b[0], b[1], b[2] }, new[] { b[0], a[1], b[2] } },
            new[] { new[] { a[0], a[1], a[2] }, new[] { b[0], a[1], a[2] }, new[] { b[0], b[1], a[2] } },
            new[] { new[] { b[0], a[1], b[2] }, new[] { b[0], b[1], b[2] }, new[] { b[0], b[1], a[2] } },
            new[] { new[] { a[0], b[1], b[2] }, new[] { a[0], a[1], b[2] }, new[] { a[0], a[1], a[2] } },
            new[] { new[] { b[0], b[1], b[2] }, new[] { a[0], b[1], b[2] }, new[] { a[0], b[1], a[2] } },
            new[] { new[] { a[0], a[1], b[2] }, new[] { b[0], a[1], b[2] }, new[] { b[0], a[1], a[2] } } };
    }
    public static double[][] Planes(double[] a, double[] b)
    {
        // Each plane is an outward unit normal followed by its distance, matching the face order
        // of Points.
        return new[] { new[] { 0, 0, 1, b[2] }, new[] { 0, 0, -1, -a[2] }, new[] { 1, 0, 0, b[0] }, new[] { -1, 0, 0, -a[0] }, new[] { 0, 1, 0, b[1] }, new[] { 0, -1, 0, -a[1] } };
    }
    /// <summary>
    /// Formats each point as "(x y z)" with the invariant culture, so decimals always use a dot.
    /// </summary>
    public static string Plane(double[][] p) { return string.Join(" ", p.Select(v => "(" + string.Join(" ", v.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")")); }
    /// <summary>A solid with id <paramref name="id"/> and its sides id+1..id+6; materials[i] for face i, else the last.</summary>
    public static string Box(int id, double[] a, double[] b, params string[] materials)
    {
        // An empty materials array throws at the Math.Min index below, because it becomes -1.
        var s = new StringBuilder("\tsolid\r\n\t{\r\n\t\t\"id\" \"" + id + "\"\r\n"); var points = Points(a, b);
        for (int i = 0; i < 6; i++)
            s.Append("\t\tside\r\n\t\t{\r\n\t\t\t\"id\" \"" + (id + 1 + i) + "\"\r\n\t\t\t\"plane\" \"" + Plane(points[i]) + "\"\r\n\t\t\t\"material\" \"" + materials[Math.Min(i, materials.Length - 1)]
                + "\"\r\n\t\t\t\"uaxis\" \"[1 0 0 0] 0.25\"\r\n\t\t\t\"vaxis\" \"[0 -1 0 0] 0.25\"\r\n\t\t}\r\n");
        return s.Append("\t}\r\n").ToString();
    }
    /// <summary>
    /// body must be complete key lines ending in CRLF, since "}" follows directly.
    /// </summary>
    public static string Entity(int id, string classname, string body = "") { return "entity\r\n{\r\n\t\"id\" \"" + id + "\"\r\n\t\"classname\" \"" + classname + "\"\r\n" + body + "}\r\n"; }
    /// <summary>
    /// The world always takes id 1, and body is inserted before its closing brace.
    /// </summary>
    public static string World(string body = "") { return "versioninfo\r\n{\r\n\t\"editorversion\" \"400\"\r\n}\r\nworld\r\n{\r\n\t\"id\" \"1\"\r\n\t\"classname\" \"worldspawn\"\r\n" + body + "}\r\n"; }
}
