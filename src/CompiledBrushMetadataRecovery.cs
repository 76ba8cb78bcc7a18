using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Private copy of a compiled map for BSPSource: brush references checked, tool material names of MapSurfaceVisibility given back.</summary>
public static class CompiledBrushMetadataRecovery
{
    /// <summary>
    /// Group 1 captures the tool name, so mapatelier/utility_nodraw/toolstrigger_v1 maps back to
    /// tools/toolstrigger.
    /// </summary>
    static readonly Regex PrivateName = new Regex(@"^mapatelier/utility_nodraw/(toolstrigger|toolsareaportal)_v1$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads a 32-bit int only after checking that all four bytes lie inside the array, so every
    /// header or record read through it fails with IOException rather than an index error.
    /// </summary>
    internal static int I(byte[] b, int p) { if (p < 0 || p > b.Length - 4) throw new IOException("Champ BSP hors limites."); return BitConverter.ToInt32(b, p); }
    internal static byte[] Read(string bsp)
    {
        byte[] b = File.ReadAllBytes(bsp);
        // 1036 bytes is the 8-byte ident and version, plus 64 lump entries of 16 bytes, plus a
        // trailing 4-byte field.
        if (b.Length < 1036 || Encoding.ASCII.GetString(b, 0, 4) != "VBSP" || I(b, 4) != 20) throw new IOException("Seules les cartes BSP Source version 20 sont prises en charge.");
        // The offset plus length sum is widened to long so that two large ints cannot wrap around
        // and pass the bound check.
        for (int i = 0; i < 64; i++) { int o = I(b, 8 + i * 16), l = I(b, 12 + i * 16); if (o < 0 || l < 0 || (long)o + l > b.Length) throw new IOException("Une section du BSP sort du fichier : " + i); }
        return b;
    }
    internal static byte[] Lump(byte[] b, int index, int stride)
    {
        int o = I(b, 8 + index * 16), l = I(b, 12 + index * 16);
        // A nonzero int at byte 20 of an entry marks a compressed lump, which is refused. A stride
        // of 0, used for the string data lump, skips the whole-record check.
        if (I(b, 20 + index * 16) != 0 || (stride != 0 && l % stride != 0)) throw new IOException("Section BSP compressée ou incomplète : " + index);
        var r = new byte[l]; Buffer.BlockCopy(b, o, r, 0, l); return r;
    }
    static string Name(byte[] data, int offset)
    {
        if (offset < 0 || offset >= data.Length) throw new IOException("Nom de matériau BSP hors limites.");
        // A name must end with a NUL inside the lump; otherwise it is refused rather than read to
        // the end.
        int end = Array.IndexOf(data, (byte)0, offset); if (end < 0) throw new IOException("Nom de matériau BSP incomplet.");
        // Backslashes and case are folded here so the regex and the tools/ lookup compare names
        // the same way.
        return Encoding.UTF8.GetString(data, offset, end - offset).Replace('\\', '/').Trim().ToLowerInvariant();
    }

    public static string Prepare(string bsp, string diagnostic)
    {
        byte[] b = Read(bsp);
        byte[] planes = Lump(b, 1, 20), texinfo = Lump(b, 6, 72), brushes = Lump(b, 18, 12), sides = Lump(b, 19, 8);
        for (int i = 0; i < brushes.Length / 12; i++)
        {
            int first = I(brushes, i * 12), count = I(brushes, i * 12 + 4);
            // sides.Length / 8 is the number of brush sides; the long sum keeps first + count from
            // wrapping.
            if (first < 0 || count < 0 || (long)first + count > sides.Length / 8) throw new IOException("Le brush " + i + " sort des côtés de brush du BSP.");
            for (int s = first; s < first + count; s++)
            {
                // The texinfo index is read as signed, so -1 passes as a side without texinfo.
                int plane = BitConverter.ToUInt16(sides, s * 8), tex = BitConverter.ToInt16(sides, s * 8 + 2);
                if (plane >= planes.Length / 20 || tex < -1 || tex >= texinfo.Length / 72) throw new IOException("Le côté " + s + " du brush " + i + " référence un plan ou un texinfo hors du BSP.");
            }
        }
        byte[] texdata = Lump(b, 2, 32), strings = Lump(b, 43, 0), table = Lump(b, 44, 4);
        var names = Enumerable.Range(0, table.Length / 4).Select(i => Name(strings, I(table, i * 4))).ToList();
        // output is a clone of the whole file, so patches go to absolute offsets; dataOffset is
        // the texdata lump's file offset.
        var added = new List<string>(); byte[] output = (byte[])b.Clone(); int dataOffset = I(b, 8 + 2 * 16);
        for (int i = 0; i < texdata.Length / 32; i++)
        {
            int id = I(texdata, i * 32 + 12); if (id < 0 || id >= names.Count) throw new IOException("Texdata sans matériau valide.");
            Match m = PrivateName.Match(names[id]); if (!m.Success) continue;
            string original = "tools/" + m.Groups[1].Value.ToLowerInvariant();
            // Example: with names [a, mapatelier/utility_nodraw/toolsareaportal_v1],
            // tools/toolsareaportal is absent, so it gets index 2 and is queued once. A later
            // matching texdata finds it through IndexOf and reuses index 2.
            int index = names.IndexOf(original); if (index < 0) { index = names.Count; names.Add(original); added.Add(original); }
            Buffer.BlockCopy(BitConverter.GetBytes(index), 0, output, dataOffset + i * 32 + 12, 4);
        }
        if (added.Count > 0)
            using (var ms = new MemoryStream())
            {
                ms.Write(output, 0, output.Length);
                var newStrings = new MemoryStream(); newStrings.Write(strings, 0, strings.Length); var newTable = new MemoryStream(); newTable.Write(table, 0, table.Length);
                // Each new table entry is the byte offset where its name starts, which is the
                // string data length before the NUL-terminated name is appended.
                foreach (string name in added) { newTable.Write(BitConverter.GetBytes(checked((int)newStrings.Length)), 0, 4); byte[] n = Encoding.ASCII.GetBytes(name + "\0"); newStrings.Write(n, 0, n.Length); }
                foreach (var lump in new[] { Tuple.Create(43, newStrings.ToArray()), Tuple.Create(44, newTable.ToArray()) })
                {
                    while (ms.Length % 4 != 0) ms.WriteByte(0);
                    // Each rebuilt lump is appended at a 4-byte-aligned end and its header entry
                    // is repointed; the old lump bytes stay in place, unreferenced.
                    int offset = checked((int)ms.Length); ms.Position = offset; ms.Write(lump.Item2, 0, lump.Item2.Length);
                    ms.Position = 8 + lump.Item1 * 16; ms.Write(BitConverter.GetBytes(offset), 0, 4); ms.Write(BitConverter.GetBytes(lump.Item2.Length), 0, 4); ms.Position = ms.Length;
                }
                output = ms.ToArray();
            }
        string copy = Path.Combine(Path.GetFullPath(diagnostic), "00_Brushes_Decompilation.bsp");
        // An identical existing copy is accepted, so repeated runs succeed. Different content is
        // refused, and CreateNew avoids overwriting a file that appears in between.
        if (File.Exists(copy)) { if (!File.ReadAllBytes(copy).SequenceEqual(output)) throw new IOException("Une copie différente existe déjà : " + copy); }
        else using (var stream = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) stream.Write(output, 0, output.Length);
        return copy;
    }
}
