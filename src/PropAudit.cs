/*
 * Audits a VMF text file against the static props stored in a version 20 VBSP file and returns a
 * report dictionary. ReadNative reads the header, the game lump directory and the version 10
 * static prop lump into a list of NativeProp records. ReadProps tokenizes the VMF with Tokens and
 * collects the prop_static entities and some light counts. Inspect compares the two lists position
 * by position on model, origin, angles, skin, solid and fade values, and records counts, SHA-256
 * hashes and up to 20 differing examples. FrenchSummary turns a finished report into a short text
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class DecompiledPropAudit
{
    /// <summary>
    /// One static prop as read from the binary lump. Origin and Angles always hold three
    /// components, and every floating field was checked as finite by F32.
    /// </summary>
    private sealed class NativeProp
    {
        public string Model;
        public double[] Origin;
        public double[] Angles;
        public int Skin;
        public int Solid;
        public double FadeMin;
        public double FadeMax;
        public double FadeScale;
    }

    /// <summary>
    /// SprpId is matched against the id of each game lump directory entry. MaximumSprp caps the
    /// lump at 32 MiB before any buffer is allocated.
    /// </summary>
    private const uint SprpId = 0x73707270;
    /// <summary>
    /// Only 1036 header bytes are read. Entry 35 of the lump directory ends at byte 8 + 16 * 35 +
    /// 16 = 584, so it lies well inside.
    /// </summary>
    private const int HeaderSize = 1036;
    private const int MaximumSprp = 32 * 1024 * 1024;

    /// <summary>
    /// Never reports success by default: the report starts as UNSUPPORTED and becomes PASS or
    /// MISMATCH only after both files are fully parsed. The flags set to false state which checks
    /// this audit does not perform.
    /// </summary>
    public static Dictionary<string, object> Inspect(string originalBsp, string finalVmf)
    {
        Dictionary<string, object> report = new Dictionary<string, object> {
            {"schema", "mapatelier-decompiled-prop-audit-v1"},
            {"status", "UNSUPPORTED"},
            {"source_bsp", originalBsp},
            {"final_vmf", finalVmf},
            {"reason", ""},
            {"native_static_props", 0},
            {"vmf_static_props", 0},
            {"matched_props_in_native_order", 0},
            {"differing_props", 0},
            {"native_unique_models", 0},
            {"properties_compared", new string[] {"model", "origin", "angles", "skin", "solid", "fademindist", "fademaxdist", "fadescale"}},
            {"source_flags_reconstructed", false},
            {"props_or_editor_settings_modified", false},
            {"model_resource_availability_checked", false},
            {"rendered_visibility_proven", false}
        };
        // Any parse or file error of the listed kinds leaves the counts already written and turns
        // the result into UNSUPPORTED with the error message as reason.
        try
        {
            List<NativeProp> native;
            int modelCount;
            string hash;
            // The BSP stays open for both the parse and the hash. Hash rewinds to 0, so it covers
            // the whole file regardless of where ReadNative left the stream.
            using (FileStream input = new FileStream(originalBsp, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                native = ReadNative(input, out modelCount);
                hash = Hash(input);
            }
            // The VMF is size-checked before being read fully into memory, with a limit of 256
            // MiB.
            if (new FileInfo(finalVmf).Length > 256L * 1024L * 1024L) throw new InvalidDataException("VMF trop grand pour le contrôle des props.");
            byte[] vmfBytes = File.ReadAllBytes(finalVmf);
            // The decoder is set to throw on invalid UTF-8. Its DecoderFallbackException is an
            // ArgumentException, so such files end up UNSUPPORTED rather than being silently
            // decoded.
            string vmf = new UTF8Encoding(false, true).GetString(vmfBytes);
            Dictionary<string, int> lights;
            List<Dictionary<string, string>> props = ReadProps(vmf, out lights);
            report["vmf_light_counts"] = lights;
            report["source_bsp_sha256"] = hash;
            report["final_vmf_sha256"] = Hash(vmfBytes);
            report["native_static_props"] = native.Count;
            report["vmf_static_props"] = props.Count;
            report["native_unique_models"] = modelCount;
            List<Dictionary<string, object>> examples = new List<Dictionary<string, object>>();
            int matched = 0;
            int differences = 0;
            // Props are paired by index: native prop i with the i-th prop_static in VMF order. A
            // single inserted or missing entity therefore shifts every later pair and shows up as
            // differences.
            int count = Math.Min(native.Count, props.Count);
            for (int index = 0; index < count; index++) {
                NativeProp expected = native[index];
                Dictionary<string, string> author = props[index];
                List<string> bad = new List<string>();
                if (ModelPath(Get(author, "model")) != ModelPath(expected.Model)) bad.Add("model");
                if (!Vector(Get(author, "origin"), expected.Origin, false)) bad.Add("origin");
                if (!Vector(Get(author, "angles"), expected.Angles, true)) bad.Add("angles");
                if (!Number(Get(author, "skin"), expected.Skin)) bad.Add("skin");
                if (!Number(Get(author, "solid"), expected.Solid)) bad.Add("solid");
                // A native prop with both fade distances at 0 is expected to carry fademindist -1
                // in the VMF. For example, FadeMin 0 and FadeMax 0 expect -1 and fademaxdist 0,
                // while FadeMin 500 and FadeMax 0 expect 500 as given.
                double expectedMinimum = expected.FadeMin == 0.0 && expected.FadeMax == 0.0 ? -1.0 : expected.FadeMin;
                if (!Number(Get(author, "fademindist"), expectedMinimum)) bad.Add("fademindist");
                if (!Number(Get(author, "fademaxdist"), expected.FadeMax)) bad.Add("fademaxdist");
                if (!Number(Get(author, "fadescale"), expected.FadeScale)) bad.Add("fadescale");
                if (bad.Count == 0) {
                    matched++;
                } else {
                    differences++;
                    // Only the first 20 differing props are kept as examples, but every difference
                    // is counted.
                    if (examples.Count < 20) examples.Add(new Dictionary<string, object> {
                        {"native_index", index}, {"vmf_entity_id", Get(author, "id")}, {"fields", bad},
                        {"native_model", expected.Model}, {"vmf_model", Get(author, "model")}
                    });
                }
            }
            report["matched_props_in_native_order"] = matched;
            report["differing_props"] = differences;
            // Positive when the VMF holds more prop_static entities than the BSP, negative when it
            // holds fewer.
            report["count_difference"] = props.Count - native.Count;
            report["difference_examples"] = examples;
            // PASS needs both equal counts and no field difference. With 10 native props and 11
            // VMF props all 10 pairs may match, yet the status is MISMATCH.
            bool success = native.Count == props.Count && differences == 0;
            report["status"] = success ? "PASS" : "MISMATCH";
            report["all_native_props_retained_in_native_order"] = success;
            report["reason"] = success
                ? "Tous les props statiques du BSP sont présents dans le VMF, dans le même ordre, avec leurs modèles, positions, angles et paramètres comparés. Ce contrôle ne prouve pas leur affichage dans Hammer ni la disponibilité des ressources."
                : "Le nombre ou certains paramètres des props diffèrent entre le BSP et le VMF ; consulter les exemples du diagnostic.";
        }
        catch (Exception e) {
            // Only I/O and data-format exception types are turned into an UNSUPPORTED report. Any
            // other exception propagates to the caller.
            if (!(e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException || e is OverflowException)) throw;
            report["status"] = "UNSUPPORTED";
            report["reason"] = e.Message;
        }
        return report;
    }

    /// <summary>
    /// Returns a fixed message for a null report. Any status other than PASS or MISMATCH is
    /// described as an unsupported format.
    /// </summary>
    public static string FrenchSummary(Dictionary<string, object> report)
    {
        if (report == null) return "Contrôle des props indisponible.";
        string status = Convert.ToString(report["status"], CultureInfo.InvariantCulture);
        if (status == "PASS") {
            return "PROPS STATIQUES : " + report["matched_props_in_native_order"] + " / " + report["native_static_props"]
                + " présents et comparés au BSP.\r\nModèles, positions, angles, skins, paramètres de collision et distances de disparition comparés ;"
                + " aucune entité ajoutée.\r\nCe contrôle ne garantit pas l'affichage : si Hammer montre des boîtes ou masque les modèles,"
                + " vérifier ses réglages de qualité et de distance ainsi que les contenus montés.\r\n";
        }
        return "CONTRÔLE DES PROPS : " + (status == "MISMATCH" ? "différences détectées" : "format non pris en charge")
            + ".\r\n" + Convert.ToString(report["reason"], CultureInfo.InvariantCulture) + "\r\n";
    }

    /// <summary>
    /// Reads only the parts of the BSP it needs, through Read, which bounds every offset and size
    /// against the file length and a maximum. It returns the props in their stored order, and
    /// modelCount is the size of the lump's model name table.
    /// </summary>
    private static List<NativeProp> ReadNative(FileStream input, out int modelCount)
    {
        byte[] header = Read(input, 0, HeaderSize, HeaderSize);
        // Needs the VBSP identifier and version 20. Other layouts are rejected instead of being
        // misread.
        if (Encoding.ASCII.GetString(header, 0, 4) != "VBSP" || I32(header, 4) != 20) throw new InvalidDataException("Le contrôle des props accepte les BSP Source v20.");
        // Lump directory entries are 16 bytes from offset 8: offset, length, a field not read
        // here, then the uncompressed size. Entry 35 is read as the game lump.
        int offset = I32(header, 8 + 16 * 35), length = I32(header, 8 + 16 * 35 + 4), uncompressedSize = I32(header, 8 + 16 * 35 + 12);
        // A nonzero uncompressed size marks a compressed lump, which this parser does not handle.
        if (uncompressedSize != 0) throw new InvalidDataException("GAME_LUMP compressé : le contrôle des props n'a pas été effectué.");
        byte[] game = Read(input, offset, length, 256 * 1024 * 1024);
        int lumps = I32(game, 0);
        // The directory holds 16-byte entries after a 4-byte count, so count n needs 4 + 16n
        // bytes. The long arithmetic avoids overflow before that check.
        if (lumps < 0 || lumps > 256 || 4L + (long)lumps * 16L > game.Length) throw new InvalidDataException("Répertoire des données de jeu invalide.");
        byte[] sprp = null;
        int found = 0;
        for (int index = 0; index < lumps; index++) {
            int position = 4 + index * 16;
            // Each matching entry must have flags 0 and version 10. Its offset and length are read
            // as positions in the whole file, not in the game lump.
            if (I32(game, position) != SprpId) continue;
            found++;
            if (U16(game, position + 4) != 0 || U16(game, position + 6) != 10) throw new InvalidDataException("Le contrôle des props accepte les props GMod v10 non compressés.");
            sprp = Read(input, I32(game, position + 8), I32(game, position + 12), MaximumSprp);
        }
        // Requires exactly one static prop lump. A second match would have replaced the first, so
        // duplicates are refused as ambiguous.
        if (found != 1 || sprp == null) throw new InvalidDataException("Section des props statiques absente ou ambiguë.");
        modelCount = I32(sprp, 0);
        // Model names are fixed 128-byte slots after a 4-byte count. The bound also reserves the
        // 4-byte leaf count that follows.
        if (modelCount < 0 || modelCount > 65535 || 4L + (long)modelCount * 128L + 4L > sprp.Length) throw new InvalidDataException("Dictionnaire des modèles invalide.");
        string[] models = new string[modelCount];
        int cursor = 4;
        for (int index = 0; index < modelCount; index++) {
            // Each name must end with a zero byte inside its own 128-byte slot. Only the bytes
            // before it are decoded, as strict UTF-8.
            int end = Array.IndexOf(sprp, (byte)0, cursor, 128);
            if (end < 0) throw new InvalidDataException("Chemin de modèle non terminé.");
            models[index] = new UTF8Encoding(false, true).GetString(sprp, cursor, end - cursor);
            cursor += 128;
            string path = ModelPath(models[index]);
            // Names are checked after normalization, so Models\Props\Chair.MDL passes as
            // models/props/chair.mdl.
            if (!path.StartsWith("models/", StringComparison.Ordinal) || !path.EndsWith(".mdl", StringComparison.Ordinal)) throw new InvalidDataException("Chemin de modèle statique non pris en charge.");
        }
        // The leaf table is a count followed by 2-byte entries. It is only skipped, after checking
        // it plus the next 4-byte prop count fits.
        int leafReferences = I32(sprp, cursor);
        cursor += 4;
        if (leafReferences < 0 || leafReferences > 65535 || cursor + (long)leafReferences * 2L + 4L > sprp.Length) throw new InvalidDataException("Références de feuilles des props invalides.");
        cursor += leafReferences * 2;
        int propCount = I32(sprp, cursor);
        cursor += 4;
        // Prop records are 72 bytes each and must fill the rest of the lump exactly. Extra or
        // missing bytes mean a different record layout and are refused.
        if (propCount < 0 || propCount > 65535 || cursor + (long)propCount * 72L != sprp.Length) throw new InvalidDataException("Disposition des props v10 non prise en charge.");
        List<NativeProp> props = new List<NativeProp>(propCount);
        for (int index = 0; index < propCount; index++) {
            // In each record, origin and angles are three floats from offset 0 and 12. The model
            // index is a 16-bit value at 24 and must fall inside the model table.
            int p = cursor + index * 72;
            int model = U16(sprp, p + 24);
            if (model >= modelCount) throw new InvalidDataException("Indice de modèle hors du dictionnaire.");
            // Solid comes from a single byte at offset 30, skin from a 32-bit value at 32, the
            // fade distances from floats at 36 and 40, and the fade scale from 56.
            props.Add(new NativeProp {
                Model = models[model],
                Origin = new double[] {F32(sprp, p), F32(sprp, p + 4), F32(sprp, p + 8)},
                Angles = new double[] {F32(sprp, p + 12), F32(sprp, p + 16), F32(sprp, p + 20)},
                Skin = I32(sprp, p + 32),
                Solid = sprp[p + 30],
                FadeMin = F32(sprp, p + 36),
                FadeMax = F32(sprp, p + 40),
                FadeScale = F32(sprp, p + 56)
            });
        }
        return props;
    }

    /// <summary>
    /// Splits VMF text into tokens one at a time: Kind 1 is {, Kind 2 is }, and Kind 0 is a quoted
    /// or bare word, whose text is in Value.
    /// </summary>
    private sealed class Tokens
    {
        private string Text;
        private int At;
        public string Value;
        public int Kind;
        public Tokens(string text) { Text = text; }
        /// <summary>
        /// Returns false only at end of text. Unterminated block comments and quoted strings throw
        /// instead of returning a partial token.
        /// </summary>
        public bool Next()
        {
            while (At < Text.Length) {
                char c = Text[At];
                // A byte order mark anywhere is skipped like whitespace. A // comment runs to the
                // next newline, or to the end of the text.
                if (char.IsWhiteSpace(c) || c == '\uFEFF') { At++; continue; }
                if (c == '/' && At + 1 < Text.Length && Text[At + 1] == '/') {
                    At += 2;
                    while (At < Text.Length && Text[At] != '\n') At++;
                    continue;
                }
                if (c == '/' && At + 1 < Text.Length && Text[At + 1] == '*') {
                    int closing = Text.IndexOf("*/", At + 2, StringComparison.Ordinal);
                    if (closing < 0) throw new InvalidDataException("Commentaire VMF non terminé.");
                    At = closing + 2;
                    continue;
                }
                break;
            }
            if (At >= Text.Length) return false;
            char first = Text[At++]; Kind = 0;
            // Braces are single-character tokens even when written directly against a word.
            if (first == '{' || first == '}') { Kind = first == '{' ? 1 : 2; Value = first.ToString(); return true; }
            if (first == '"') {
                StringBuilder builder = new StringBuilder();
                while (At < Text.Length) {
                    char c = Text[At++];
                    if (c == '"') { Value = builder.ToString(); return true; }
                    // Only \" and \\ are treated as escapes. Any other backslash is kept, so
                    // models\chair.mdl keeps its separator.
                    if (c == '\\' && At < Text.Length && (Text[At] == '"' || Text[At] == '\\')) c = Text[At++];
                    builder.Append(c);
                }
                throw new InvalidDataException("Texte VMF entre guillemets non terminé.");
            }
            // A bare word runs until whitespace or a brace, so a quote inside it is kept as an
            // ordinary character.
            int start = At - 1;
            while (At < Text.Length && !char.IsWhiteSpace(Text[At]) && Text[At] != '{' && Text[At] != '}') At++;
            Value = Text.Substring(start, At - start);
            return true;
        }
    }

    /// <summary>
    /// Expects a sequence of name-and-block pairs at the top level. It keeps the depth-1 key/value
    /// pairs of blocks named entity, in file order, and ignores nested blocks such as solids or
    /// editor data. The light counts always hold all three keys, even when they are zero.
    /// </summary>
    private static List<Dictionary<string, string>> ReadProps(string text, out Dictionary<string, int> lightCounts)
    {
        List<Dictionary<string, string>> props = new List<Dictionary<string, string>>();
        Tokens tokens = new Tokens(text);
        lightCounts = new Dictionary<string, int> {{"light", 0}, {"light_spot", 0}, {"light_environment", 0}};
        while (tokens.Next()) {
            // A top-level brace or a name without a following block is a structural error, not
            // skipped.
            if (tokens.Kind != 0) throw new InvalidDataException("Structure VMF invalide.");
            bool entity = tokens.Value == "entity";
            if (!tokens.Next() || tokens.Kind != 1) throw new InvalidDataException("Bloc VMF manquant.");
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.Ordinal);
            int depth = 1;
            while (depth > 0) {
                if (!tokens.Next()) throw new InvalidDataException("Bloc VMF non terminé.");
                if (tokens.Kind == 1) depth++;
                else if (tokens.Kind == 2) depth--;
                else if (depth == 1) {
                    // At depth 1 a word starts a key/value pair. If a block follows instead of a
                    // value, it is a nested block and only its depth is tracked.
                    string key = tokens.Value;
                    if (!tokens.Next()) throw new InvalidDataException("Valeur VMF manquante.");
                    if (tokens.Kind == 1) depth++;
                    else if (tokens.Kind != 0) throw new InvalidDataException("Valeur VMF invalide.");
                    else if (entity) fields[key] = tokens.Value;
                }
            }
            if (!entity) continue;
            // Entities with no classname get an empty name and are neither collected nor counted.
            string className = Get(fields, "classname");
            if (className == "prop_static") props.Add(fields);
            if (lightCounts.ContainsKey(className)) lightCounts[className]++;
        }
        return props;
    }

    /// <summary>
    /// A missing key yields an empty string. The number parsers reject an empty string, so an
    /// absent field counts as a difference.
    /// </summary>
    private static string Get(Dictionary<string, string> properties, string name)
    {
        string value;
        return properties.TryGetValue(name, out value) ? value : "";
    }

    /// <summary>
    /// Normalizes backslashes, repeated slashes and letter case so both sides compare the same way,
    /// for example \Models\\Props/Chair.MDL becomes models/props/chair.mdl.
    /// </summary>
    private static string ModelPath(string path)
    {
        return string.Join("/", path.Replace('\\', '/').Split(new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts only invariant-culture numbers that are finite and within 0.00001 of the target.
    /// Text like 1,5 or an empty value fails.
    /// </summary>
    private static bool Number(string text, double target)
    {
        double value;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && Finite(value) && Math.Abs(value - target) <= 0.00001;
    }

    /// <summary>
    /// Needs exactly three whitespace-separated numbers. For angles the difference is wrapped with
    /// IEEERemainder into the range -180 to 180, so 360 against 0, or -90 against 270, counts as
    /// equal.
    /// </summary>
    private static bool Vector(string text, double[] target, bool angle)
    {
        string[] values = text.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
        if (values.Length != 3) return false;
        for (int index = 0; index < 3; index++) {
            double value;
            if (!double.TryParse(values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !Finite(value)) return false;
            double difference = value - target[index];
            if (angle) difference = Math.IEEERemainder(difference, 360.0);
            if (Math.Abs(difference) > 0.00001) return false;
        }
        return true;
    }

    private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

    /// <summary>
    /// Each reader checks that the whole value lies inside the array before BitConverter reads it.
    /// Truncated data therefore becomes InvalidDataException rather than an argument exception.
    /// </summary>
    private static int I32(byte[] bytes, int at) {
        if (at < 0 || at > bytes.Length - 4) throw new InvalidDataException("Données BSP tronquées.");
        return BitConverter.ToInt32(bytes, at);
    }
    private static int U16(byte[] bytes, int at) {
        if (at < 0 || at > bytes.Length - 2) throw new InvalidDataException("Données BSP tronquées.");
        return BitConverter.ToUInt16(bytes, at);
    }
    private static double F32(byte[] bytes, int at) {
        // The I32 call is made only for its bounds check, since a float also takes 4 bytes. Its
        // result is discarded.
        I32(bytes, at);
        double value = BitConverter.ToSingle(bytes, at);
        if (!Finite(value)) throw new InvalidDataException("Paramètre de prop non fini.");
        return value;
    }
    /// <summary>
    /// Checks offset, count, the max limit and the file length before allocating. It then loops
    /// because a single Read may return fewer bytes than asked, and a zero return before count is
    /// reached ends with EndOfStreamException.
    /// </summary>
    private static byte[] Read(FileStream input, int at, int count, int max)
    {
        if (at < 0 || count < 0 || count > max || (long)at + count > input.Length) throw new InvalidDataException("Section BSP hors du fichier ou trop grande.");
        byte[] bytes = new byte[count]; input.Position = at;
        int total = 0;
        while (total < count) {
            int read = input.Read(bytes, total, count - total);
            if (read == 0) throw new EndOfStreamException();
            total += read;
        }
        return bytes;
    }
    /// <summary>
    /// Both overloads produce lowercase hex without dashes. The stream overload first rewinds to
    /// position 0.
    /// </summary>
    private static string Hash(Stream stream) { stream.Position = 0; using (SHA256 hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); } }
    private static string Hash(byte[] bytes) { using (SHA256 hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } }
}
