/*
 * Tests the two recovery passes by calling them directly on small synthetic BSP files built with
 * Bsp, next to the fixed one-box map held in Map. WorldlightRecovery.Apply gets four packed
 * worldlight records, either plain in lump 15 or LZMA-packed in lump 54. Its output is checked by
 * parsing the entities appended after Map, by inverting the intensity rule, and through the static
 * LastAdded, LastReport and LastManifestJson it leaves behind.
 * CompiledBrushMetadataRecovery.Prepare runs after MapSurfaceVisibility.Apply has rewritten tool
 * materials in place, and its copy is read back through the texture-name lumps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The two classes of the Mode 1 wrapper, by direct calls: WorldlightRecovery and CompiledBrushMetadataRecovery.</summary>
public class RecoveryTests
{
    /// <summary>
    /// Multiplier that turns degrees into radians.
    /// </summary>
    const double Deg = Math.PI / 180;
    /// <summary>
    /// The world holds one box with id 2 whose six sides take ids 3 to 8, so the highest id in Map
    /// is 8.
    /// </summary>
    static readonly string Map = Vmf.World(Vmf.Box(2, new double[] { 0, 0, 0 }, new double[] { 64, 64, 64 }, "concrete/floor"));

    /// <summary>vrad's forward rule: intensity_c = (c/255)^2.2 x brightness x ratio / 255.</summary>
    static float[] Intensity(double[] rgbBrightness, double ratio) { return Enumerable.Range(0, 3).Select(c => (float)(Math.Pow(rgbBrightness[c] / 255, 2.2) * rgbBrightness[3] * ratio / 255)).ToArray(); }
    /// <summary>
    /// Packs one 88-byte record in this order: origin, intensity and normal, a cluster of -1, type
    /// and style, then seven floats (stopdot, stopdot2, exponent, radius and the constant, linear
    /// and quadratic terms), then three ints. Intensity therefore starts at byte 12 of each record.
    /// Quadratic defaults to 1.
    /// </summary>
    public static byte[] Worldlight(float[] origin, float[] intensity, float[] normal, int type, int style, float stopdot = 0, float stopdot2 = 0, float exponent = 0, float radius = 0, float constant = 0, float linear = 0, float quadratic = 1)
    {
        return T.B(w => { w.Floats(origin); w.Floats(intensity); w.Floats(normal); w.Write(-1); w.Write(type); w.Write(style); w.Floats(stopdot, stopdot2, exponent, radius, constant, linear, quadratic); w.Write(0); w.Write(-1); w.Write(0); });
    }
    /// <summary>
    /// Angles of the spot direction that the first test expects to get back as pitch and yaw.
    /// </summary>
    static readonly double Pitch = -60, Yaw = 30;
    public static byte[] Records()
    {
        // Unit direction built from yaw and pitch: yaw 30 and pitch -60 give about (0.433, 0.25,
        // -0.866).
        var down = new[] { (float)(Math.Cos(Yaw * Deg) * Math.Cos(Pitch * Deg)), (float)(Math.Sin(Yaw * Deg) * Math.Cos(Pitch * Deg)), (float)Math.Sin(Pitch * Deg) };
        // Four records: a type 1 light with radius 512 and quadratic 1 (ratio 10000), a type 2
        // spot with cone cosines for 20° and 35° and all three attenuation terms 0 (ratio 1), a
        // type 1 light with style 32, and a type 3 record. The tests expect only the first two to
        // be added.
        return Worldlight(new float[] { 16, 32, 48.5f }, Intensity(new double[] { 255, 128, 64, 200 }, 10000), new float[3], 1, 0, radius: 512)
            .Concat(Worldlight(new float[] { -100, 0, 300 }, Intensity(new double[] { 90, 255, 180, 600 }, 1), down, 2, 0, (float)Math.Cos(20 * Deg), (float)Math.Cos(35 * Deg), 1, 0, 0, 0, 0))
            .Concat(Worldlight(new float[] { 0, 0, 0 }, Intensity(new double[] { 255, 255, 255, 100 }, 10000), new float[3], 1, 32))
            .Concat(Worldlight(new float[] { 0, 0, 0 }, new float[] { 1, 1, 1 }, new float[] { 0, 0, -1 }, 3, 0)).ToArray();
    }
    /// <summary>
    /// Parses only the text after the Map prefix, so just the appended entities are matched. Each
    /// block must use CRLF line ends and tab-indented quoted pairs, and a key repeated within one
    /// block makes ToDictionary throw.
    /// </summary>
    static List<Dictionary<string, string>> Added(string output)
    {
        return Regex.Matches(output.Substring(Map.Length), "entity\r\n\\{\r\n((?:\t\"[^\"]*\" \"[^\"]*\"\r\n)+)\\}").Cast<Match>()
            .Select(m => Regex.Matches(m.Groups[1].Value, "\"([^\"]*)\" \"([^\"]*)\"").Cast<Match>().ToDictionary(k => k.Groups[1].Value, k => k.Groups[2].Value)).ToList();
    }
    /// <summary>
    /// Splits on single spaces and parses with the invariant culture, so "16 32 48.5" gives three
    /// doubles.
    /// </summary>
    static double[] Numbers(string text) { return text.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray(); }
    /// <summary>
    /// Absolute tolerance check whose failure message shows both values.
    /// </summary>
    static void Near(double expected, double actual, double tolerance) { Assert.True(Math.Abs(expected - actual) <= tolerance, expected + " ≠ " + actual); }

    [Fact]
    public void WorldlightsBecomeLightAndSpotEntitiesWhoseKeysGiveBackTheRecords()
    {
        var bsp = new Bsp(); bsp.Lumps[15] = Records();
        string path = T.Write(T.Dir(), "carte.bsp", bsp.Build());
        string output = WorldlightRecovery.Apply(path, Map, "/usr/bin/7z");
        Assert.StartsWith(Map, output); Assert.Equal(2, WorldlightRecovery.LastAdded);
        var lights = Added(output);
        // Ids 9 and 10 are the two numbers that follow Map's highest id, 8.
        Assert.Equal(new[] { "9", "10" }, lights.Select(l => l["id"])); Assert.Equal(new[] { "light", "light_spot" }, lights.Select(l => l["classname"]));
        Assert.Equal("16 32 48.5", lights[0]["origin"]); Assert.Equal("512", lights[0]["_distance"]); Assert.Equal(lights[0]["_light"], lights[0]["_lightHDR"]);
        byte[] records = Records();
        for (int i = 0; i < 2; i++)
        {
            var l = lights[i]; double[] light = Numbers(l["_light"]);
            double c = double.Parse(l["_constant_attn"], CultureInfo.InvariantCulture), lin = double.Parse(l["_linear_attn"], CultureInfo.InvariantCulture), q = double.Parse(l["_quadratic_attn"], CultureInfo.InvariantCulture);
            // Rebuilds the ratio from the attenuation keys. The first light (quadratic 1) gives 0
            // + 0 + 10000, and the spot, whose three terms are all 0, falls back to 1. These match
            // the ratios used in Records.
            float[] again = Intensity(light, (c == 0 && lin == 0 && q == 0 ? 1 : c) + 100 * lin + 10000 * q);
            // Each channel must land within 3% of the stored float. For example, the first
            // record's red channel is 1 × 200 × 10000 / 255 ≈ 7843.1, which allows about ±235.
            for (int k = 0; k < 3; k++) { double stored = BitConverter.ToSingle(records, i * 88 + 12 + k * 4); Near(stored, again[k], stored * 0.03); }
        }
        var spot = lights[1]; double p = double.Parse(spot["pitch"], CultureInfo.InvariantCulture), y = Numbers(spot["angles"])[1];
        Assert.Equal(p, Numbers(spot["angles"])[0]); Near(Pitch, p, 1e-3); Near(Yaw, y, 1e-3);
        // Cones are compared through their cosines against the stopdot values that were written
        // into the record.
        Near(Math.Cos(20 * Deg), Math.Cos(double.Parse(spot["_inner_cone"], CultureInfo.InvariantCulture) * Deg), 1e-6);
        Near(Math.Cos(35 * Deg), Math.Cos(double.Parse(spot["_cone"], CultureInfo.InvariantCulture) * Deg), 1e-6);
        Assert.Contains("Styles commutables laissés de côté : 1\r\nTypes non ponctuels ignorés : 1", WorldlightRecovery.LastReport);
        var manifest = T.Parse(WorldlightRecovery.LastManifestJson);
        // The manifest numbers come back as int from JavaScriptSerializer, which is why they are
        // listed as ints: lump 15, 4 records, 2 added, 1 withheld, 1 skipped.
        Assert.Equal(new object[] { "mapatelier-worldlight-recovery-v1", 15, 4, 2, 1, 1, T.Sha(File.ReadAllBytes(path)) },
            new[] { "schema", "lump", "records", "added", "withheld_switchable_styles", "skipped_types", "source_bsp_sha256" }.Select(k => manifest[k]));
    }

    [Fact]
    public void WorldlightsAreNotAddedTwiceAndOnlyVersion20IsRead()
    {
        // The input map already holds a light_spot entity with id 9, and Apply must return it
        // unchanged.
        var bsp = new Bsp(); bsp.Lumps[15] = Records(); string dir = T.Dir(), path = T.Write(dir, "carte.bsp", bsp.Build()), lit = Map + Vmf.Entity(9, "light_spot");
        Assert.Equal(lit, WorldlightRecovery.Apply(path, lit, "/usr/bin/7z"));
        Assert.Equal(0, WorldlightRecovery.LastAdded); Assert.Contains("aucune lumière ajoutée, aucune duplication", WorldlightRecovery.LastReport);
        // Build writes this Version into the header, so the same lumps under version 19 must be
        // refused with an IOException.
        bsp.Version = 19;
        Assert.Throws<IOException>(() => WorldlightRecovery.Apply(T.Write(dir, "v19.bsp", bsp.Build()), Map, "/usr/bin/7z"));
    }

    /// <summary>The records as an LZMA lump 54. The .lzma file comes from xz-utils: Debian's p7zip-full unpacks .lzma but cannot create it (E_NOTIMPL).</summary>
    internal static Bsp Lzma(Bsp bsp, string dir)
    {
        byte[] raw = Records(); T.Write(dir, "w.bin", raw);
        // Needs xz on the PATH. Standard output is read to the end before WaitForExit so that a
        // full pipe cannot stall the child process.
        using (var p = Process.Start(new ProcessStartInfo("xz", "--format=lzma -k w.bin") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true })) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        // The .lzma file starts with 13 header bytes: 5 bytes of properties followed by an 8-byte
        // size. The uncompressed length is also stored in the lump directory's fourth field.
        byte[] lzma = File.ReadAllBytes(Path.Combine(dir, "w.bin.lzma")); bsp.FourCC[54] = raw.Length;
        // The lump is laid out as "LZMA", the uncompressed length, the compressed length without
        // that 13-byte header, the 5 property bytes, and then the stream that follows the header.
        bsp.Lumps[54] = T.B(w => { w.Name("LZMA", 4); w.Write(raw.Length); w.Write(lzma.Length - 13); w.Write(lzma, 0, 5); w.Write(lzma, 13, lzma.Length - 13); });
        return bsp;
    }

    [Fact]
    public void AnLzmaCompressedHdrWorldlightLumpIsReadThrough7Zip()
    {
        string dir = T.Dir(); var bsp = Lzma(new Bsp(), dir);
        string output = WorldlightRecovery.Apply(T.Write(dir, "carte.bsp", bsp.Build()), Map, "/usr/bin/7z");
        Assert.Equal(new[] { "light", "light_spot" }, Added(output).Select(l => l["classname"]));
        Assert.Equal(54, T.Parse(WorldlightRecovery.LastManifestJson)["lump"]);
        // The directory holds no 7z.exe, so this call must end in an IOException.
        Assert.Throws<IOException>(() => WorldlightRecovery.Apply(Path.Combine(dir, "carte.bsp"), Map, Path.Combine(dir, "7z.exe")));
    }

    static Bsp Brushes(Bsp bsp, int sides)
    {
        // One plane with normal (0, 0, 1) and distance 64, followed by the int 2.
        bsp.Lumps[1] = T.B(w => { w.Floats(0, 0, 1, 64); w.Write(2); });
        // A single brush: first side 0, the given side count, contents 1.
        bsp.Lumps[18] = T.B(w => { w.Write(0); w.Write(sides); w.Write(1); });
        // Exactly two 8-byte brush sides (plane 0, texinfo 0, -1, 0), so a count of 3 runs past
        // the end of this lump.
        bsp.Lumps[19] = T.B(w => { for (int i = 0; i < 2; i++) { w.Write((ushort)0); w.Write((short)0); w.Write((short)-1); w.Write((short)0); } });
        bsp.Lumps[7] = new byte[56];
        return bsp;
    }
    static string Texdata(byte[] file, int index)
    {
        // Reads the name-table index at byte 12 of the 32-byte texdata entry, looks up its offset
        // in lump 44, then cuts the zero-terminated ASCII name out of lump 43.
        byte[] strings = Bsp.Lump(file, 43); int at = BitConverter.ToInt32(Bsp.Lump(file, 44), BitConverter.ToInt32(Bsp.Lump(file, 2), index * 32 + 12) * 4);
        return Encoding.ASCII.GetString(strings, at, Array.IndexOf(strings, (byte)0, at) - at);
    }

    [Fact]
    public void PreparedCopyGivesBackTheToolMaterialsOfTheCompileStep()
    {
        string dir = T.Dir(), bsp = T.Write(dir, "carte.bsp", Brushes(new Bsp().Materials(new[] { "tools/toolstrigger", "concrete/wall" }, new[] { 0, 0 }), 2).Build());
        // Rewrites the compiled file in place; the next assertion checks the renamed tool
        // material.
        MapSurfaceVisibility.Apply(bsp);
        byte[] compiled = File.ReadAllBytes(bsp);
        Assert.Equal("mapatelier/utility_nodraw/toolstrigger_v1", Texdata(compiled, 0));
        string copy = CompiledBrushMetadataRecovery.Prepare(bsp, dir);
        Assert.Equal(Path.Combine(dir, "00_Brushes_Decompilation.bsp"), copy);
        byte[] prepared = File.ReadAllBytes(copy);
        Assert.Equal(new[] { "tools/toolstrigger", "concrete/wall" }, new[] { Texdata(prepared, 0), Texdata(prepared, 1) });
        // Prepare works on a copy and leaves the source BSP byte for byte unchanged.
        Assert.Equal(compiled, File.ReadAllBytes(bsp));
        // A second call returns the same copy path.
        Assert.Equal(copy, CompiledBrushMetadataRecovery.Prepare(bsp, dir));
        // A material that is already in the renamed form, with texinfo flags 0x80, must also map
        // back to its tools name.
        string other = T.Dir(), portal = T.Write(other, "portail.bsp", Brushes(new Bsp().Materials(new[] { "mapatelier/utility_nodraw/toolsareaportal_v1" }, new[] { 0x80 }), 2).Build());
        Assert.Equal("tools/toolsareaportal", Texdata(File.ReadAllBytes(CompiledBrushMetadataRecovery.Prepare(portal, other)), 0));
    }

    [Fact]
    public void BrushesWhoseSidesLeaveTheSideLumpAreRefused()
    {
        string dir = T.Dir(), bsp = T.Write(dir, "carte.bsp", Brushes(new Bsp().Materials(new[] { "concrete/wall" }, new[] { 0 }), 3).Build());
        Assert.Equal("Le brush 0 sort des côtés de brush du BSP.", Assert.Throws<IOException>(() => CompiledBrushMetadataRecovery.Prepare(bsp, dir)).Message);
        // When a brush is refused, no copy file is left behind.
        Assert.False(File.Exists(Path.Combine(dir, "00_Brushes_Decompilation.bsp")));
    }
}
