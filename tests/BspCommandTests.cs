/*
 * Builds small synthetic BSP, VMF, model and archive files in temporary folders, runs each
 * BSP-level command on them, and checks exit codes, printed text, JSON status and the bytes
 * written. Several tests also check that a refused or no-op run leaves its input files byte for
 * byte unchanged. Commands that end with a JSON report are read through Report. Mdl, Vvd and Vhv
 * make minimal model files whose checksums are chosen so that pairs match or differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>The BSP-level commands on synthetic maps: fps, props, surfaces, modeles, halos, ciel-rad, vhv, vtf, composant.</summary>
public class BspCommandTests
{
    static readonly float[] Zero3 = new float[3];
    /// <summary>
    /// The command prints its JSON report as the last non-empty line, so only that line is parsed.
    /// </summary>
    static Dictionary<string, object> Report(T.Result r) { return T.Parse(r.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Last()); }
    /// <summary>
    /// Finds the static prop game lump. The game lump directory holds a count, then 16-byte entries
    /// with the id at +4 and the absolute file offset and length at +12 and +16. Returns null when
    /// no entry carries Bsp.SprpId.
    /// </summary>
    static byte[] Sprp(byte[] file)
    {
        byte[] game = Bsp.Lump(file, 35);
        for (int i = 0; i < BitConverter.ToInt32(game, 0); i++)
            if (BitConverter.ToUInt32(game, 4 + i * 16) == Bsp.SprpId) return file.Skip(BitConverter.ToInt32(game, 12 + i * 16)).Take(BitConverter.ToInt32(game, 16 + i * 16)).ToArray();
        return null;
    }
    static byte[] Mdl(uint checksum)
    {
        // A 408-byte model header: the IDST ident, version 48, the checksum at byte 8, and 408 at
        // byte 76 as the file length.
        var b = new byte[408]; Encoding.ASCII.GetBytes("IDST").CopyTo(b, 0);
        BitConverter.GetBytes(48).CopyTo(b, 4); BitConverter.GetBytes(checksum).CopyTo(b, 8); BitConverter.GetBytes(408).CopyTo(b, 76); BitConverter.GetBytes(16).CopyTo(b, 152);
        // Twelve floats from byte 104; each group of six is -8, -8, -8, 8, 8, 8, giving the same
        // 16-unit cube twice.
        for (int i = 0; i < 12; i++) BitConverter.GetBytes(i % 6 < 3 ? -8f : 8f).CopyTo(b, 104 + i * 4);
        return b;
    }
    static byte[] Vvd(uint checksum)
    {
        return T.B(w =>
        {
            // The header totals 4+4+4+4+4+28+4+4+4+4 = 64 bytes, so the 64 written here points
            // just past it, at the first vertex.
            w.Name("IDSV", 4); w.Write(4); w.Write(checksum); w.Write(1); w.Write(2); w.Write(new byte[28]); w.Write(0); w.Write(0); w.Write(64); w.Write(0);
            // Two 48-byte vertices at (-8,-8,-8) and (8,8,8), matching the cube in Mdl.
            foreach (float c in new[] { -8f, 8f }) { w.Write(new byte[16]); w.Floats(c, c, c); w.Write(new byte[20]); }
        });
    }
    /// <summary>Two clusters split by the plane x=0 that do not see each other; one prop at x=100 whose entry references both leaves.</summary>
    static Bsp FpsMap(bool vis)
    {
        var bsp = new Bsp().Props(new[] { "models/test/crate.mdl" }, new ushort[] { 0, 1 }, Bsp.Prop(new float[] { 100, 0, 0 }, Zero3, 0, 0, 2));
        // A single plane with normal (1,0,0) at distance 0.
        bsp.Lumps[1] = T.B(w => { w.Floats(1, 0, 0, 0); w.Write(0); });
        // One node on plane 0 whose children -1 and -2 are leaves 0 and 1; x=100 is on the front
        // side, leaf 0.
        bsp.Lumps[5] = T.B(w => { w.Write(0); w.Write(-1); w.Write(-2); w.Write(new byte[20]); });
        // Leaf 0 is in cluster 0 and leaf 1 in cluster 1; the leaf lump is marked as version 1.
        bsp.Lumps[10] = T.B(w => { for (short c = 0; c < 2; c++) { w.Write(0); w.Write(c); w.Write(new byte[26]); } }); bsp.Versions[10] = 1;
        bsp.Lumps[14] = new byte[48];
        // Visibility for 2 clusters. The header is 4 + 2·8 = 20 bytes, so cluster 0's sets start
        // at byte 20 and cluster 1's at 21. Bytes 1 and 2 set only each cluster's own bit.
        if (vis) bsp.Lumps[4] = T.B(w => { w.Write(2); w.Write(20); w.Write(20); w.Write(21); w.Write(21); w.Write((byte)1); w.Write((byte)2); });
        // The pak holds the crate model and its vertex file, both with checksum 77.
        bsp.Lumps[40] = T.Zip(new Dictionary<string, byte[]> { { "models/test/crate.mdl", Mdl(77) }, { "models/test/crate.vvd", Vvd(77) } });
        return bsp;
    }

    [Fact]
    public void FpsShortensThePropReferencesOfASeparateClusterInANewCopy()
    {
        Environment.SetEnvironmentVariable("PELDAVAN_SEVENZIP", "/usr/bin/7z");
        string dir = T.Dir(), bsp = T.Write(dir, "carte.bsp", FpsMap(true).Build()), output = Path.Combine(dir, "out", "carte_fps.bsp");
        byte[] before = File.ReadAllBytes(bsp);
        // With four arguments the command only analyses and reports one prop to change.
        var analysis = Report(T.Run("fps", bsp, dir, Path.Combine(dir, "travail")));
        Assert.Equal("READY", analysis["status"]); Assert.Equal(1, analysis["changed_props"]);
        var r = T.Run("fps", bsp, dir, Path.Combine(dir, "travail"), output);
        // Progress lines are printed before the final JSON line.
        Assert.Contains("Lecture et vérification de la carte", r.Output);
        var optimized = Report(r);
        Assert.Equal("OPTIMIZED", optimized["status"]); Assert.Equal(1, optimized["references_after"]);
        // The source map stays identical; the change exists only in the new copy under out.
        Assert.Equal(before, File.ReadAllBytes(bsp));
        byte[] sprp = Sprp(File.ReadAllBytes(output)); int leaves = BitConverter.ToInt32(sprp, 132);
        // In the new static prop lump, the one 128-byte name entry ends at 132. The leaf list now
        // holds 1 entry, leaf 0 at 136, and the prop count 1 is at 138.
        Assert.Equal(new object[] { 1, 0, 1 }, new object[] { leaves, (int)BitConverter.ToUInt16(sprp, 136), BitConverter.ToInt32(sprp, 138) });
        // Props now start at 142 instead of 144 because one 2-byte leaf entry is gone; the prop's
        // leaf count at +28 is 1.
        Assert.Equal(1, BitConverter.ToUInt16(sprp, 142 + 28));
        // The prop's first 26 bytes (origin, angles and model index) survive the 2-byte shift
        // unchanged.
        Assert.Equal(Sprp(before).Skip(144).Take(26), sprp.Skip(142).Take(26));
    }

    [Fact]
    public void FpsRefusesMapsWithoutVisibilityOrOfAnotherVersion()
    {
        string dir = T.Dir();
        var noVis = Report(T.Run("fps", T.Write(dir, "a.bsp", FpsMap(false).Build()), dir, Path.Combine(dir, "w")));
        // Without a visibility lump, the status is UNSUPPORTED with a reason instead of a failure.
        Assert.Equal("UNSUPPORTED", noVis["status"]); Assert.StartsWith("Visibilité absente : la map peut fuir", (string)noVis["reason"]);
        var old = FpsMap(true); old.Version = 19;
        var v19 = Report(T.Run("fps", T.Write(dir, "b.bsp", old.Build()), dir, Path.Combine(dir, "w")));
        Assert.Equal("Ce mode accepte les cartes BSP Source version 20.", v19["reason"]);
    }

    static string PropsVmf(int skin)
    {
        // The second prop uses a backslash model path and yaw -270, which must compare equal to
        // models/b.mdl and yaw 90 in the BSP for the PASS below.
        return Vmf.World() + Vmf.Entity(2, "prop_static", "\t\"model\" \"models/a.mdl\"\r\n\t\"origin\" \"10 20 30\"\r\n\t\"angles\" \"0 90 0\"\r\n\t\"skin\" \"1\"\r\n\t\"solid\" \"6\"\r\n\t\"fademindist\" \"-1\"\r\n\t\"fademaxdist\" \"0\"\r\n\t\"fadescale\" \"1\"\r\n")
            + Vmf.Entity(3, "prop_static", "\t\"model\" \"models\\\\b.mdl\"\r\n\t\"origin\" \"-5 0 8\"\r\n\t\"angles\" \"0 -270 0\"\r\n\t\"skin\" \"" + skin + "\"\r\n\t\"solid\" \"0\"\r\n\t\"fademindist\" \"500\"\r\n\t\"fademaxdist\" \"900\"\r\n\t\"fadescale\" \"1\"\r\n");
    }

    [Fact]
    public void PropsPassWhenTheVmfKeepsTheBspPropsInOrderAndNameTheDifferingField()
    {
        string dir = T.Dir(), bsp = T.Write(dir, "carte.bsp", new Bsp().Props(new[] { "models/a.mdl", "models/b.mdl" }, new ushort[] { 0 },
            Bsp.Prop(new float[] { 10, 20, 30 }, new float[] { 0, 90, 0 }, 0, skin: 1), Bsp.Prop(new float[] { -5, 0, 8 }, new float[] { 0, 90, 0 }, 1, solid: 0, fadeMin: 500, fadeMax: 900)).Build());
        var pass = T.Run("props", bsp, T.Write(dir, "final.vmf", PropsVmf(0)));
        Assert.StartsWith("PROPS STATIQUES : 2 / 2 présents", pass.Output); Assert.Equal("PASS", Report(pass)["status"]);
        // Skin 2 on the second entity is the only difference, so exactly one example, at native
        // index 1, names skin.
        var mismatch = Report(T.Run("props", bsp, T.Write(dir, "autre.vmf", PropsVmf(2))));
        Assert.Equal("MISMATCH", mismatch["status"]);
        var example = (Dictionary<string, object>)((object[])mismatch["difference_examples"]).Single();
        Assert.Equal(1, example["native_index"]); Assert.Equal(new object[] { "skin" }, example["fields"]);
        var v19 = new Bsp { Version = 19 };
        // A version 19 map is reported through the JSON status as UNSUPPORTED.
        Assert.Equal("UNSUPPORTED", Report(T.Run("props", T.Write(dir, "v19.bsp", v19.Build()), Path.Combine(dir, "final.vmf")))["status"]);
    }

    /// <summary>
    /// Writes one 56-byte face per texinfo index, with the index as a short at byte 10.
    /// </summary>
    static Bsp Faces(Bsp bsp, params short[] texinfo) { bsp.Lumps[7] = T.B(w => { foreach (short t in texinfo) { w.Write(new byte[10]); w.Write(t); w.Write(new byte[44]); } }); return bsp; }

    [Fact]
    public void SurfacesHideToolTriggersWithNodrawAndAPrivateMaterial()
    {
        // Texinfo 0 uses tools/toolstrigger with flags 0, and texinfo 1 uses concrete/wall with
        // 0x400. The faces point at 0, 1 and 1, so exactly one face uses the tool material.
        string dir = T.Dir(), bsp = T.Write(dir, "carte.bsp", Faces(new Bsp().Materials(new[] { "tools/toolstrigger", "concrete/wall" }, new[] { 0, 0x400 }), 0, 1, 1).Build());
        var r = T.Run("surfaces", bsp);
        Assert.Equal(0, r.Code); Assert.Contains("Texinfo flags | SURF_NODRAW (0x80) : 1", r.Output); Assert.Contains("Faces utilisant ces matériaux : 1", r.Output);
        byte[] file = File.ReadAllBytes(bsp), texinfo = Bsp.Lump(file, 6);
        // Texinfo records are 72 bytes with flags at +64. The tool entry now holds 0x80, while the
        // other entry at 72 + 64 = 136 keeps 0x400.
        Assert.Equal(new[] { 0x80, 0x400 }, new[] { BitConverter.ToInt32(texinfo, 64), BitConverter.ToInt32(texinfo, 136) });
        string vmt = Encoding.UTF8.GetString(T.Unzip(Bsp.Lump(file, 40))["materials/mapatelier/utility_nodraw/toolstrigger_v1.vmt"]);
        Assert.Contains("\"$no_draw\" \"1\"", vmt);
        string plain = T.Write(dir, "plain.bsp", Faces(new Bsp().Materials(new[] { "concrete/wall" }, new[] { 0 }), 0).Build()); byte[] before = File.ReadAllBytes(plain);
        // A map without tool materials still exits 0 and keeps its bytes.
        Assert.Equal(0, T.Run("surfaces", plain).Code); Assert.Equal(before, File.ReadAllBytes(plain));
    }

    [Fact]
    public void ModelsEnterThePakWhenTheirProofAndBothPosesMatch()
    {
        // The proof carries this VMF's geometry fingerprint, so it only applies to this prepared
        // VMF.
        string dir = T.Dir(), vmf = T.Write(dir, "carte.vmf", Vmf.World(Vmf.Box(2, new double[] { 0, 0, 0 }, new double[] { 64, 64, 64 }, "concrete/floor")));
        var files = new Dictionary<string, byte[]> { { "models/props/crate.mdl", Mdl(5) }, { "models/props/crate.vvd", Vvd(5) } };
        byte[] zip = T.Zip(files); string archive = T.Write(dir, "famille.zip", zip);
        var proof = new Dictionary<string, object> { {"model", "models/props/crate.mdl"}, {"prepared_geometry_fingerprint_sha256", ProvenBrushRecovery.GeometryFingerprint(File.ReadAllText(vmf))},
            {"source_props", new object[] { new Dictionary<string, object> { {"origin", new[] { 1, 2, 3 }}, {"angles", new[] { 0, 90, 0 }} }, new Dictionary<string, object> { {"origin", new[] { -40, 0, 0 }}, {"angles", new[] { 0, 0, 0 }} } }},
            {"rigid_transform", new Dictionary<string, object> { {"yaw", 0}, {"translation", new[] { 100, 200, -50 }} }}, {"zip_sha256", T.Sha(zip)},
            {"files", files.Select(f => new Dictionary<string, object> { {"path", f.Key}, {"sha256", T.Sha(f.Value)} }).ToArray()}, {"canonical_geometry_checksum", 5} };
        string json = T.Write(dir, "preuve.json", T.Json(proof));
        // Expected placement: (-40,0,0) plus the translation (100,200,-50) is (60,200,-50), and
        // (1,2,3) becomes (101,202,-47) with yaw 90. A nonzero dx moves the first prop off that
        // pose.
        Func<float, Bsp> map = dx => { var b = new Bsp().Props(new[] { "models/props/crate.mdl", "models/props/other.mdl" }, new ushort[] { 0 },
            Bsp.Prop(new float[] { 60 + dx, 200, -50 }, Zero3, 0), Bsp.Prop(new float[] { 101, 202, -47 }, new float[] { 0, 90, 0 }, 0), Bsp.Prop(Zero3, Zero3, 1));
            // The existing pak has a 3-byte crate.mdl that differs from the archived one, plus an
            // unrelated material that must survive.
            b.Lumps[40] = T.Zip(new Dictionary<string, byte[]> { { "models/props/crate.mdl", new byte[] { 1, 2, 3 } }, { "materials/keep.vmt", T.Utf8("\"LightmappedGeneric\" {}") } }); return b; };
        string bsp = T.Write(dir, "carte.bsp", map(0).Build());
        var r = T.Run("modeles", bsp, vmf, json, archive);
        Assert.Equal(0, r.Code); Assert.Contains("Composants originaux inchangés : 2", r.Output);
        var pak = T.Unzip(Bsp.Lump(File.ReadAllBytes(bsp), 40));
        // The archived model replaces the pak's own, its vertex file is added, and the unrelated
        // material is kept.
        Assert.Equal(new[] { "materials/keep.vmt", "models/props/crate.mdl", "models/props/crate.vvd" }, pak.Keys.OrderBy(k => k));
        Assert.Equal(files["models/props/crate.mdl"], pak["models/props/crate.mdl"]);
        string moved = T.Write(dir, "ailleurs.bsp", map(8).Build()); byte[] before = File.ReadAllBytes(moved);
        // Shifting one prop by 8 units gives a single refusal line, and the map keeps its bytes.
        Assert.Equal("Priorité privée de modèles : non appliquée, position/orientation différente de la preuve.", T.Run("modeles", moved, vmf, json, archive).Output.Trim());
        Assert.Equal(before, File.ReadAllBytes(moved));
    }

    [Fact]
    public void HalosCopyTheCertifiedResourcesIntoThePrivateFolder()
    {
        string dir = T.Dir(), vmf = T.Write(dir, "carte.vmf", Vmf.World() + Vmf.Entity(2, "env_sprite_clientside") + Vmf.Entity(3, "env_sprite_clientside"));
        // Nineteen files: glow00 to glow09 are .vmt and glow10 to glow18 are .vtf, hence 10 VMT
        // and 9 VTF in the report.
        var files = Enumerable.Range(0, 19).ToDictionary(i => "materials/sprites/glow" + i.ToString("00") + (i < 10 ? ".vmt" : ".vtf"), i => T.Utf8("ressource " + i));
        byte[] zip = T.Zip(files); string archive = T.Write(dir, "halos.zip", zip);
        var proof = new Dictionary<string, object> { {"schema", "mapatelier-sprite-resource-closure-v1"}, {"prepared_geometry_fingerprint_sha256", ProvenBrushRecovery.GeometryFingerprint(File.ReadAllText(vmf))},
            {"expected_existing_sprite_count", 2}, {"preserve_missing_original_reference_at_user_request", true}, {"expected_missing_reference_count", 22}, {"missing_material", "sprites/tenyar_glow"},
            {"embedded_zip_sha256", T.Sha(zip)}, {"recovered_resources", 19},
            {"files", files.Select(f => new Dictionary<string, object> { {"path", f.Key}, {"runtime_sha_match", true}, {"source_bytes_unchanged", true}, {"sha256", T.Sha(f.Value)}, {"runtime_mounted_sha256", T.Sha(f.Value)}, {"size", f.Value.Length} }).ToArray()} };
        string json = T.Write(dir, "preuve.json", T.Json(proof)), privateDir = Path.Combine(dir, "privé");
        // The private folder is passed with a trailing separator, yet the printed copy path below
        // has a single separator.
        var r = T.Run("halos", vmf, json, archive, privateDir + Path.DirectorySeparatorChar);
        Assert.Equal(0, r.Code); Assert.Contains("Ressources exactes montées et certifiées : 19 (10 VMT,9 VTF)", r.Output);
        string copy = Path.Combine(privateDir, "materials", "sprites", "glow12.vtf");
        Assert.Contains("materials/sprites/glow12.vtf -> " + copy, r.Output); Assert.Equal(files["materials/sprites/glow12.vtf"], File.ReadAllBytes(copy));
        // Changing one file changes the archive hash, so the run with that archive is refused with
        // exit 1.
        files["materials/sprites/glow00.vmt"] = T.Utf8("autre");
        var refused = T.Run("halos", vmf, json, T.Write(dir, "autre.zip", T.Zip(files)), Path.Combine(dir, "privé2"));
        Assert.Equal(1, refused.Code); Assert.Equal("Archive des ressources de halos différente de sa preuve.", refused.Error.Trim());
    }

    static Bsp SkyMap()
    {
        // Both faces use texinfo 0, concrete/wall; texinfo 1 is the sky material with flags 0x4.
        var bsp = Faces(new Bsp().Materials(new[] { "concrete/wall", "tools/toolsskybox" }, new[] { 0, 0x4 }), 0, 0);
        // One plane at z=0 and three vertices lying in it.
        bsp.Lumps[1] = T.B(w => { w.Floats(0, 0, 1, 0); w.Write(2); }); bsp.Lumps[3] = T.B(w => w.Floats(0, 0, 0, 64, 0, 0, 64, 64, 0));
        bsp.Lumps[12] = T.B(w => { w.Write(0); w.Write((ushort)0); w.Write((ushort)1); }); bsp.Lumps[13] = T.B(w => { w.Write(0); w.Write(1); });
        bsp.Lumps[14] = T.B(w => { w.Write(new byte[40]); w.Write(0); w.Write(2); });
        return bsp;
    }
    static void Light(string bsp, int face, int at, byte value)
    {
        // Patches one byte of a face record in place, at the face lump's file offset plus face *
        // 56 + at.
        byte[] file = File.ReadAllBytes(bsp); file[BitConverter.ToInt32(file, 8 + 7 * 16) + face * 56 + at] = value; File.WriteAllBytes(bsp, file);
    }

    [Fact]
    public void TemporarySkyIsAddedForLightingThenRemovedKeepingOnlyTheLighting()
    {
        string dir = T.Dir(), bsp = T.Write(dir, "carte.bsp", SkyMap().Build()), snapshot = Path.Combine(dir, "ciel.snap");
        byte[] original = File.ReadAllBytes(bsp);
        string taken = T.Write(dir, "pris.snap", T.Utf8("autre"));
        // An existing snapshot file stops ciel-rad before the map changes.
        var kept = T.Run("ciel-rad", bsp, taken, "-1000", "-1000", "-500", "1000", "1000", "2000");
        Assert.Equal(1, kept.Code); Assert.Equal("Instantané déjà présent ou dossier absent, carte inchangée : " + taken, kept.Error.Trim()); Assert.Equal(original, File.ReadAllBytes(bsp));
        var r = T.Run("ciel-rad", bsp, snapshot, "-1000", "-1000", "-500", "1000", "1000", "2000");
        // Six SKY faces are added, taking the face lump from 2 to 8 records; face 2 uses the sky
        // texinfo 1.
        Assert.Equal(0, r.Code); Assert.StartsWith("Ciel temporaire pour le calcul d'éclairage : 6 faces SKY", r.Output);
        byte[] lit = File.ReadAllBytes(bsp);
        Assert.Equal(8 * 56, Bsp.Lump(lit, 7).Length); Assert.Equal(1, BitConverter.ToInt16(Bsp.Lump(lit, 7), 2 * 56 + 10)); Assert.True(File.Exists(snapshot));
        // Simulates a lighting pass by writing bytes 16 and 20 of every face; face f gets f + 1 at
        // byte 20.
        for (int f = 0; f < 8; f++) { Light(bsp, f, 16, 0); Light(bsp, f, 20, (byte)(f + 1)); }
        var back = T.Run("ciel-rad-retrait", bsp, snapshot);
        Assert.Equal(0, back.Code); Assert.Contains("restaurés octet pour octet", back.Output);
        byte[] restored = File.ReadAllBytes(bsp);
        // Planes, vertices, edges, surfedges and models come back byte for byte.
        foreach (int l in new[] { 1, 3, 12, 13, 14 }) Assert.Equal(Bsp.Lump(original, l), Bsp.Lump(restored, l));
        // Only the two original faces remain and keep their new lighting bytes. Faces 0 and 1 got
        // 1 and 2, at lump offsets 20 and 56 + 20 = 76.
        byte[] faces = Bsp.Lump(restored, 7), expected = Bsp.Lump(original, 7); expected[16] = expected[72] = 0; expected[20] = 1; expected[76] = 2;
        Assert.Equal(expected, faces);
        string other = T.Write(dir, "autre.bsp", SkyMap().Build()), otherSnapshot = Path.Combine(dir, "autre.snap");
        Assert.Equal(0, T.Run("ciel-rad", other, otherSnapshot, "0", "0", "0", "10", "10", "10").Code);
        // Byte 10 of face 1 is its texinfo index, outside the lighting fields. The restore
        // refuses, and 66 = 1 * 56 + 10 is the offset inside lump 7.
        Light(other, 1, 10, 1);
        var refused = T.Run("ciel-rad-retrait", other, otherSnapshot);
        Assert.Equal(1, refused.Code); Assert.Equal("Géométrie de face modifiée hors des champs d'éclairage : 7/66", refused.Error.Trim());
    }

    /// <summary>
    /// A minimal VHV: version 2, then the checksum that is compared to the model's.
    /// </summary>
    static byte[] Vhv(uint checksum) { return T.B(w => { w.Write(2); w.Write(checksum); w.Write(4); w.Write(4); w.Write(0); w.Write(0); w.Write(new byte[16]); }); }

    [Fact]
    public void VhvFilesMustMatchTheirModelChecksumAndCoverEveryVertexLitProp()
    {
        string dir = T.Dir(), bsp = T.Write(dir, "carte.bsp", new Bsp().Props(new[] { "models/props/crate.mdl" }, new ushort[] { 0 }, Bsp.Prop(Zero3, Zero3, 0), Bsp.Prop(Zero3, Zero3, 0)).Build());
        // Each staging folder gets the final model with checksum 1234 and one sp_<i>.vhv per given
        // file.
        Func<byte[][], string> staging = vhvs => { string s = T.Dir(); T.Write(s, "models/props/crate.mdl", Mdl(1234)); for (int i = 0; i < vhvs.Length; i++) T.Write(s, "sp_" + i + ".vhv", vhvs[i]); return s; };
        var ok = T.Run("vhv", bsp, staging(new[] { Vhv(1234), Vhv(1234) }));
        // Two VHV files for two props of one model pass with no errors.
        Assert.Equal(0, ok.Code); Assert.Contains("Fichiers VHV contrôlés : 2\r\nModèles distincts contrôlés : 1\r\nErreurs : 0", ok.Output);
        var wrong = T.Run("vhv", bsp, staging(new[] { Vhv(1234), Vhv(999) }));
        Assert.Equal(1, wrong.Code); Assert.Contains("sp_1.vhv : checksum VHV 999 différent du MDL final 1234 (models/props/crate.mdl).", wrong.Output);
        var missing = T.Run("vhv", bsp, staging(new[] { Vhv(1234) }));
        // With only sp_0 present, prop 1 is reported as lacking its VHV.
        Assert.Equal(1, missing.Code); Assert.Contains("LDR : VHV absent pour le prop 1 (models/props/crate.mdl).", missing.Output);
        // An empty staging folder gives a delivery refusal.
        Assert.Contains("livraison refusée", T.Run("vhv", bsp, staging(new byte[0][])).Output);
        // Prop 1 carries flag 0x40, reported as disablevertexlighting, so one VHV is enough and a
        // second file is flagged.
        string unlit = T.Write(dir, "sans-vhv.bsp", new Bsp().Props(new[] { "models/props/crate.mdl" }, new ushort[] { 0 }, Bsp.Prop(Zero3, Zero3, 0), Bsp.Prop(Zero3, Zero3, 0, flags: 0x40)).Build());
        Assert.Equal(0, T.Run("vhv", unlit, staging(new[] { Vhv(1234) })).Code);
        Assert.Contains("sp_1.vhv : fichier présent malgré disablevertexlighting.", T.Run("vhv", unlit, staging(new[] { Vhv(1234), Vhv(1234) })).Output);
    }

    [Fact]
    public void ReadSprpBytesReturnsTheStaticPropLump()
    {
        byte[] file = new Bsp().Props(new[] { "models/a.mdl" }, new ushort[] { 3 }, Bsp.Prop(new float[] { 1, 2, 3 }, Zero3, 0)).Build();
        // Both readers must return the same static prop lump bytes for a map whose leaf list holds
        // 3.
        Assert.Equal(Sprp(file), VertexLightingCompatibility.ReadSprpBytes(T.Write(T.Dir(), "carte.bsp", file)));
    }

    [Fact]
    public void VtfLeavesAnotherVersionOfThePinnedResourceUnchanged()
    {
        // A 1x1 VTF written at the pinned resource path, with bytes that differ from the expected
        // resource.
        string staging = T.Dir(), path = T.Write(staging, "materials/melberex_brivovo/melberex_naruto/v1/konoha/models/akimichi/mat_crab_joints.vtf",
            T.B(w => { w.Name("VTF", 4); w.Write(7); w.Write(2); w.Write(80); w.Write((ushort)1); w.Write((ushort)1); w.Write(new byte[32]); w.Write(13); w.Write(new byte[56]); }));
        byte[] before = File.ReadAllBytes(path);
        var r = T.Run("vtf", staging);
        // The differing version is reported with its hash but left unchanged.
        Assert.Equal(0, r.Code); Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Contains("another original resource version, left unchanged.", r.Output); Assert.Contains("Untested tiny compressed VTF source; no pixel or metadata change performed", r.Output);
        Assert.Contains("\"reason\":\"different_source_hash\",\"sha256\":\"" + T.Sha(before) + "\"", r.Output);
        // An empty staging folder gives exactly one message line and a not_present manifest.
        Assert.Equal(new[] { "VTF metadata compatibility: no matching resource in this job.", "{\"applied\":false,\"reason\":\"not_present\"}" }, T.Run("vtf", T.Dir()).Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void ComponentsInstallOnceAndRefuseUnknownFilesNamesAndTheSystemLauncher()
    {
        string dir = T.Dir(), source = T.Write(dir, "m1p-nouveau.exe", T.Utf8("composant privé v2")), target = T.Dir(), destination = Path.Combine(target, "m1p.exe");
        // Running twice: the second run finds identical bytes, so the write time is unchanged and
        // no backup folder appears.
        Assert.Equal(0, T.Run("composant", source, destination).Code);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(destination));
        DateTime written = File.GetLastWriteTimeUtc(destination);
        Assert.Equal(0, T.Run("composant", source, destination).Code);
        Assert.Equal(written, File.GetLastWriteTimeUtc(destination)); Assert.False(Directory.Exists(Path.Combine(target, ".mapatelier-backups")));
        T.Write(target, "hpcfix.exe", T.Utf8("inconnu"));
        // An unrecognised file already at the name, a name outside the component list, and cmd.exe
        // each fail with exit 1 and the given message prefix.
        var cases = new[] { Tuple.Create("hpcfix.exe", "Un fichier différent non reconnu existe déjà"), Tuple.Create("outil.exe", "Ce nom n'est pas un composant privé MapAtelier"), Tuple.Create("cmd.exe", "Le dossier Windows ne peut pas être qualifié") };
        foreach (var c in cases)
        {
            var r = T.Run("composant", source, Path.Combine(target, c.Item1));
            Assert.Equal(1, r.Code); Assert.StartsWith(c.Item2, r.Error);
        }
        // The refused run leaves the unrecognised existing file as it was.
        Assert.Equal("inconnu", File.ReadAllText(Path.Combine(target, "hpcfix.exe")));
    }
}
