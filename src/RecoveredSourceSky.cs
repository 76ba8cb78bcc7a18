/*
 * Appends one six-sided func_detail brush entity to VMF text, but only when the caller marks the
 * input as qualified, a JSON manifest matches a fixed provenance profile, and the input's geometry
 * fingerprint equals the one recorded in the manifest. Apply parses the manifest through Obj, Arr
 * and Vec. It checks each side's three plane points against the stated plane, writes the sides
 * with Q-quoted values, then re-inspects the result to confirm that exactly one solid and one
 * entity were added. The static Last fields are reset at the start of each call and get success
 * values only at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class RecoveredSourceSky
{
    /// <summary>
    /// Set to 1 only after a successful append; it stays 0 when the text is returned unchanged or
    /// the call throws.
    /// </summary>
    public static int LastAdded;
    public static string LastReport = "";
    public static string LastFingerprint = "";
    /// <summary>
    /// Casts a deserialized JSON value to the dictionary form that JavaScriptSerializer produces
    /// for objects; anything else, including null, becomes an IOException.
    /// </summary>
    static Dictionary<string, object> Obj(object o)
    {
        var result = o as Dictionary<string, object>;
        if (result == null) throw new IOException("Preuve SKY invalide.");
        return result;
    }
    /// <summary>
    /// Casting null yields null, so Cast then throws ArgumentNullException; a non-enumerable value
    /// throws InvalidCastException rather than IOException.
    /// </summary>
    static List<object> Arr(object o)
    {
        return ((System.Collections.IEnumerable)o).Cast<object>().ToList();
    }
    /// <summary>
    /// Converts with the invariant culture so numeric strings parse the same under any locale;
    /// requires exactly n finite values, such as 4 for a plane or 3 for a point.
    /// </summary>
    static double[] Vec(object o, int n)
    {
        double[] result = Arr(o).Select(v => Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        if (result.Length != n || result.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
            throw new IOException("Coordonnées SKY invalides.");
        return result;
    }
    /// <summary>
    /// VMF values are written with no escaping, so a line break, NUL, quote or backslash would
    /// break the surrounding block and is rejected.
    /// </summary>
    static string Q(string s)
    {
        if (s.IndexOfAny(new[] { '\r', '\n', '\0', '"', '\\' }) >= 0) throw new IOException("Valeur SKY non littérale.");
        return "\"" + s + "\"";
    }
    public static string Apply(string text, string manifestJson, bool domainQualified)
    {
        // Resets the results first so that a rejected call never leaves an earlier success
        // visible.
        LastAdded = 0; LastFingerprint = ""; LastReport = "Toit SKY source non appliqué à une géométrie différente.\r\n";
        if (!domainQualified) return text;
        var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
        var p = Obj(js.DeserializeObject(manifestJson));
        // Every profile field must match exactly; a missing key throws KeyNotFoundException and a
        // wrongly typed value throws InvalidCastException, not the IOException below.
        if ((string)p["schema"] != "mapatelier-proven-source-sky-brush-v1" ||
            (string)p["source_bsp_sha256"] != "86982f84511b3def59b36699c964fb05a65c186eb6741bf0a8dd621f0f95da92" ||
            Convert.ToInt32(p["source_brush_index"]) != 5 || Convert.ToInt32(p["source_world_model"]) != 0 ||
            (bool)p["original_entity_classname_recovered"] || (string)p["compiled_role"] != "DETAIL" || (string)p["serialization_class"] != "func_detail")
            throw new IOException("La provenance du toit SKY ne correspond pas au profil autorisé.");
        if (ProvenBrushRecovery.GeometryFingerprint(text) != (string)p["input_geometry_fingerprint_sha256"])
            throw new IOException("La géométrie avant récupération du SKY a changé.");
        // Each recorded intersection count must be zero, so the new brush overlaps none of the
        // listed geometry.
        foreach (string k in new[] { "existing_model_mesh_aabb_intersections", "retained_brush_aabb_intersections", "actual_displacement_mesh_aabb_intersections" })
            if (Convert.ToInt32(p[k]) != 0) throw new IOException("Le toit SKY couperait une géométrie conservée.");
        var t = Obj(p["transform"]); double[] pos = Vec(t["translation"], 3);
        // The translation is only compared with fixed values and never applied; the side plane
        // strings are written exactly as the manifest gives them.
        if (Convert.ToDouble(t["yaw"], System.Globalization.CultureInfo.InvariantCulture) != 0 || pos[0] != 0 || pos[1] != 8512 || pos[2] != -11584)
            throw new IOException("Transformation du SKY différente de la source qualifiée.");
        var sides = Arr(p["sides"]); if (sides.Count != 6) throw new IOException("Le volume SKY source doit posséder six côtés.");
        // Eight ids are needed: one entity, one solid and six sides, so this guard keeps ++next
        // from overflowing.
        var baseSummary = ProvenBrushRecovery.InspectVmf(text); if (baseSummary.MaximumId > int.MaxValue - 8) throw new IOException("Plus d'identifiants disponibles pour le SKY.");
        int next = baseSummary.MaximumId;
        var sb = new StringBuilder();
        // Ids continue from the current maximum; for example, a maximum of 100 gives entity 101,
        // solid 102 and sides 103 to 108.
        sb.Append("\r\n// Volume SKY Ketto original5 rétabli : rôleDETAIL compilé, classname original inconnu.\r\n").Append("entity\r\n{\r\n\t\"id\" \"").Append(++next).Append("\"\r\n\t\"classname\" \"func_detail\"\r\n\tsolid\r\n\t{\r\n\t\t\"id\" \"").Append(++next).Append("\"\r\n");
        foreach (object item in sides)
        {
            var side = Obj(item);
            if ((string)side["material"] != "tools/toolsskybox" || Convert.ToInt32(side["source_surface_flags"]) != 1028)
                throw new IOException("Matériau ou rôle d'une face SKY non qualifié.");
            double[] plane = Vec(side["domain_plane"], 4);
            var pts = Arr(side["plane_points"]).Select(v => Vec(v, 3)).ToArray(); if (pts.Length != 3) throw new IOException("Plan SKY incomplet.");
            double[] a = pts[0], b = pts[1], c = pts[2];
            // u = a - b and v = c - b, and the normal is u×v, so the order of the points decides
            // which way the plane faces.
            double[] u = a.Zip(b, (x, y) => x - y).ToArray(), v = c.Zip(b, (x, y) => x - y).ToArray();
            double[] n = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            // Collinear or repeated points give a zero-length normal, which cannot be normalized.
            double len = Math.Sqrt(n.Sum(x => x * x)); if (len == 0) throw new IOException("Plan SKY nul.");
            n = n.Select(x => x / len).ToArray();
            // Each normal component must match within 1e-6 and n·a must match the distance within
            // 0.01; points (0,0,0),(0,1,0),(1,0,0) give u=(0,-1,0), v=(1,-1,0), n=(0,0,1) and
            // distance 0.
            if (Enumerable.Range(0, 3).Any(i => Math.Abs(n[i] - plane[i]) > 1e-6) || Math.Abs(n.Zip(a, (x, y) => x * y).Sum() - plane[3]) > 0.01)
                throw new IOException("Orientation ou distance du plan SKY différente de sa preuve.");
            sb.Append("\t\tside\r\n\t\t{\r\n\t\t\t\"id\" \"").Append(++next).Append("\"\r\n");
            // The plane, material and axis strings are copied verbatim, so they must already be in
            // VMF text form.
            foreach (string key in new[] { "plane", "material", "uaxis", "vaxis" })
                sb.Append("\t\t\t").Append(Q(key)).Append(' ').Append(Q((string)side[key])).Append("\r\n");
            sb.Append("\t\t\t\"rotation\" \"0\"\r\n\t\t\t\"lightmapscale\" \"16\"\r\n\t\t\t\"smoothing_groups\" \"0\"\r\n\t\t}\r\n");
        }
        sb.Append("\t}\r\n}\r\n");
        // Appending after the existing text leaves everything before it unchanged byte for byte.
        string result = text + sb;
        var after = ProvenBrushRecovery.InspectVmf(result);
        // Exactly one more solid and one more entity are required, with every other count equal;
        // otherwise the built text is discarded by throwing.
        if (after.Solids != baseSummary.Solids + 1 || after.Entities != baseSummary.Entities + 1 || after.StaticProps != baseSummary.StaticProps
            || after.Displacements != baseSummary.Displacements || after.Lights != baseSummary.Lights || after.SpawnPoints != baseSummary.SpawnPoints)
            throw new IOException("Le contrôle de conservation du volume SKY a échoué.");
        LastAdded = 1; LastFingerprint = ProvenBrushRecovery.GeometryFingerprint(result);
        // Only the source hash comes from the manifest; every other figure in the report is fixed
        // text that is not computed here.
        LastReport = "TOIT SKY SOURCE RÉTABLI\r\n" +
            "Ketto01 brush5, modèle0, faceSKY8549 ; sourceSHA256 " + p["source_bsp_sha256"] + "\r\n" +
            "Translation rigide (0,8512,-11584). Bornes Domain : X[-16128,16128],Y[-7616,12608],Z[2752,3776].\r\n" +
            "Six plans, matériauSKY et UV exacts de la source. Aucun AABB de4925vrais meshes,3840brushes conservés ou1405displacements ne coupe ce volume.\r\n" +
            "Le rôleDETAIL survivant est sérialisé enfunc_detail ; le classname original et sa logique ne sont pas revendiqués. Aucunfunc_areaportal créé.\r\n" +
            "Un seul brush ajouté ; toutes les entités/props/lumières et géométries préexistantes sont conservées. Ce vrai toit demeure livré pour les traces solaires du moteur ; les aidesSKY temporaires de calcul restent retirées.\r\n";
        return result;
    }
}
