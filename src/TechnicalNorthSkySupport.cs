/*
 * Appends one declared func_detail entity, holding a single six-sided sky solid, to VMF text, but
 * only when the caller passes qualified and the JSON profile passes every gate. Apply resets the
 * three static Last* fields, then checks the profile's schema, status and boolean claims, the
 * input geometry fingerprint from ProvenBrushRecovery, empty intersection lists, fixed domain
 * bounds, and each side's plane against its three points. New ids are numbered above the highest
 * id that InspectVmf reports, and the input text is only appended to. A second InspectVmf pass
 * must show exactly one more solid and entity, with every other count unchanged, before the Last*
 * fields record the addition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;

public static class TechnicalNorthSkySupport
{
    /// <summary>
    /// Results of the most recent Apply call, read by callers after it returns; every call resets
    /// them first, so a throwing call leaves them at their reset values.
    /// </summary>
    public static int LastAdded;
    public static string LastReport = "";
    public static string LastFingerprint = "";

    /// <summary>
    /// JavaScriptSerializer returns JSON objects as Dictionary&lt;string, object&gt;, so any array,
    /// scalar or null here becomes an IOException instead of a later cast error.
    /// </summary>
    static Dictionary<string, object> AsObject(object o)
    {
        Dictionary<string, object> result = o as Dictionary<string, object>;
        if (result == null) throw new IOException("Profil de ciel technique invalide.");
        return result;
    }
    static object[] AsArray(object o) { return ((System.Collections.IEnumerable)o).Cast<object>().ToArray(); }
    /// <summary>
    /// Each element is converted with the invariant culture, and the vector must hold exactly count
    /// finite values; a NaN, an infinity or a wrong length throws.
    /// </summary>
    static double[] AsVector(object o, int count)
    {
        double[] result = AsArray(o).Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
        if (result.Length != count || result.Any(x => Double.IsNaN(x) || Double.IsInfinity(x)))
            throw new IOException("Coordonnée du ciel technique invalide.");
        return result;
    }
    /// <summary>
    /// Wraps the value in double quotes without escaping, so any character that could end or split
    /// a VMF key/value line is rejected instead.
    /// </summary>
    static string QuoteLiteral(string s)
    {
        if (s.IndexOfAny(new char[] { '\r', '\n', '\0', '"', '\\' }) >= 0)
            throw new IOException("Valeur non littérale du ciel technique.");
        return "\"" + s + "\"";
    }

    public static string Apply(string text, string json, bool qualified)
    {
        // The reset comes before the qualified test, so an unqualified call returns the text
        // untouched with LastAdded 0 and a report saying nothing was applied.
        LastAdded = 0; LastFingerprint = ""; LastReport = "Ciel technique non appliqué à une autre géométrie.\r\n";
        if (!qualified) return text;
        // The serializer limit is raised to 2,097,152 characters. A missing key or a field of the
        // wrong JSON type surfaces as KeyNotFoundException or InvalidCastException rather than
        // IOException.
        Dictionary<string, object> profile = AsObject(new JavaScriptSerializer { MaxJsonLength = 2097152 }.DeserializeObject(json));
        if ((string)profile["schema"] != "peldavan-declared-technical-north-sky-v1" || (string)profile["status"] != "ROOT_AUTHORIZED_ISOLATED_REV8_TEST" || !(bool)profile["created_not_source_recovered"] || (bool)profile["original_entity_or_brush_claimed"] || (string)profile["serialization_class"] != "func_detail")
            throw new IOException("Politique de paroi SKY technique non qualifiée.");
        foreach (string name in new[] { "within_hp_16384", "all39400_model_aabb_corner_rays_reach_roof5_cap_or_north", "all_source_geometry_positions_and_lighting_unchanged", "source_environment_unchanged", "recovered_765_points_spots_unchanged", "restored_source_sky5_preserved", "declared_cap_preserved", "no_west_or_additional_boundaries_proposed" })
            if (!(bool)profile[name]) throw new IOException("Qualification incomplète de la frontière nord.");
        // Binds the profile to one exact input geometry: any change to the VMF geometry changes
        // the fingerprint and stops the addition.
        if (ProvenBrushRecovery.GeometryFingerprint(text) != (string)profile["input_geometry_fingerprint_sha256"])
            throw new IOException("La géométrie d'entrée de la paroi nord a changé.");
        Dictionary<string, object> qualification = AsObject(profile["qualification"]);
        // Each listed intersection or emitter list must be empty; a single entry means the new
        // solid would overlap existing data.
        foreach (string key in new[] { "all4925_actual_mesh_aabb_intersections", "all3840_retained_brush_aabb_intersections", "all1405_actual_displacement_mesh_aabb_intersections", "source765_emitter_origins_inside_volume" })
            if (AsArray(qualification[key]).Length != 0) throw new IOException("La paroi nord couperait des données existantes.");
        if ((bool)qualification["restored_source_sky5_intersects"] || (bool)qualification["declared_technical_cap_intersects_positive_volume"] || Convert.ToDouble(profile["bake_helper_diagonal"], CultureInfo.InvariantCulture) >= 56000.0)
            throw new IOException("Limites géométriques de la paroi nord non respectées.");
        // Bounds must be exactly [min, max] corners, X -16320..16320, Y 16320..16383, Z
        // -11264..16320, the same box the final report states.
        double[][] bounds = AsArray(profile["domain_bounds"]).Select(x => AsVector(x, 3)).ToArray();
        if (bounds.Length != 2 || !bounds[0].SequenceEqual(new[] { -16320.0, 16320, -11264 }) || !bounds[1].SequenceEqual(new[] { 16320.0, 16383, 16320 }))
            throw new IOException("Bornes différentes de la frontière nord auditée.");
        object[] sides = AsArray(profile["sides"]);
        if (sides.Length != 6) throw new IOException("Paroi nord incomplète.");
        ProvenBrushRecovery.VmfSummary before = ProvenBrushRecovery.InspectVmf(text);
        // The addition uses eight ids (entity, solid, six sides), so the check keeps MaximumId + 8
        // within Int32.
        if (before.MaximumId > Int32.MaxValue - 8) throw new IOException("Identifiants VMF épuisés.");
        int id = before.MaximumId;
        // With MaximumId 100, the entity gets 101, the solid 102 and the sides 103 to 108 in
        // profile order.
        StringBuilder add = new StringBuilder("\r\n// AJOUT TECHNIQUE DÉCLARÉ : paroi SKY nord pour le soleil Ketto, aucune lumière supplémentaire.\r\nentity\r\n{\r\n\t\"id\" \"").Append(++id).Append("\"\r\n\t\"classname\" \"func_detail\"\r\n\tsolid\r\n\t{\r\n\t\t\"id\" \"").Append(++id).Append("\"\r\n");
        foreach (object raw in sides)
        {
            Dictionary<string, object> side = AsObject(raw);
            if ((string)side["material"] != "tools/toolsskybox") throw new IOException("Matériau inattendu du ciel technique.");
            double[] plane = AsVector(side["domain_plane"], 4);
            double[][] points = AsArray(side["plane_points"]).Select(x => AsVector(x, 3)).ToArray();
            // Every coordinate of all three points must lie inside the bounds on its own axis j.
            if (points.Length != 3 || points.Any(point => point.Where((x, j) => x < bounds[0][j] || x > bounds[1][j]).Any()))
                throw new IOException("Plan hors de la frontière technique.");
            // The normal is (p0 - p1) × (p2 - p1). For p1 = (0,0,0), p0 = (1,0,0) and p2 = (0,1,0)
            // that gives (0,0,1), and a zero length means the points are collinear or repeated.
            double[] u = points[0].Zip(points[1], (x, y) => x - y).ToArray();
            double[] v = points[2].Zip(points[1], (x, y) => x - y).ToArray();
            double[] n = new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            double len = Math.Sqrt(n.Sum(x => x * x)); if (len == 0) throw new IOException("Plan technique nul.");
            n = n.Select(x => x / len).ToArray();
            // The unit normal must match domain_plane's first three values within 1e-6, and n·p0
            // must match its fourth value, the plane distance, within 0.01.
            if (Enumerable.Range(0, 3).Any(j => Math.Abs(n[j] - plane[j]) > 1e-6) || Math.Abs(n.Zip(points[0], (x, y) => x * y).Sum() - plane[3]) > 0.01)
                throw new IOException("Orientation d'un plan technique invalide.");
            add.Append("\t\tside\r\n\t\t{\r\n\t\t\t\"id\" \"").Append(++id).Append("\"\r\n");
            // The plane, material, uaxis and vaxis strings are copied verbatim from the profile
            // side after the literal check.
            foreach (string key in new[] { "plane", "material", "uaxis", "vaxis" }) add.Append("\t\t\t").Append(QuoteLiteral(key)).Append(' ').Append(QuoteLiteral((string)side[key])).Append("\r\n");
            add.Append("\t\t\t\"rotation\" \"0\"\r\n\t\t\t\"lightmapscale\" \"16\"\r\n\t\t\t\"smoothing_groups\" \"0\"\r\n\t\t}\r\n");
        }
        add.Append("\t}\r\n}\r\n");
        // The block goes after the unchanged input, so every existing byte of text stays a prefix
        // of the result.
        string output = text + add;
        ProvenBrushRecovery.VmfSummary after = ProvenBrushRecovery.InspectVmf(output);
        // Conservation check: exactly one new solid and one new entity, with static props,
        // displacements, lights and spawn points unchanged.
        if (after.Solids != before.Solids + 1 || after.Entities != before.Entities + 1 || after.StaticProps != before.StaticProps || after.Displacements != before.Displacements || after.Lights != before.Lights || after.SpawnPoints != before.SpawnPoints)
            throw new IOException("Conservation des données avant/après ciel technique invalide.");
        LastAdded = 1; LastFingerprint = ProvenBrushRecovery.GeometryFingerprint(output);
        LastReport = "AJOUT TECHNIQUE DÉCLARÉ\r\nUne paroi SKY nord créée, pas un brush original récupéré. X[-16320,16320], Y[16320,16383], Z[-11264,16320], dans les limites du compilateur.\r\nAucun chevauchement des meshes, brushes conservés, displacements, du toit source5, du plafond technique ou des 765 émissions.\r\nLe toit source5 et le plafond technique restent intacts. Le même environnement Ketto et toutes les lumières sont conservés, sans énergie supplémentaire ni changement des flags de props.\r\nLa couverture des 39400 coins des modèles est géométrique ; les ombres réelles restent calculées. Aucun autre bord technique ajouté.\r\n";
        return output;
    }
}
