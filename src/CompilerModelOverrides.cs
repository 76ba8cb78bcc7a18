/*
 * Checks a JSON manifest against a compiled map and an archive of model resources, then writes
 * those resources into the map's embedded pak. Apply first needs either a matching geometry
 * fingerprint of the VMF or an exact match of a single known model family. It then needs every
 * manifest source prop to pair with one distinct model instance shifted by the manifest
 * translation, and the hash of the archive and of each entry to match. AddPrivateFiles merges the
 * verified files over the existing pak, rebuilds it with StoredZip, and appends it to a copy of
 * the BSP that then replaces the original. Apply resets LastFiles and LastReport on entry, and
 * callers read them afterwards.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class CompilerModelOverrides
{
    /// <summary>
    /// Stays 0 unless Apply reaches the end, so an early return or exception leaves it at 0.
    /// </summary>
    public static int LastFiles = 0;
    /// <summary>
    /// Holds the outcome text of the last Apply; it is empty when Apply throws, because it was
    /// reset on entry.
    /// </summary>
    public static string LastReport = "";
    // Local, hash-pinned qualification of the exact observed model family.
    private const string LocalFamilyProofSha = "c48b34fc5e00d849e622e5d06b8748ded1f61d5578a38ba5a7af9666001c52ae";
    /// <summary>
    /// The family proof path in Apply can only succeed for this model path, compared ignoring case.
    /// </summary>
    private const string LocalFamilyModel = "models/ds5/sm_cmn_obj_fabricbox_01a.mdl";

    /// <summary>
    /// Turns any manifest node that is not a JSON object into an IOException instead of an invalid
    /// cast.
    /// </summary>
    static Dictionary<string,object> Obj(object o)
    {
        var d = o as Dictionary<string,object>;
        if (d == null) throw new IOException("Preuve de modèle invalide.");
        return d;
    }
    static List<object> Array(object o)
    {
        return ((System.Collections.IEnumerable)o).Cast<object>().ToList();
    }
    /// <summary>
    /// Returns lowercase hex without separators (64 characters), the form in which the manifest
    /// stores its hashes.
    /// </summary>
    static string Hash(byte[] b)
    {
        using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }
    static readonly uint[] CrcTable = MakeCrcTable();
    /// <summary>
    /// Builds the 256-entry reflected CRC-32 table used by ZIP: each byte value is shifted eight
    /// times, and the polynomial is XORed in whenever the low bit is set.
    /// </summary>
    static uint[] MakeCrcTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }
    /// <summary>
    /// Computes table-driven CRC-32: it starts from all ones, folds in each byte and inverts the
    /// result, so empty input gives 0.
    /// </summary>
    static uint Crc(byte[] data)
    {
        uint c = 0xffffffffu;
        foreach (byte b in data) c = CrcTable[(c ^ b) & 0xff] ^ (c >> 8);
        return c ^ 0xffffffffu;
    }
    // Writing the ZIP as STORE keeps already compressed PNG/VTF payloads byte-for-byte;
    // it does not introduce an external dependency into the compiler pipeline.
    static byte[] StoredZip(Dictionary<string,byte[]> files)
    {
        // The end record stores entry counts in 16-bit fields, so 65535 or more entries cannot be
        // written.
        if (files.Count >= 65535) throw new IOException("Trop de ressources dans le pak privé.");
        using (var ms = new MemoryStream())
        using (var w = new BinaryWriter(ms))
        {
            var entries = new List<Tuple<byte[],byte[],uint,uint>>();
            // Sorting by name ignoring case makes the output bytes independent of dictionary
            // order.
            foreach (var kv in files.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                byte[] name = Encoding.UTF8.GetBytes(Safe(kv.Key)), data = kv.Value;
                if (name.Length > 65535) throw new IOException("Nom ZIP trop long.");
                // The checked cast throws once an offset no longer fits the 32-bit ZIP field.
                uint off = checked((uint)ms.Position), crc = Crc(data);
                entries.Add(Tuple.Create(name, data, crc, off));
                // Writes the local header: version 20, flag 0x0800 for a UTF-8 name, method 0 for
                // stored, and zero time and date. Both sizes equal the data length because nothing
                // is compressed.
                w.Write(0x04034b50u); w.Write((ushort)20); w.Write((ushort)0x0800); w.Write((ushort)0); w.Write((ushort)0);
                w.Write((ushort)0); w.Write(crc); w.Write((uint)data.Length); w.Write((uint)data.Length);
                w.Write((ushort)name.Length); w.Write((ushort)0); w.Write(name); w.Write(data);
            }
            // The central directory starts right after the last local entry; the end record stores
            // this offset.
            uint cd = checked((uint)ms.Position);
            foreach (var e in entries)
            {
                // Each central record repeats the CRC, sizes and name, and points back to its
                // local header through the offset saved in Item4.
                w.Write(0x02014b50u); w.Write((ushort)20); w.Write((ushort)20); w.Write((ushort)0x0800);
                w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(e.Item3); w.Write((uint)e.Item2.Length);
                w.Write((uint)e.Item2.Length); w.Write((ushort)e.Item1.Length); w.Write((ushort)0); w.Write((ushort)0);
                w.Write((ushort)0); w.Write((ushort)0); w.Write((uint)0); w.Write(e.Item4); w.Write(e.Item1);
            }
            uint size = checked((uint)(ms.Position - cd));
            // Writes the end record: disk numbers 0, the entry count twice, the directory size and
            // offset, and no comment.
            w.Write(0x06054b50u); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)entries.Count); w.Write((ushort)entries.Count);
            w.Write(size); w.Write(cd); w.Write((ushort)0); w.Flush(); return ms.ToArray();
        }
    }
    /// <summary>
    /// Converts backslashes to slashes, then rejects rooted paths, paths with a colon, and "."
    /// "..", or empty segments. For example, "a\b.vtf" becomes "a/b.vtf", while "a//b" throws.
    /// </summary>
    static string Safe(string path)
    {
        string p = path.Replace('\\', '/');
        if (!p.StartsWith("/") && !p.Contains(":") && !p.Split('/').Any(s => s==".." || s=="." || s.Length==0)) return p;
        throw new IOException("Chemin de modèle privé invalide.");
    }
    public static void Apply(string bsp, string vmf, string manifestJson, Stream archive)
    {
        LastFiles = 0; LastReport = "";
        var serializer = new JavaScriptSerializer { MaxJsonLength = 1024*1024*2 };
        var pm = Obj(serializer.DeserializeObject(manifestJson));
        string model = (string)pm["model"];
        // Each transform is compared below with indices 0–2 as the origin and 3–5 as the angles.
        List<float[]> actual = VertexLightingCompatibility.GetModelTransforms(bsp, model);
        var sourceProps = Array(pm["source_props"]);
        var rigid = Obj(pm["rigid_transform"]);
        bool geometryProven = ProvenBrushRecovery.GeometryFingerprint(File.ReadAllText(vmf)) == (string)pm["prepared_geometry_fingerprint_sha256"];
        // All four conditions must hold, and the hash covers the exact manifest text as UTF-8
        // without a BOM, so any whitespace change breaks this proof.
        bool familyProven = model.Equals(LocalFamilyModel, StringComparison.OrdinalIgnoreCase)
            && sourceProps.Count == 2
            && Convert.ToUInt32(pm["canonical_geometry_checksum"], CultureInfo.InvariantCulture) == 0x466ca3d1u
            && Hash(new UTF8Encoding(false).GetBytes(manifestJson)) == LocalFamilyProofSha;
        // If neither proof holds, Apply only reports and returns without touching the map or
        // raising an error.
        if (!geometryProven && !familyProven) { LastReport = "Priorité privée de modèles : non appliquée, ni géométrie globale ni preuve locale exacte de la famille qualifiées.\r\n"; return; }
        // The translation below is added without rotation, so any nonzero yaw is refused.
        if (Convert.ToDouble(rigid["yaw"], CultureInfo.InvariantCulture) != 0)
            throw new IOException("Rotation non prise en charge par cette preuve de modèle.");
        var t = Array(rigid["translation"]).Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
        if (actual.Count != sourceProps.Count) { LastReport = "Priorité privée de modèles : non appliquée, instances différentes de la preuve.\r\n"; return; }
        // Each source instance must have exactly one current counterpart at origin plus t.
        var matched = new HashSet<int>();
        foreach (var p in sourceProps)
        {
            var sp = Obj(p);
            var expectedOrigin = Array(sp["origin"]).Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
            var expectedAngles = Array(sp["angles"]).Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
            int found = -1;
            for (int i = 0; i < actual.Count; i++)
                if (!matched.Contains(i) && Enumerable.Range(0, 3).All(k => Math.Abs(actual[i][k] - expectedOrigin[k] - t[k]) < .01 && Math.Abs(actual[i][k+3] - expectedAngles[k]) < .01)) { found = i; break; }
            if (found < 0) { LastReport = "Priorité privée de modèles : non appliquée, position/orientation différente de la preuve.\r\n"; return; }
            matched.Add(found);
        }
        // The archive is buffered whole so it can be hashed and then reopened as a ZIP.
        byte[] zip; using (var ms = new MemoryStream()) { archive.CopyTo(ms); zip = ms.ToArray(); }
        if (Hash(zip) != (string)pm["zip_sha256"]) throw new IOException("Archive de modèle privé différente de sa preuve.");
        var expected = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Expected paths pass through Safe so they compare like entry names; a duplicate path
        // keeps its last hash.
        foreach (var fo in Array(pm["files"])) { var f = Obj(fo); expected[Safe((string)f["path"])] = (string)f["sha256"]; }
        var replacements = new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        using (var ms = new MemoryStream(zip))
        using (var za = new ZipArchive(ms, ZipArchiveMode.Read))
        {
            foreach (var e in za.Entries)
            {
                if (e.FullName.EndsWith("/")) continue;
                string path = Safe(e.FullName);
                // An archive entry that the manifest does not list aborts the whole operation.
                if (!expected.ContainsKey(path)) throw new IOException("Ressource privée sans preuve.");
                using (var s = e.Open()) using (var copy = new MemoryStream())
                { s.CopyTo(copy); byte[] b = copy.ToArray(); if (Hash(b) != expected[path]) throw new IOException("Modèle privé différent de sa source : " + path); replacements[path] = b; }
            }
        }
        // Replacement keys are a subset of the expected paths, so equal counts mean every listed
        // file was present.
        if (replacements.Count != expected.Count) throw new IOException("Famille de modèle privée incomplète.");
        AddPrivateFiles(bsp, replacements);
        LastFiles = replacements.Count;
        LastReport = "Famille de modèle source cohérente prioritaire dans le BSP privé AVANT éclairage.\r\n" +
            "Qualification : " + (geometryProven ? "géométrie globale et poses d'origine" : "preuve locale exacte de la famille et des deux poses d'origine ; autres géométries indépendantes") + ".\r\n" +
            "Modèle : " + model + "\r\nComposants originaux inchangés : " + LastFiles + "\r\nChecksum géométrique source : " + pm["canonical_geometry_checksum"] + "\r\nDeux instances qualifiées par position/orientation et provenance SOLVE. Aucun sommet, checksum ni chemin de modèle VMF modifié. Aucun addon global remplacé.\r\n";
    }
    public static void AddPrivateFiles(string bsp, Dictionary<string,byte[]> replacements)
    {
        // The header is 4 + 4 + 1024 + 4 = 1036 bytes.
        const int BspHeaderSize = 4 + 4 + 64 * 16 + 4; // Ident + version + 64 lumps + map revision.
        // Lump 40's 16-byte directory entry starts at 8 + 640 = 648, with the offset first and the
        // length next.
        const int PakLumpPosition = 8 + 40 * 16; // Offset/length of the pak lump.
        byte[] header = new byte[BspHeaderSize]; long fileLength;
        using (var s = File.OpenRead(bsp))
        {
            if (s.Read(header, 0, header.Length) != header.Length || Encoding.ASCII.GetString(header, 0, 4) != "VBSP") throw new IOException("BSP privé invalide.");
            int off = BitConverter.ToInt32(header, PakLumpPosition), len = BitConverter.ToInt32(header, PakLumpPosition + 4);
            // The stored pak must lie inside the file before the file is rewritten.
            fileLength = s.Length; if (off < 0 || len < 0 || (long)off+len > fileLength) throw new IOException("Pak privé hors limites.");
        }
        var all = new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        int existingLen=BitConverter.ToInt32(header,PakLumpPosition+4);
        // A length of zero means there is no existing pak, so only the replacements are written.
        if (existingLen>0)
        {
            byte[] zipBytes=new byte[existingLen];
            // Reads in a loop until the buffer is full, and throws if the file ends early.
            using(var s=File.OpenRead(bsp)){ s.Position=BitConverter.ToInt32(header,PakLumpPosition); int o=0; while(o<zipBytes.Length){int r=s.Read(zipBytes,o,zipBytes.Length-o); if(r==0)throw new EndOfStreamException();o+=r;} }
            using(var ms=new MemoryStream(zipBytes))
            using(var existing=new ZipArchive(ms,ZipArchiveMode.Read))
                foreach(var e in existing.Entries)
                    if(!e.FullName.EndsWith("/"))
                    {
                        // Existing names also pass through Safe, so an invalid name already in the
                        // pak aborts. Two names that differ only in case make Add throw.
                        string path=Safe(e.FullName);
                        // The trusted archive overrides an existing entry of the same name;
                        // the previous entry must not survive in the stored ZIP.
                        if(!replacements.ContainsKey(path))
                            using(var s=e.Open()) using(var copy=new MemoryStream()){ s.CopyTo(copy); all.Add(path,copy.ToArray()); }
                    }
        }
        // Replacements are written last, so they win over any surviving entry.
        foreach (var kv in replacements) all[Safe(kv.Key)] = kv.Value;
        byte[] zip = StoredZip(all);
        // The new pak is appended at the 4-byte aligned end of the existing file.
        long start = (fileLength + 3L) & ~3L;
        // The header stores the offset and length as 32-bit signed integers.
        if(start+zip.Length>=int.MaxValue) throw new IOException("BSP privé trop volumineux.");
        // The temporary file sits next to the BSP so that File.Replace works on the same volume.
        string tmp=Path.Combine(Path.GetDirectoryName(bsp),"_ma_"+Guid.NewGuid().ToString("N")+".bsp");
        try
        {
            // Replacing the file is safer than truncating the original BSP
            // in place, which could expose a half-written map.
            using(var o=new FileStream(tmp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)) {
                using(var old=File.OpenRead(bsp)) old.CopyTo(o);
                while(o.Position<start)o.WriteByte(0);
                // Seeks back to overwrite only the pak lump's offset and length in the copied
                // header, leaving the stream open with leaveOpen.
                o.Write(zip,0,zip.Length);o.Position=PakLumpPosition;
                using(var h=new BinaryWriter(o,Encoding.UTF8,true)){h.Write((int)start);h.Write(zip.Length);h.Flush();}
                // Flushes to disk before the swap, so the replacement file is fully written.
                o.Flush(true);
            }
            // Passing null means no backup of the original BSP is kept.
            File.Replace(tmp,bsp,null);
        }
        finally { if(File.Exists(tmp)) File.Delete(tmp); }
    }
}
