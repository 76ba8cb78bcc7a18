/*
 * Runs the built cmd.exe wrapper under mono, the way a launcher command line reaches it, against a
 * stub java.exe and a copied launcher script. It checks the written VMF, the diagnostic files and
 * that the BSP bytes are unchanged. Separately, it builds a small BSP with one helper brush and
 * one worldlight and derives a matching profile from the shipped one. It then calls
 * InactiveLightHelperQuarantine.Apply directly to show that only the matching func_detail helper
 * is removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

/// <summary>The Mode 1 wrapper (cmd.exe) run as its users run it, and the quarantine of inactive helper panels that it applies.</summary>
public class WrapperTests
{
    /// <summary>
    /// Single throws unless exactly one assembly metadata attribute has the key.
    /// </summary>
    static string Meta(string key) { return typeof(WrapperTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value; }
    static string Root { get { return Path.GetFullPath(Meta("Root")); } }
    /// <summary>
    /// The project's net48 build output for the configuration recorded in the test assembly's
    /// metadata.
    /// </summary>
    static string Built(string project, string exe) { return Path.Combine(Root, project, "bin", Meta("Configuration"), "net48", exe); }
    /// <summary>
    /// Entity lump text: a worldspawn with a sky name and one info_player_start, ending in a NUL
    /// byte.
    /// </summary>
    static readonly string Entities = "{\n\"classname\" \"worldspawn\"\n\"skyname\" \"sky_day01_01\"\n}\n{\n\"classname\" \"info_player_start\"\n\"origin\" \"0 0 64\"\n}\n\0";

    static T.Result Wrapper(string launcher, string vmf, string bsp)
    {
        // The inner command is the quoted launcher, then -o, the quoted VMF and the quoted BSP,
        // with quotes escaped. It is passed whole after /d /s /c.
        string line = "\\\"" + launcher + "\\\" -o \\\"" + vmf + "\\\" \\\"" + bsp + "\\\"";
        var info = new ProcessStartInfo("mono", "\"" + Built("wrapper", "cmd.exe") + "\" /d /s /c \"" + line + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var p = Process.Start(info))
        {
            // Standard error is drained asynchronously while standard output is read. Neither pipe
            // can then fill and block the child before it exits.
            var error = p.StandardError.ReadToEndAsync(); string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            return new T.Result { Code = p.ExitCode, Output = output, Error = error.Result };
        }
    }
    /// <summary>
    /// Puts the stub java.exe under bspsrc/bin and the given bytes at bspsrc/bspsrc.bat, and
    /// returns the script path.
    /// </summary>
    static string Install(string root, byte[] launcher)
    {
        T.Write(root, "bspsrc/bin/java.exe", File.ReadAllBytes(Built("stubs/bspsrc", "java.exe")));
        return T.Write(root, "bspsrc/bspsrc.bat", launcher);
    }

    [Fact]
    public void WrapperDecompilesWithTheOfficialLauncherThenRecoversTheLights()
    {
        // The launcher bytes are copied from the shared folder, so they match the launcher the
        // wrapper accepts.
        string root = T.Dir(), launcher = Install(root, File.ReadAllBytes(Path.Combine(Root, "..", "shared", "bspsrc", "bspsrc.bat")));
        Directory.CreateDirectory(Path.Combine(root, "work", "Diagnostic")); Directory.CreateDirectory(Path.Combine(root, "work", "out"));
        var map = RecoveryTests.Lzma(new Bsp(), root); map.Lumps[0] = T.Utf8(Entities);
        string bsp = T.Write(root, "work/carte.bsp", map.Build()), vmf = Path.Combine(root, "work", "out", "carte.vmf");
        byte[] before = File.ReadAllBytes(bsp);
        var r = Wrapper(launcher, vmf, bsp);
        Assert.True(r.Code == 0, r.Error + r.Output);
        string text = File.ReadAllText(vmf);
        Assert.StartsWith("versioninfo", text);
        Assert.Contains("world\r\n{\r\n\t\"id\" \"1\"\r\n\t\"classname\" \"worldspawn\"\r\n\t\"skyname\" \"sky_day01_01\"\r\n}\r\nentity\r\n{\r\n\t\"id\" \"2\"\r\n\t\"classname\" \"info_player_start\"", text);
        Assert.True(text.IndexOf("\"id\" \"3\"\r\n\t\"classname\" \"light\"\r\n", StringComparison.Ordinal) > text.IndexOf("info_player_start", StringComparison.Ordinal));
        Assert.Contains("\"id\" \"4\"\r\n\t\"classname\" \"light_spot\"\r\n", text);
        string diagnostic = Path.Combine(root, "work", "Diagnostic");
        foreach (string name in new[] { "00_Brushes_Decompilation.bsp", "01_Lumieres_Avant_Recuperation.vmf", "01_Lumieres_Recuperees.txt", "01_Panneaux_Inactifs.txt", "01_Hook_Lumieres_Mode1.json" })
            Assert.True(File.Exists(Path.Combine(diagnostic, name)), name);
        var hook = T.Parse(File.ReadAllText(Path.Combine(diagnostic, "01_Hook_Lumieres_Mode1.json")));
        // Two light entities are added, and no helper is quarantined because this map has none.
        Assert.Equal(2, hook["light_entities_added"]); Assert.Equal(0, hook["inactive_light_helper_solids_quarantined"]);
        Assert.Equal(before, File.ReadAllBytes(bsp));
        // The snapshot taken before recovery holds no light text at all.
        Assert.DoesNotContain("light", File.ReadAllText(Path.Combine(diagnostic, "01_Lumieres_Avant_Recuperation.vmf")));
    }

    [Fact]
    public void WrapperRefusesALauncherThatIsNotTheOfficialOne()
    {
        // Any launcher whose bytes differ from the accepted one is refused with exit 1, and no VMF
        // is written.
        string root = T.Dir(), launcher = Install(root, T.Utf8("@echo off\r\nstart \"\" \"%~dp0\\bin\\javaw\" %*\r\n"));
        Directory.CreateDirectory(Path.Combine(root, "Diagnostic"));
        var map = new Bsp(); map.Lumps[0] = T.Utf8(Entities);
        var r = Wrapper(launcher, Path.Combine(root, "carte.vmf"), T.Write(root, "carte.bsp", map.Build()));
        Assert.Equal(1, r.Code); Assert.Equal("Le lanceur ne correspond pas au BSPSource officiel audité.", r.Error.Trim());
        Assert.False(File.Exists(Path.Combine(root, "carte.vmf")));
    }

    static readonly double[] HelperMin = { 128, 0, 0 }, HelperMax = { 192, 64, 64 };
    /// <summary>A map whose brush 0 belongs to sub-model 1 only, with one HDR worldlight witness; planes of the helper volume.</summary>
    static Bsp QuarantineMap()
    {
        var bsp = new Bsp(); var planes = Vmf.Planes(HelperMin, HelperMax);
        bsp.Lumps[0] = T.Utf8("{\n\"classname\" \"worldspawn\"\n}\n{\n\"classname\" \"func_brush\"\n\"model\" \"*2\"\n}\n");
        bsp.Lumps[1] = T.B(w => { foreach (var p in planes) { w.Floats(p.Select(x => (float)x).ToArray()); w.Write(0); } });
        bsp.Lumps[5] = T.B(w => { foreach (int leaf in new[] { -1, -2 }) { w.Write(0); w.Write(leaf); w.Write(leaf); w.Write(new byte[20]); } });
        bsp.Lumps[10] = T.B(w => { for (ushort count = 0; count < 2; count++) { w.Write(new byte[24]); w.Write((ushort)0); w.Write(count); w.Write(0); } }); bsp.Versions[10] = 1;
        bsp.Lumps[14] = T.B(w => { for (int node = 0; node < 2; node++) { w.Write(new byte[36]); w.Write(node); w.Write(new byte[8]); } });
        bsp.Lumps[17] = T.B(w => w.Write((ushort)0));
        // A single brush whose sides start at index 0 and number six, matching the side records
        // below.
        bsp.Lumps[18] = T.B(w => { w.Write(0); w.Write(6); w.Write(1); });
        // Side i references plane i, so the brush is bounded by the six helper planes.
        bsp.Lumps[19] = T.B(w => { for (ushort i = 0; i < 6; i++) { w.Write(i); w.Write((short)0); w.Write((short)-1); w.Write((short)0); } });
        bsp.Lumps[54] = RecoveryTests.Worldlight(new float[] { 160, 32, 32 }, new float[] { 1, 1, 1 }, new float[3], 1, 0);
        return bsp;
    }
    static string Profile(byte[] file)
    {
        // Starts from the shipped inactivepanels.json and rewrites its second source to describe
        // this synthetic file.
        string shipped = File.ReadAllText(Path.Combine(Root, "src", "inactivepanels.json"));
        var profile = T.Parse(shipped); var ketto = (Dictionary<string, object>)((object[])profile["sources"])[1];
        // Records each listed lump's length, SHA-256 and version. The version is read from the
        // lump's header entry at byte 16 + 16 × lump.
        ketto["geometry_and_worldlight_lumps"] = new[] { 1, 2, 3, 5, 6, 10, 14, 15, 17, 18, 19, 26, 33, 43, 44, 54 }.Select(l => new Dictionary<string, object> {
            {"lump", l}, {"bytes", Bsp.Lump(file, l).Length}, {"version", BitConverter.ToInt32(file, 16 + l * 16)}, {"sha256", T.Sha(Bsp.Lump(file, l))} }).ToArray();
        // The helper is source brush 0, used only by model 1, and maps to VMF brush 11. It is
        // bounded by the helper planes and witnessed by worldlight record 0 through that lump's
        // hash.
        ketto["helpers"] = new object[] { new Dictionary<string, object> { {"role", "proven_inactive_orphan_tool_volume"}, {"source_world_collision_tree_references", false}, {"source_render_active_model_reference", false},
            {"no_entity_value_references_source_models", true}, {"source_brush_index", 0}, {"source_models", new[] { 1 }}, {"reference_domain_brush_id", 11}, {"oriented_nonbevel_planes", Vmf.Planes(HelperMin, HelperMax)},
            {"independent_worldlight_witness", new Dictionary<string, object> { {"lump", 54}, {"record_index", 0}, {"raw_sha256", T.Sha(Bsp.Lump(file, 54))}, {"emission_type", 1}, {"style", 0} }} } };
        return T.Json(profile);
    }
    static string HelperVmf(string material) { return Vmf.World(Vmf.Box(2, new double[] { 0, 0, 0 }, new double[] { 64, 64, 64 }, "concrete/floor")) + Vmf.Entity(10, "func_detail", Vmf.Box(11, HelperMin, HelperMax, material)) + Vmf.Entity(20, "light"); }

    [Fact]
    public void QuarantineRemovesOnlyTheProvenFuncDetailToolHelper()
    {
        byte[] file = QuarantineMap().Build(); string bsp = T.Write(T.Dir(), "ketto.bsp", file), profile = Profile(file), vmf = HelperVmf("tools/toolstrigger");
        string result = InactiveLightHelperQuarantine.Apply(bsp, vmf, profile);
        string block = Vmf.Entity(10, "func_detail", Vmf.Box(11, HelperMin, HelperMax, "tools/toolstrigger"));
        // The result is the input with the helper entity block cut out and nothing else changed.
        Assert.Equal(vmf.Replace(block.TrimEnd(), ""), result);
        Assert.Equal(1, InactiveLightHelperQuarantine.LastRemoved); Assert.Equal(1, InactiveLightHelperQuarantine.LastRemovedParents);
        Assert.Contains(block.TrimEnd(), InactiveLightHelperQuarantine.LastQuarantine); Assert.Contains(block.TrimEnd(), InactiveLightHelperQuarantine.LastRemovedBlocks);
        var manifest = T.Parse(InactiveLightHelperQuarantine.LastManifestJson);
        Assert.Equal(true, manifest["matched"]); Assert.Equal("KETTO_01", manifest["source"]);
        string other = HelperVmf("concrete/wall");
        // With another material the brush no longer matches. The text comes back unchanged and the
        // manifest lists brush 11 as ignored.
        Assert.Equal(other, InactiveLightHelperQuarantine.Apply(bsp, other, profile));
        var ignored = (Dictionary<string, object>)((object[])T.Parse(InactiveLightHelperQuarantine.LastManifestJson)["ignored"]).Single();
        Assert.Equal("11", ignored["brush"]); Assert.Equal(0, InactiveLightHelperQuarantine.LastRemoved);
        // Without an explicit profile nothing matches this synthetic map, so the text comes back
        // unchanged and the manifest reports no match and no change.
        Assert.Equal(vmf, InactiveLightHelperQuarantine.Apply(bsp, vmf));
        var embedded = T.Parse(InactiveLightHelperQuarantine.LastManifestJson);
        Assert.Equal(false, embedded["matched"]); Assert.Equal(true, embedded["no_change"]);
    }
}
