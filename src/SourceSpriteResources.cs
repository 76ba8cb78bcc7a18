/*
 * Extracts a fixed set of material files from an embedded zip into a private directory and records
 * each written file in the caller's sources dictionary, keyed by its normalized path. AddSources
 * first validates a JSON manifest: the schema, the VMF geometry fingerprint (a mismatch returns
 * without doing anything), the count of existing sprite entities and the recorded choice about
 * missing references. It then hashes the whole archive, builds an expected-file table from the
 * manifest, and checks each zip entry's path, size and SHA-256 before writing it. The static Last
 * fields describe the latest call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class SourceSpriteResources
{
    public static int LastFiles;
    public static string LastReport = "";
    public static string LastManifestJson = "{}";
    static Dictionary<string, object> Obj(object value)
    {
        var r = value as Dictionary<string, object>;
        if (r == null) throw new IOException("Manifest de sprites invalide.");
        return r;
    }
    /// <summary>
    /// Produces 64 lowercase hex characters, the form the manifest hashes are compared against with
    /// ordinal equality.
    /// </summary>
    static string Hash(byte[] value)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
    }
    static string Safe(string value)
    {
        string v = value.Replace('\\', '/');
        // The materials/ prefix check is case-sensitive while the extension check is not; colons
        // and empty, ".", ".." or dot- or space-ending segments are rejected because Windows would
        // resolve or trim them.
        if (!v.StartsWith("materials/", StringComparison.Ordinal) || v.Contains(":") || v.Split('/').Any(s => s.Length == 0 || s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" ")) ||
            (!v.EndsWith(".vmt", StringComparison.OrdinalIgnoreCase) && !v.EndsWith(".vtf", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Chemin de ressource sprite invalide.");
        return v;
    }
    public static void AddSources(string vmf, string privateDirectory, string manifestJson, Stream archive, IDictionary<string, string> sources)
    {
        // Reset first, so a silent return below leaves zero files and this report.
        LastFiles = 0; LastManifestJson = "{}"; LastReport = "Ressources de halos : profil non appliqué à une autre géométrie.\r\n";
        var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
        var m = Obj(js.DeserializeObject(manifestJson));
        if ((string)m["schema"] != "mapatelier-sprite-resource-closure-v1") throw new IOException("Profil de ressources de halos inconnu.");
        string text = File.ReadAllText(vmf);
        // A different geometry is not an error; nothing is extracted and the reset values remain.
        if (ProvenBrushRecovery.GeometryFingerprint(text) != (string)m["prepared_geometry_fingerprint_sha256"]) return;
        var summary = ProvenBrushRecovery.InspectVmf(text);
        int existing;
        // A map with no env_sprite_clientside entities also fails here, because TryGetValue
        // returns false.
        if (!summary.Classes.TryGetValue("env_sprite_clientside", out existing)
            || existing != Convert.ToInt32(m["expected_existing_sprite_count"]))
            throw new IOException("Les halos existants diffèrent du profil Domain qualifié.");
        if ((bool)m["preserve_missing_original_reference_at_user_request"] != true
            || Convert.ToInt32(m["expected_missing_reference_count"]) != 22
            || (string)m["missing_material"] != "sprites/tenyar_glow")
            throw new IOException("Le choix de conservation des références manquantes n'est pas documenté.");
        byte[] zip;
        // Reads the stream from its current position into memory once, so that the hash and the
        // extraction use the same bytes.
        using (var copy = new MemoryStream()) { archive.CopyTo(copy); zip = copy.ToArray(); }
        if (Hash(zip) != (string)m["embedded_zip_sha256"])
            throw new IOException("Archive des ressources de halos différente de sa preuve.");
        // Paths compare case-insensitively, so two manifest paths that differ only in case count
        // as duplicates.
        var expected = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        foreach (object item in (System.Collections.IEnumerable)m["files"])
        {
            var f = Obj(item); string path = Safe((string)f["path"]);
            // Each file must be unique, flagged as certified, and carry a hash equal to its
            // recorded runtime-mounted hash.
            if (expected.ContainsKey(path) || (bool)f["runtime_sha_match"] != true || (bool)f["source_bytes_unchanged"] != true
                || (string)f["sha256"] != (string)f["runtime_mounted_sha256"])
                throw new IOException("Ressource de halo sans identité moteur certifiée.");
            expected[path] = f;
        }
        if (expected.Count != 19 || Convert.ToInt32(m["recovered_resources"]) != 19) throw new IOException("Fermeture de halos incomplète.");
        // The trailing separator is trimmed so that the containment check below can append exactly
        // one.
        string root = Path.GetFullPath(privateDirectory).TrimEnd(Path.DirectorySeparatorChar);
        Directory.CreateDirectory(root);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var source = new MemoryStream(zip))
        using (var z = new System.IO.Compression.ZipArchive(source, System.IO.Compression.ZipArchiveMode.Read))
        {
            foreach (var e in z.Entries)
            {
                if (e.FullName.EndsWith("/")) continue;
                string path = Safe(e.FullName);
                // The seen set rejects an archive that holds the same path twice, even when the
                // copies differ only in case.
                if (!expected.ContainsKey(path) || !seen.Add(path)) throw new IOException("Ressource de halo inattendue ou dupliquée.");
                byte[] value;
                using (var s = e.Open()) using (var copy = new MemoryStream()) { s.CopyTo(copy); value = copy.ToArray(); }
                var expect = expected[path];
                if (value.LongLength != Convert.ToInt64(expect["size"]) || Hash(value) != (string)expect["sha256"])
                    throw new IOException("Octets d'un halo différents du contenu monté : " + path);
                // Resolving the full path and requiring the root prefix keeps every write inside
                // the private directory, in addition to the check in Safe.
                string dest = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
                if (!dest.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Destination de halo hors du dossier privé.");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // CreateNew throws if the file already exists, so repeating the extraction into
                // the same directory fails instead of overwriting.
                using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    output.Write(value, 0, value.Length);
                // Files already written, and their dictionary entries, stay in place when a later
                // entry throws.
                sources[path] = dest; LastFiles++;
            }
        }
        // Missing archive entries are caught only here, after the entries that were present have
        // already been written.
        if (seen.Count != expected.Count) throw new IOException("Fichiers de halos absents de l'archive intégrée.");
        LastManifestJson = manifestJson;
        LastReport = "HALOS EXISTANTS : RESSOURCES ORIGINALES\r\n" +
            "Entités env_sprite_clientside conservées : " + existing + "\r\n" +
            "Ressources exactes montées et certifiées : " + LastFiles + " (10 VMT,9 VTF). Variantes de glow01 choisies selon GMod, pas selon un tri arbitraire des addons.\r\n" +
            "Référence sprites/tenyar_glow manquante conservée pour22 entités, conformément au choix explicite de l'utilisateur. Aucun halo de secours créé.\r\n" +
            "Aucune entité ajoutée, aucun matériau global ni texture d'origine remplacé ; seules des copies privées sont embarquées.\r\n";
    }
}
