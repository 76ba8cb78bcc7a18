/*
 * Drives the "vmf" command end to end through T.Run. It writes a small VMF, a brush-recovery proof
 * and optional step proof files, then checks the output VMF, the exit code and the printed report.
 * The VMF holds a world box, an optional orphan tool-textured func_detail and a func_detail with
 * one face to restore. Each step proof is pinned to a geometry fingerprint of the map as it should
 * look after the earlier steps, so the steps only apply in chain order. Exit code 0 means the
 * command ran, 1 means a refusal with nothing written, and 2 means a usage error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The "vmf" command: the brush proof, then each later step of the preparation chain.</summary>
public class VmfCommandTests
{
    /// <summary>
    /// Boxes are given as min and max corners. Orphan and Face are the two func_detail brushes the
    /// proof targets. Sky, Cap and North are the volumes the three sky steps add.
    /// </summary>
    static readonly double[] OrphanMin = { 128, 0, 0 }, OrphanMax = { 192, 64, 64 }, FaceMin = { 256, 0, 0 }, FaceMax = { 320, 64, 64 };
    static readonly double[] SkyMin = { 0, 8512, 2752 }, SkyMax = { 64, 8576, 2816 }, CapMin = { -16320, -16320, 16256 }, CapMax = { 16320, 16320, 16320 }, NorthMin = { -16320, 16320, -11264 }, NorthMax = { 16320, 16383, 16320 };

    /// <summary>
    /// The default face material is the one the proof expects to replace. Map("metal/roof", false)
    /// gives the text expected once the proof has been applied: the face restored and the orphan
    /// gone.
    /// </summary>
    static string Map(string restoredFace = "dev/dev_measuregeneric01", bool orphan = true)
    {
        return Vmf.World(Vmf.Box(2, new double[] { 0, 0, 0 }, new double[] { 64, 64, 64 }, "concrete/floor"))
            + (orphan ? Vmf.Entity(10, "func_detail", Vmf.Box(11, OrphanMin, OrphanMax, "tools/toolstrigger")) : "")
            + Vmf.Entity(20, "func_detail", Vmf.Box(21, FaceMin, FaceMax, restoredFace, "concrete/wall"));
    }
    /// <summary>
    /// The proof is pinned to the fingerprint of the given text. Its first action excludes the
    /// orphan box, and only if all its sides carry tools/toolstrigger. Its second action restores
    /// metal/roof and the listed UV axes on only the face box's first plane, and only if that side
    /// still carries the dev material.
    /// </summary>
    static Dictionary<string, object> BrushProof(string vmf)
    {
        return new Dictionary<string, object> {
            {"schema", 1}, {"domain_geometry_fingerprint_sha256", ProvenBrushRecovery.GeometryFingerprint(vmf)}, {"plane_normal_tolerance", 0.00001}, {"plane_distance_tolerance", 0.01}, {"require_owner_class", "func_detail"},
            {"actions", new object[] {
                new Dictionary<string, object> { {"action", "exclude_inactive_orphan_tool_brush"}, {"domain_planes", Vmf.Planes(OrphanMin, OrphanMax)}, {"require_all_current_material", "tools/toolstrigger"} },
                new Dictionary<string, object> { {"action", "restore_original_face_materials"}, {"domain_planes", Vmf.Planes(FaceMin, FaceMax)}, {"restore_only_listed_sides", true},
                    {"sides", new object[] { new Dictionary<string, object> { {"domain_plane", Vmf.Planes(FaceMin, FaceMax)[0]}, {"material", "metal/roof"}, {"require_current_material", "dev/dev_measuregeneric01"},
                        {"uaxis", new Dictionary<string, object> { {"axis", new[] { 0, 1, 0, 16 }}, {"scale", 0.5} }}, {"vaxis", new Dictionary<string, object> { {"axis", new[] { 1, 0, 0, -8 }}, {"scale", 0.5} }} } }} } } } };
    }
    /// <summary>
    /// Builds the six side descriptions of an axis-aligned box, pairing each domain plane with its
    /// three points and plane string. The flags argument adds source_surface_flags only for the
    /// source-sky proof.
    /// </summary>
    static object[] Sides(double[] a, double[] b, bool flags)
    {
        var points = Vmf.Points(a, b); var planes = Vmf.Planes(a, b);
        return Enumerable.Range(0, 6).Select(i =>
        {
            var side = new Dictionary<string, object> { {"material", "tools/toolsskybox"}, {"domain_plane", planes[i]}, {"plane_points", points[i]}, {"plane", Vmf.Plane(points[i])}, {"uaxis", "[1 0 0 0] 0.25"}, {"vaxis", "[0 -1 0 0] 0.25"} };
            if (flags) side["source_surface_flags"] = 1028;
            return (object)side;
        }).ToArray();
    }
    /// <summary>
    /// Fingerprints the restored map plus the first `steps` sky volumes, appended with entity ids
    /// 100+i and brush ids 200+10i. Geometry(0) feeds the source-sky proof, Geometry(1) the
    /// technical sky proof and Geometry(2) the north proof. Each proof thus matches only the map as
    /// the previous step leaves it.
    /// </summary>
    static string Geometry(int steps)
    {
        string text = Map("metal/roof", false);
        var boxes = new[] { Tuple.Create(SkyMin, SkyMax), Tuple.Create(CapMin, CapMax), Tuple.Create(NorthMin, NorthMax) };
        for (int i = 0; i < steps; i++) text += Vmf.Entity(100 + i, "func_detail", Vmf.Box(200 + 10 * i, boxes[i].Item1, boxes[i].Item2, "tools/toolsskybox"));
        return ProvenBrushRecovery.GeometryFingerprint(text);
    }
    /// <summary>
    /// Qualification keys that must hold empty arrays. The refusal case that puts [7] under one of
    /// them is rejected as cutting existing data.
    /// </summary>
    static readonly string[] Zero = { "all4925_actual_mesh_aabb_intersections", "all3840_retained_brush_aabb_intersections", "all1405_actual_displacement_mesh_aabb_intersections", "source765_emitter_origins_inside_volume" };
    /// <summary>
    /// Maps every Zero key to an empty array, then adds each named flag as false.
    /// </summary>
    static Dictionary<string, object> Qualification(params string[] flags) { var q = Zero.ToDictionary(k => k, k => (object)new object[0]); foreach (string f in flags) q[f] = false; return q; }
    static Dictionary<string, object> SourceSky()
    {
        return new Dictionary<string, object> { {"schema", "mapatelier-proven-source-sky-brush-v1"}, {"source_bsp_sha256", "86982f84511b3def59b36699c964fb05a65c186eb6741bf0a8dd621f0f95da92"}, {"source_brush_index", 5}, {"source_world_model", 0},
            {"original_entity_classname_recovered", false}, {"compiled_role", "DETAIL"}, {"serialization_class", "func_detail"}, {"input_geometry_fingerprint_sha256", Geometry(0)},
            {"existing_model_mesh_aabb_intersections", 0}, {"retained_brush_aabb_intersections", 0}, {"actual_displacement_mesh_aabb_intersections", 0},
            {"transform", new Dictionary<string, object> { {"yaw", 0}, {"translation", new[] { 0, 8512, -11584 }} }}, {"sides", Sides(SkyMin, SkyMax, true)} };
    }
    static Dictionary<string, object> TechnicalSky()
    {
        // Only the restored source-sky intersection flag is false. The bound and diagonal entries
        // are added on top of the zero-intersection keys.
        var q = Qualification("restored_source_sky5_intersects"); q["within_16384"] = true; q["helper_diagonal"] = 46000;
        return new Dictionary<string, object> { {"schema", "mapatelier-created-technical-sky-support-v1"}, {"authorized_for_isolated_test", true}, {"created_not_source_geometry", true}, {"source_light_environment_unchanged", true},
            {"original_source_sky5_preserved", true}, {"serialization_class", "func_detail"}, {"reconstructed_point_spots_unchanged", 765}, {"input_geometry_fingerprint_sha256", Geometry(1)},
            {"qualification", q}, {"domain_bounds", new[] { CapMin, CapMax }}, {"sides", Sides(CapMin, CapMax, false)} };
    }
    static Dictionary<string, object> NorthSky()
    {
        var p = new Dictionary<string, object> { {"schema", "peldavan-declared-technical-north-sky-v1"}, {"status", "ROOT_AUTHORIZED_ISOLATED_REV8_TEST"}, {"created_not_source_recovered", true}, {"original_entity_or_brush_claimed", false},
            {"serialization_class", "func_detail"}, {"input_geometry_fingerprint_sha256", Geometry(2)}, {"qualification", Qualification("restored_source_sky5_intersects", "declared_technical_cap_intersects_positive_volume")},
            {"bake_helper_diagonal", 50000}, {"domain_bounds", new[] { NorthMin, NorthMax }}, {"sides", Sides(NorthMin, NorthMax, false)} };
        // Each of these flags must be true. The refusal case below turns declared_cap_preserved
        // false and expects an incomplete-qualification error.
        foreach (string f in new[] { "within_hp_16384", "all39400_model_aabb_corner_rays_reach_roof5_cap_or_north", "all_source_geometry_positions_and_lighting_unchanged", "source_environment_unchanged", "recovered_765_points_spots_unchanged", "restored_source_sky5_preserved", "declared_cap_preserved", "no_west_or_additional_boundaries_proposed" }) p[f] = true;
        return p;
    }
    static Dictionary<string, object> Lights()
    {
        // A single light_spot with style 0. Changing the style to 32 is refused as switchable
        // without source logic. expected_input_light_count is 0 because the test map has no
        // lights.
        var light = new Dictionary<string, object> { {"classname", "light_spot"}, {"origin", "32 32 200"}, {"angles", "-90 0 0"}, {"style", "0"}, {"_light", "255 200 150 300"}, {"_constant_attn", "0"}, {"_linear_attn", "0"}, {"_quadratic_attn", "1"}, {"_distance", "0"} };
        return new Dictionary<string, object> { {"schema", "mapatelier-reconstructed-lights-properties-v1"}, {"reconstructed", true}, {"original_logic_recovered", false}, {"no_global_environment", true}, {"no_targetnames", true},
            {"expected_input_light_count", 0}, {"light_count", 1}, {"withheld_switchable_styles", 2}, {"lights", new object[] { new Dictionary<string, object> { {"properties", light} } }} };
    }
    static Dictionary<string, object> Access()
    {
        // The global environment is added only when created_at_user_request is true. Its
        // properties must stay within the allowed set: the refusal cases reject false and an added
        // targetname.
        return new Dictionary<string, object> { {"created_at_user_request", true}, {"description", "Soleil choisi par l'utilisateur."},
            {"properties", new Dictionary<string, object> { {"classname", "light_environment"}, {"style", "0"}, {"angles", "0 45 0"}, {"pitch", "-60"}, {"_light", "255 240 220 400"} }} };
    }

    /// <summary>
    /// Builds the arguments "vmf", input, brush proof and output, then one name=path pair per step.
    /// Each step's JSON is written to a file named after the step.
    /// </summary>
    static string[] Chain(string dir, string vmf, Dictionary<string, object> brushes, params Tuple<string, Dictionary<string, object>>[] steps)
    {
        var args = new List<string> { "vmf", T.Write(dir, "in.vmf", vmf), T.Write(dir, "brushes.json", T.Json(brushes)), Path.Combine(dir, "out.vmf") };
        foreach (var s in steps) args.Add(s.Item1 + "=" + T.Write(dir, s.Item1 + ".json", T.Json(s.Item2)));
        return args.ToArray();
    }
    static Tuple<string, Dictionary<string, object>>[] AllSteps()
    {
        // The order is the order the command applies the steps: source sky, technical sky, north
        // sky, lights, then access.
        return new[] { Tuple.Create("ciel-source", SourceSky()), Tuple.Create("ciel-technique", TechnicalSky()), Tuple.Create("ciel-nord", NorthSky()), Tuple.Create("lumieres", Lights()), Tuple.Create("acces", Access()) };
    }
    /// <summary>
    /// Finds the first block with the given classname and reads the nearest "id" value before it.
    /// Since each entity block writes its id before its classname, that is the entity's own id.
    /// </summary>
    static string Id(string text, string classname) { int at = text.IndexOf("\"classname\" \"" + classname + "\"", StringComparison.Ordinal); int id = text.LastIndexOf("\"id\" \"", at, StringComparison.Ordinal) + 6; return text.Substring(id, text.IndexOf('"', id) - id); }

    [Fact]
    public void VmfChainRestoresProvenBrushesThenAppendsEachStepWithTheNextIds()
    {
        string dir = T.Dir(), vmf = Map();
        var r = T.Run(Chain(dir, vmf, BrushProof(vmf), AllSteps()));
        Assert.True(r.Code == 0, r.Error);
        string output = File.ReadAllText(Path.Combine(dir, "out.vmf"));
        // The orphan tool brush must be absent from the copy, not just retextured.
        Assert.DoesNotContain("tools/toolstrigger", output);
        // The restored side carries the proof's material and UV axes, written as "[axis offset]
        // scale".
        Assert.Contains("\"material\" \"metal/roof\"\r\n\t\t\t\"uaxis\" \"[0 1 0 16] 0.5\"\r\n\t\t\t\"vaxis\" \"[1 0 0 -8] 0.5\"", output);
        Assert.Contains("Volumes outils orphelins inactifs exclus de la copie : 1", r.Output);
        Assert.Contains("Faces avec matériaux/UV d'origine rétablis : 1", r.Output);
        // Collects the id of every entity block in order. Kept entity 20 owns solid 21 and sides
        // 22 to 27, so the next free id is 28. Each sky entity uses eight ids (entity, solid, six
        // sides), giving 28, 36 and 44. The light_spot, the spawn point and the environment have
        // no solids and take 52, 53 and 54.
        string[] entities = output.Split(new[] { "entity\r\n{\r\n\t\"id\" \"" }, StringSplitOptions.None).Skip(1).Select(s => s.Substring(0, s.IndexOf('"'))).ToArray();
        Assert.Equal(new[] { "20", "28", "36", "44", "52", "53", "54" }, entities);
        Assert.Equal("52", Id(output, "light_spot")); Assert.Equal("53", Id(output, "info_player_start")); Assert.Equal("54", Id(output, "light_environment"));
        foreach (string report in new[] { "TOIT SKY SOURCE RÉTABLI", "Un volumeSKY haut créé", "Une paroi SKY nord créée", "Entités de lumière préparées : 1 (0 light, 1 light_spot)", "Environnement global ajouté selon le choix de l'utilisateur : True" })
            Assert.Contains(report, r.Output);
        var summary = ProvenBrushRecovery.InspectVmf(output);
        // Five solids: the world box, the face box and the three sky volumes. Two lights: the
        // light_spot and the light_environment.
        Assert.Equal(5, summary.Solids); Assert.Equal(2, summary.Lights); Assert.Equal(1, summary.SpawnPoints);
    }

    [Fact]
    public void VmfChainLeavesADifferentGeometryUnchangedAndSkipsEveryStep()
    {
        string dir = T.Dir(), vmf = Map();
        // The proof is fingerprinted from a map whose face already has concrete/wall, so it does
        // not match the input. The command still exits 0, copies the input byte for byte and
        // reports every step as not applied.
        var r = T.Run(Chain(dir, vmf, BrushProof(Map("concrete/wall")), AllSteps()));
        Assert.Equal(0, r.Code);
        Assert.Equal(vmf, File.ReadAllText(Path.Combine(dir, "out.vmf")));
        foreach (string report in new[] { "non appliquée (géométrie différente du document audité)", "Toit SKY source non appliqué", "Ciel technique non appliqué", "Éclairage reconstruit non appliqué" })
            Assert.Contains(report, r.Output);
    }

    [Fact]
    public void VmfStepsRefuseProofsThatDoNotMatchAndWriteNothing()
    {
        // Each case gives a step name, a change to that step's proof, and the exact error message
        // expected for it.
        var cases = new List<Tuple<string, Action<Dictionary<string, object>>, string>> {
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("ciel-source", p => p["input_geometry_fingerprint_sha256"] = Geometry(1), "La géométrie avant récupération du SKY a changé."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("ciel-source", p => ((Dictionary<string, object>)p["transform"])["translation"] = new[] { 0, 0, 0 }, "Transformation du SKY différente de la source qualifiée."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("ciel-technique", p => p["domain_bounds"] = new[] { CapMin, NorthMax }, "Bornes différentes de la proposition auditée."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("ciel-technique", p => ((Dictionary<string, object>)p["qualification"])[Zero[1]] = new[] { 7 }, "Le ciel technique couperait des données existantes."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("ciel-nord", p => p["declared_cap_preserved"] = false, "Qualification incomplète de la frontière nord."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("lumieres", p => p["expected_input_light_count"] = 3, "Nombre initial de lumières incompatible avec la sélection qualifiée."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("lumieres", p => ((Dictionary<string, object>)((Dictionary<string, object>)((object[])p["lights"])[0])["properties"])["style"] = "32", "Style de lumière commutable sans logique source : reconstruction refusée."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("acces", p => p["created_at_user_request"] = false, "Profil d'environnement non autorisé."),
            Tuple.Create<string, Action<Dictionary<string, object>>, string>("acces", p => ((Dictionary<string, object>)p["properties"])["targetname"] = "soleil", "Propriété non autorisée de l'environnement global.") };
        foreach (var c in cases)
        {
            string dir = T.Dir(), vmf = Map();
            // Keeps the unchanged steps that come before the mutated one and drops the later ones.
            // The refusal can then only come from the mutated step.
            var steps = AllSteps().TakeWhile(s => s.Item1 != c.Item1).ToList(); var step = AllSteps().First(s => s.Item1 == c.Item1); c.Item2(step.Item2); steps.Add(step);
            var r = T.Run(Chain(dir, vmf, BrushProof(vmf), steps.ToArray()));
            // The message is passed so a failing case shows which one it was.
            Assert.True(r.Code == 1, c.Item3);
            Assert.Equal(c.Item3, r.Error.Trim());
            Assert.False(File.Exists(Path.Combine(dir, "out.vmf")));
        }
        // A lights or access proof given in place of the brush proof must be refused with exit 1
        // and no output.
        foreach (var wrong in new[] { Lights(), Access() })
        {
            string dir = T.Dir(); var r = T.Run(Chain(dir, Map(), wrong));
            Assert.Equal(1, r.Code); Assert.False(File.Exists(Path.Combine(dir, "out.vmf")));
        }
    }

    [Fact]
    public void LightingIsNotAddedWhereTheMapAlreadyHasLights()
    {
        // Adds a plain light entity and fingerprints the proof from that lit text, so brush
        // recovery still matches. Only the lights step then has a reason to stop.
        string dir = T.Dir(), vmf = Map(), lit = vmf + Vmf.Entity(30, "light");
        var r = T.Run(Chain(dir, lit, BrushProof(lit), Tuple.Create("lumieres", Lights())));
        Assert.Equal(0, r.Code);
        Assert.Contains("Éclairage reconstruit non ajouté : le VMF contient déjà des entités de lumière.", r.Output);
        // Only the original light remains; the reconstructed light_spot is not added.
        Assert.Equal(1, ProvenBrushRecovery.InspectVmf(File.ReadAllText(Path.Combine(dir, "out.vmf"))).Lights);
    }

    [Fact]
    public void UnknownCommandsAndWrongArgumentsPrintTheUsage()
    {
        // An unknown command, an unknown step name ("soleil"), and a "ciel-rad" invocation all
        // give exit 2 with the usage text on standard error.
        foreach (var args in new[] { new[] { "decompiler" }, new[] { "surfaces" }, new[] { "vmf", "a", "b", "c", "soleil=x.json" }, new[] { "ciel-rad", "a", "b", "0", "0", "0", "1", "1", "haut" } })
        {
            var r = T.Run(args);
            Assert.Equal(2, r.Code); Assert.StartsWith("Usage :", r.Error);
        }
    }
}
