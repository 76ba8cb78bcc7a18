/*
 * Reads the worldlight records of a compiled version 20 BSP and appends one VMF light or
 * light_spot entity per point or spot record, with ids above the VMF's largest. A compressed
 * worldlight lump is unpacked by an external 7-Zip in a temporary folder. Nothing is added when
 * the VMF already has a light or light_spot. A count check on the result must show that only the
 * light count grew. Results go to the static LastAdded, LastReport and LastManifestJson fields,
 * which each Apply resets first, so each call overwrites the previous call's results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Recreates the point and spot lights of a decompiled VMF from the worldlight records of its compiled map.</summary>
public static class WorldlightRecovery
{
    public static int LastAdded;
    public static string LastReport = "";
    public static string LastManifestJson = "{}";

    static float F(byte[] b, int p) { CompiledBrushMetadataRecovery.I(b, p); return BitConverter.ToSingle(b, p); }
    /// <summary>
    /// Rounds to six decimals and turns -0 into 0; "R" gives round-trip text, for example
    /// 45.000000001 prints as 45.
    /// </summary>
    static string N(double value) { double r = Math.Round(value, 6); if (r == 0) r = 0; return r.ToString("R", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Prints the float as stored; -0 is written as 0 because -0 == 0.
    /// </summary>
    static string Stored(float value) { return value == 0 ? "0" : value.ToString("R", CultureInfo.InvariantCulture); }
    static double Degrees(double radians) { return radians * 180.0 / Math.PI; }
    /// <summary>
    /// Keeps a stored sine or cosine inside [-1, 1] so that float error cannot make Asin or Acos
    /// return NaN.
    /// </summary>
    static double Clamp(float value) { return Math.Max(-1.0, Math.Min(1.0, value)); }

    static byte[] Records(byte[] b, int lump, string sevenZip)
    {
        // Lump entry fields: offset at 8, length at 12, version at 16, and at 20 a value that is 0
        // for a plain lump and otherwise the unpacked size.
        int fourCC = CompiledBrushMetadataRecovery.I(b, 20 + lump * 16);
        if (CompiledBrushMetadataRecovery.I(b, 16 + lump * 16) != 0) throw new IOException("Version de lump worldlight inconnue : " + lump);
        if (fourCC == 0) return CompiledBrushMetadataRecovery.Lump(b, lump, 88);
        int offset = CompiledBrushMetadataRecovery.I(b, 8 + lump * 16), length = CompiledBrushMetadataRecovery.I(b, 12 + lump * 16);
        // A compressed lump starts with a 17-byte header: the LZMA tag, the unpacked size, the
        // packed size and 5 property bytes.
        if (length < 17 || Encoding.ASCII.GetString(b, offset, 4) != "LZMA") throw new IOException("Lump worldlight compressé illisible : " + lump);
        uint actual = BitConverter.ToUInt32(b, offset + 4), packed = BitConverter.ToUInt32(b, offset + 8);
        // The packed data must fit after that header, and the unpacked size must equal the value
        // in the lump entry.
        if (packed > length - 17 || actual != (uint)fourCC) throw new IOException("Tailles LZMA incohérentes dans le lump " + lump + ".");
        if (string.IsNullOrEmpty(sevenZip) || !File.Exists(sevenZip)) throw new IOException("7-Zip est introuvable pour lire le lump worldlight compressé : " + sevenZip);
        // A GUID-named folder keeps parallel runs apart, and the finally block removes it whatever
        // happens.
        string folder = Path.Combine(Path.GetTempPath(), "mapatelier_wl_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string archive = Path.Combine(folder, "w.lzma");
            // Rewrites the data as a standard .lzma file: the 5 property bytes, the unpacked size
            // as 8 bytes, then the packed stream.
            using (var stream = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(b, offset + 12, 5); stream.Write(BitConverter.GetBytes((ulong)actual), 0, 8); stream.Write(b, offset + 17, (int)packed); }
            var info = new ProcessStartInfo(sevenZip, "e -y -bd \"-o" + folder + "\" \"" + archive + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            using (Process p = Process.Start(info))
            {
                // The combined output is kept so that a nonzero exit code can be reported with
                // 7-Zip's own messages.
                string log = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("7-Zip n'a pas pu décompresser le lump worldlight (" + p.ExitCode + "). " + log);
            }
            // 7-Zip names its output after the archive without .lzma, hence w.
            string unpacked = Path.Combine(folder, "w");
            byte[] data = File.Exists(unpacked) ? File.ReadAllBytes(unpacked) : new byte[0];
            // The unpacked data must match the header size and be a whole number of 88-byte
            // records.
            if (data.Length != actual || data.Length % 88 != 0) throw new IOException("Taille décompressée du lump worldlight différente de son en-tête : " + data.Length + " / " + actual);
            return data;
        }
        finally { try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    public static string Apply(string bsp, string vmfText, string sevenZip)
    {
        LastAdded = 0; LastReport = ""; LastManifestJson = "{}";
        byte[] b = CompiledBrushMetadataRecovery.Read(bsp);
        int lump = CompiledBrushMetadataRecovery.I(b, 12 + 15 * 16) != 0 ? 15 : 54;
        byte[] records = Records(b, lump, sevenZip);
        var before = ProvenBrushRecovery.InspectVmf(vmfText);
        // With any light already present, only counting happens, so a rerun on its own output does
        // not duplicate lights.
        bool existing = before.Classes.Any(c => (c.Key == "light" || c.Key == "light_spot") && c.Value > 0);
        // New ids continue from the highest id already in the VMF.
        int next = before.MaximumId, point = 0, spot = 0, withheld = 0, skipped = 0;
        var block = new StringBuilder();
        for (int at = 0; at < records.Length; at += 88)
        {
            int type = CompiledBrushMetadataRecovery.I(records, at + 40), style = CompiledBrushMetadataRecovery.I(records, at + 44);
            // Only types 1 and 2 become entities, light and light_spot; every other type is
            // counted as skipped.
            if (type != 1 && type != 2) { skipped++; continue; }
            // Styles of 32 or more are counted as withheld and get no entity.
            if (style >= 32) { withheld++; continue; }
            // This test comes after the skip and withheld counts, so those counts are still
            // reported when lights already exist.
            if (existing) continue;
            // Checked before ++next, so the id cannot wrap to a negative value.
            if (next == int.MaxValue) throw new IOException("Aucun ID VMF disponible pour les lumières récupérées.");
            float constant = F(records, at + 64), linear = F(records, at + 68), quadratic = F(records, at + 72);
            // ratio = constant + 100·linear + 10000·quadratic, with constant taken as 1 when all
            // three are zero. For example, constant 0, linear 0, quadratic 1 gives 10000, and all
            // zero gives 1.
            double ratio = (constant == 0 && linear == 0 && quadratic == 0 ? 1 : constant) + 100.0 * linear + 10000.0 * quadratic;
            // Each colour channel, at record bytes 12, 16 and 20, is scaled by 255 and divided by
            // the ratio.
            double[] level = Enumerable.Range(0, 3).Select(c => F(records, at + 12 + c * 4) * 255.0 / ratio).ToArray();
            double brightness = level.Max();
            // The largest level becomes the brightness, and each channel becomes 255 times its
            // share of it raised to 1/2.2. Example: levels 127.5, 255, 63.75 give "186 255 136
            // 255". If no level is above zero, the value is "0 0 0 0".
            string light = brightness > 0 ? string.Join(" ", level.Select(l => N(Math.Round(255 * Math.Pow(Math.Max(l, 0) / brightness, 1 / 2.2)))).Concat(new[] { N(Math.Round(brightness)) })) : "0 0 0 0";
            // The same reconstructed value fills _light and _lightHDR with scale 1; attenuation
            // and _distance are copied as stored.
            var keys = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("classname", type == 1 ? "light" : "light_spot"),
                new KeyValuePair<string, string>("origin", string.Join(" ", Enumerable.Range(0, 3).Select(c => Stored(F(records, at + c * 4))))),
                new KeyValuePair<string, string>("style", style.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("_light", light), new KeyValuePair<string, string>("_lightHDR", light), new KeyValuePair<string, string>("_lightscaleHDR", "1"),
                new KeyValuePair<string, string>("_constant_attn", Stored(constant)), new KeyValuePair<string, string>("_linear_attn", Stored(linear)),
                new KeyValuePair<string, string>("_quadratic_attn", Stored(quadratic)), new KeyValuePair<string, string>("_distance", Stored(F(records, at + 60))) };
            if (type == 2)
            {
                // The direction at bytes 24, 28 and 32 gives the pitch as asin of z and the yaw as
                // atan2(y, x). For example, (0, 1, 0) gives pitch 0 and yaw 90.
                double pitch = Degrees(Math.Asin(Clamp(F(records, at + 32)))), yaw = Degrees(Math.Atan2(F(records, at + 28), F(records, at + 24)));
                keys.Add(new KeyValuePair<string, string>("angles", N(pitch) + " " + N(yaw) + " 0")); keys.Add(new KeyValuePair<string, string>("pitch", N(pitch)));
                // The stored cone values are cosines that acos turns into degrees; 0.5 gives 60.
                keys.Add(new KeyValuePair<string, string>("_inner_cone", N(Degrees(Math.Acos(Clamp(F(records, at + 48)))))));
                keys.Add(new KeyValuePair<string, string>("_cone", N(Degrees(Math.Acos(Clamp(F(records, at + 52)))))));
                keys.Add(new KeyValuePair<string, string>("_exponent", Stored(F(records, at + 56))));
                spot++;
            }
            else point++;
            // The id is increased before use, so the first added light gets MaximumId + 1.
            block.Append("\r\nentity\r\n{\r\n\t\"id\" \"").Append(++next).Append("\"\r\n");
            foreach (var kv in keys) block.Append("\t\"").Append(kv.Key).Append("\" \"").Append(kv.Value).Append("\"\r\n");
            block.Append("}\r\n");
        }
        // With no added lights the text is returned unchanged, without the marker comment.
        string output = point + spot == 0 ? vmfText : vmfText + "\r\n// Lumières recréées par MapAtelier à partir des enregistrements worldlight du BSP compilé.\r\n" + block;
        var after = ProvenBrushRecovery.InspectVmf(output);
        // The light count must grow by exactly the number added, while solids, displacements and
        // static props must stay unchanged; otherwise the whole result is refused.
        if (after.Lights != before.Lights + point + spot || after.Solids != before.Solids || after.Displacements != before.Displacements || after.StaticProps != before.StaticProps)
            throw new IOException("Le contrôle de conservation du VMF après récupération des lumières a échoué.");
        LastAdded = point + spot;
        // The lowercase hex SHA-256 ties the manifest to the exact BSP bytes that were read.
        string hash; using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        LastManifestJson = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "schema", "mapatelier-worldlight-recovery-v1" }, { "source_bsp_sha256", hash }, { "lump", lump }, { "records", records.Length / 88 }, { "added", LastAdded }, { "withheld_switchable_styles", withheld }, { "skipped_types", skipped } });
        LastReport = "LUMIÈRES RÉCUPÉRÉES DES ENREGISTREMENTS WORLDLIGHT\r\nEnregistrements lus (lump " + lump + ") : " + records.Length / 88 + "\r\n" +
            (existing ? "Le VMF contient déjà des entités light ou light_spot : aucune lumière ajoutée, aucune duplication.\r\n" : "Entités ajoutées : " + point + " light, " + spot + " light_spot\r\n") +
            "Styles commutables laissés de côté : " + withheld + "\r\nTypes non ponctuels ignorés : " + skipped + "\r\n" +
            "La répartition RGB/luminosité de _light est une reconstruction déclarée : les valeurs d'auteur ne sont pas uniques. Les valeurs LDR/HDR égales sont une reconstruction déclarée.\r\n" +
            "Aucun targetname, connexion ni logique commutable inventé.\r\n";
        return output;
    }
}
