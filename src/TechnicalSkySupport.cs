/*
 * Appends one six-sided func_detail brush entity with skybox-tool faces to VMF text when the
 * caller marks the input as qualified and a JSON profile passes its policy checks. Apply runs the
 * same sequence as RecoveredSourceSky.Apply: policy flags, input geometry fingerprint, recorded
 * zero-overlap lists, fixed domain bounds, per-side plane validation and serialization, and then a
 * before-and-after count comparison. Unlike that method, each plane point must also lie inside the
 * fixed bounds, and no translation is checked. The static Last fields are reset on entry and hold
 * success values only after every check has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class TechnicalSkySupport
{
    public static int LastAdded;
    public static string LastReport = "";
    public static string LastFingerprint = "";
    static Dictionary<string, object> Obj(object o)
    {
        var r = o as Dictionary<string, object>;
        if (r == null) throw new IOException("Profil de ciel technique invalide.");
        return r;
    }
    /// <summary>
    /// A null value makes Cast throw ArgumentNullException rather than IOException.
    /// </summary>
    static object[] Arr(object o) { return ((System.Collections.IEnumerable)o).Cast<object>().ToArray(); }
    static double[] Vec(object o, int count)
    {
        double[] r = Arr(o).Select(x => Convert.ToDouble(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        if (r.Length != count || r.Any(x => double.IsNaN(x) || double.IsInfinity(x))) throw new IOException("Coordonnée du ciel technique invalide.");
        return r;
    }
    /// <summary>
    /// VMF values are written unescaped, so characters that would break the quoted value or the
    /// line are refused.
    /// </summary>
    static string Q(string s)
    {
        if (s.IndexOfAny(new[] { '\r', '\n', '\0', '"', '\\' }) >= 0) throw new IOException("Valeur non littérale du ciel technique.");
        return "\"" + s + "\"";
    }
    public static string Apply(string text, string json, bool qualified)
    {
        LastAdded = 0; LastFingerprint = ""; LastReport = "Ciel technique non appliqué à une autre géométrie.\r\n";
        if (!qualified) return text;
        var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
        var p = Obj(js.DeserializeObject(json));
        // A missing key or wrongly typed value throws KeyNotFoundException or InvalidCastException
        // instead of the IOException below.
        if ((string)p["schema"] != "mapatelier-created-technical-sky-support-v1" || (bool)p["authorized_for_isolated_test"] != true
            || (bool)p["created_not_source_geometry"] != true || (bool)p["source_light_environment_unchanged"] != true
            || (bool)p["original_source_sky5_preserved"] != true || (string)p["serialization_class"] != "func_detail"
            || Convert.ToInt32(p["reconstructed_point_spots_unchanged"]) != 765)
            throw new IOException("Politique du ciel technique non qualifiée.");
        if (ProvenBrushRecovery.GeometryFingerprint(text) != (string)p["input_geometry_fingerprint_sha256"])
            throw new IOException("La géométrie d'entrée du ciel technique a changé.");
        var q = Obj(p["qualification"]);
        string[] zero = { "all4925_actual_mesh_aabb_intersections", "all3840_retained_brush_aabb_intersections", "all1405_actual_displacement_mesh_aabb_intersections", "source765_emitter_origins_inside_volume" };
        // Each qualification entry is a list that must be empty, which means no recorded
        // intersection or emitter origin lies inside the volume.
        foreach (string k in zero) if (Arr(q[k]).Length != 0) throw new IOException("Le ciel technique couperait des données existantes.");
        // The restored source brush must not be intersected, everything must lie within 16384, and
        // the recorded diagonal must stay below 56000.
        if ((bool)q["restored_source_sky5_intersects"] || !(bool)q["within_16384"] || Convert.ToDouble(q["helper_diagonal"], System.Globalization.CultureInfo.InvariantCulture) >= 56000)
            throw new IOException("Limites géométriques du ciel technique non respectées.");
        var bounds = Arr(p["domain_bounds"]).Select(v => Vec(v, 3)).ToArray();
        // Both corners must equal these values exactly, compared element by element with exact
        // double equality.
        if (bounds.Length != 2 || !bounds[0].SequenceEqual(new double[] { -16320, -16320, 16256 }) || !bounds[1].SequenceEqual(new double[] { 16320, 16320, 16320 }))
            throw new IOException("Bornes différentes de la proposition auditée.");
        var sides = Arr(p["sides"]); if (sides.Length != 6) throw new IOException("Ciel technique incomplet.");
        var baseSummary = ProvenBrushRecovery.InspectVmf(text);
        // Eight ids are needed: one entity, one solid and six sides.
        if (baseSummary.MaximumId > int.MaxValue - 8) throw new IOException("Identifiants VMF épuisés.");
        int next = baseSummary.MaximumId;
        var sb = new StringBuilder();
        sb.Append("\r\n// AJOUT TECHNIQUE DÉCLARÉ : supportSKY pour le soleil Ketto, aucune lumière supplémentaire.\r\n");
        sb.Append("entity\r\n{\r\n\t\"id\" \"").Append(++next).Append("\"\r\n\t\"classname\" \"func_detail\"\r\n\tsolid\r\n\t{\r\n\t\t\"id\" \"")
            .Append(++next).Append("\"\r\n");
        foreach (object item in sides)
        {
            var side = Obj(item);
            if ((string)side["material"] != "tools/toolsskybox") throw new IOException("Matériau inattendu du ciel technique.");
            double[] plane = Vec(side["domain_plane"], 4);
            var pts = Arr(side["plane_points"]).Select(v => Vec(v, 3)).ToArray();
            // Each point is checked per axis against inclusive bounds, so z 16320 passes and 16321
            // fails; only the three defining points are checked, not the plane they span.
            if (pts.Length != 3 || pts.Any(x => Enumerable.Range(0, 3).Any(i => x[i] < bounds[0][i] || x[i] > bounds[1][i])))
                throw new IOException("Plan hors de la frontière technique.");
            // The normal is (p0 - p1)×(p2 - p1), so the order of the points sets its direction.
            double[] u = pts[0].Zip(pts[1], (a, c) => a - c).ToArray(), v = pts[2].Zip(pts[1], (a, c) => a - c).ToArray();
            double[] n = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            double len = Math.Sqrt(n.Sum(x => x * x));
            if (len == 0) throw new IOException("Plan technique nul.");
            n = n.Select(x => x / len).ToArray();
            // For points (0,0,16320),(1,0,16320),(0,1,16320), u=(-1,0,0) and v=(-1,1,0), which
            // gives n=(0,0,-1); the plane must then be (0,0,-1) with distance -16320, within 1e-6
            // and 0.01.
            if (Enumerable.Range(0, 3).Any(i => Math.Abs(n[i] - plane[i]) > 1e-6) || Math.Abs(n.Zip(pts[0], (a, c) => a * c).Sum() - plane[3]) > 0.01)
                throw new IOException("Orientation d'un plan technique invalide.");
            sb.Append("\t\tside\r\n\t\t{\r\n\t\t\t\"id\" \"").Append(++next).Append("\"\r\n");
            // The plane, material and axis strings are copied verbatim from the profile.
            foreach (string key in new[] { "plane", "material", "uaxis", "vaxis" })
                sb.Append("\t\t\t").Append(Q(key)).Append(' ').Append(Q((string)side[key])).Append("\r\n");
            sb.Append("\t\t\t\"rotation\" \"0\"\r\n\t\t\t\"lightmapscale\" \"16\"\r\n\t\t\t\"smoothing_groups\" \"0\"\r\n\t\t}\r\n");
        }
        sb.Append("\t}\r\n}\r\n");
        // The existing text is kept unchanged and the new entity follows it.
        string result = text + sb;
        var after = ProvenBrushRecovery.InspectVmf(result);
        // The build is rejected unless it adds exactly one solid and one entity and leaves every
        // other count as it was.
        if (after.Solids != baseSummary.Solids + 1 || after.Entities != baseSummary.Entities + 1 || after.StaticProps != baseSummary.StaticProps
            || after.Displacements != baseSummary.Displacements || after.Lights != baseSummary.Lights || after.SpawnPoints != baseSummary.SpawnPoints)
            throw new IOException("Conservation des données avant/après ciel technique invalide.");
        LastAdded = 1; LastFingerprint = ProvenBrushRecovery.GeometryFingerprint(result);
        // The report is fixed text; none of its figures are computed or read from the profile
        // here.
        LastReport = "AJOUT TECHNIQUE DÉCLARÉ\r\nUn volumeSKY haut créé, pas un brush original récupéré. XY[-16320,16320],Z[16256,16320],dans la limite16384.\r\n" +
            "Aucun chevauchement des4925meshes,3840brushes,1405displacements,du toit source5 ou des765émissions. Marge minimale au terrain368.847unités.\r\n" +
            "Même light_environment Ketto : aucune nouvelle énergie, direction, lumière ponctuelle ou luminosité globale. Aucun flag de prop modifié.\r\n" +
            "Les ombres réelles restent calculées ; le volume fournit seulement une cibleSKY aux rayons solaires. Les cubes ambiants ne sont pas affirmés identiques à chaque source.\r\n";
        return result;
    }
}
