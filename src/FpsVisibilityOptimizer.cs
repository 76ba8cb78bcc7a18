/*
 * Produces a copy of a version 20 BSP map whose static props reference fewer visibility leaves, or
 * a report explaining why it cannot. Context opens and validates the map. Compute checks the
 * visibility data, extracts packed models into a private scratch folder through an external 7-Zip
 * process, and builds a bounding box for each rigid model; it then moves that box to each prop's
 * position and walks the BSP tree to find the non-solid leaves it touches. A shorter leaf list
 * replaces a prop's old list only when it is a strict subset of it, and the rebuilt static-prop
 * data is kept in a Plan cached by source hash and game root. WriteOutput appends a relocated game
 * lump to a byte copy of the map, re-validates the copy and publishes it by renaming a temporary
 * file, while Execute turns expected failures into an UNSUPPORTED report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// All members are static; the only shared mutable state is the plan cache, guarded by CacheLock,
/// and every call opens its own Context.
/// </summary>
public static class FpsVisibilityOptimizer
{
    /// <summary>
    /// One 16-byte entry of the header's 64-entry directory; ReadLump refuses any entry whose
    /// FourCC is non-zero.
    /// </summary>
    sealed class Lump { public int Offset, Length, Version, FourCC; }
    /// <summary>
    /// One 16-byte game lump directory entry; Offset is an absolute file position, since it is
    /// checked against the file length and copied from directly.
    /// </summary>
    sealed class GameEntry { public uint Id; public ushort Flags, Version; public int Offset, Length; }
    /// <summary>
    /// Fields of a ZIP central directory header; Offset is relative to the start of lump 40,
    /// because readers add Lumps[40].Offset to it.
    /// </summary>
    sealed class ZipEntry { public string Name; public uint Crc, Size, Compressed, Offset; public ushort Method; }
    /// <summary>
    /// Axis-aligned box that starts inverted (Min at +infinity, Max at -infinity), so the first Add
    /// sets both Min and Max to that point.
    /// </summary>
    sealed class Bounds
    {
        public double[] Min = { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        public double[] Max = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        public void Add(double x, double y, double z)
        {
            double[] a = { x, y, z };
            for (int i = 0; i < 3; i++)
            {
                // A NaN, infinite or over-1e7 coordinate throws IOException, which Compute records
                // as a skip reason for the model, so its props keep their old references.
                if (!Finite(a[i]) || Math.Abs(a[i]) > 1e7) throw new IOException("Sommet de modèle invalide.");
                Min[i] = Math.Min(Min[i], a[i]);
                Max[i] = Math.Max(Max[i], a[i]);
            }
        }
    }
    /// <summary>
    /// Result of Compute, shared through the cache. Eligible with Changed 0 means analysis
    /// succeeded but nothing shrinks; Sprp holds the rebuilt static-prop lump only when Changed is
    /// above zero.
    /// </summary>
    sealed class Plan
    {
        public bool Eligible, Cacheable = true;
        public string Reason, SourceHash;
        public Dictionary<string, object> Report;
        public byte[] Sprp;
        public int Changed;
    }
    /// <summary>
    /// The constructor reads and validates everything the optimizer relies on; on any failure it
    /// disposes the stream before rethrowing, so a constructed Context is always validated and
    /// owned by the caller, who must dispose it.
    /// </summary>
    sealed class Context : IDisposable
    {
        public FileStream Stream;
        public byte[] Header, Sprp, Nodes, Planes, Leaves, Vis;
        public int PropStart, PropCount, LeafCount, ModelCount, RootNode;
        public string[] Models;
        public ushort[] References;
        public Lump[] Lumps = new Lump[64];
        public List<GameEntry> Games = new List<GameEntry>();
        public Context(string path)
        {
            Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // 8 bytes of identifier and version plus 64 sixteen-byte entries make 1032 bytes;
                // the header read covers 1036. The upper size limit keeps every offset
                // representable in the int32 fields the file stores.
                if (Stream.Length < HeaderBytes || Stream.Length >= MaximumBsp) throw new IOException("Taille du BSP non prise en charge.");
                Header = Read(0, HeaderBytes, HeaderBytes);
                if (Encoding.ASCII.GetString(Header, 0, 4) != "VBSP" || I(Header, 4) != 20)
                    throw new IOException("Ce mode accepte les cartes BSP Source version 20.");
                // Entry i starts at 8 + i*16; for example lump 35 starts at 568, the position
                // WriteOutput later patches.
                for (int i = 0; i < 64; i++)
                {
                    Lump l = new Lump { Offset = I(Header, 8 + i * 16), Length = I(Header, 12 + i * 16),
                        Version = I(Header, 16 + i * 16), FourCC = I(Header, 20 + i * 16) };
                    // The sum is done in long so that a large Offset plus Length cannot wrap
                    // around and pass the check.
                    if (l.Offset < 0 || l.Length < 0 || (long)l.Offset + l.Length > Stream.Length)
                        throw new IOException("Une section du BSP sort du fichier.");
                    Lumps[i] = l;
                }
                // Lump 14 is read as 48-byte records, and the int at byte 36 of the first record
                // is taken as the root node for every tree walk.
                byte[] world = ReadLump(14, 64 * 1024 * 1024);
                if (world.Length < 48 || world.Length % 48 != 0) throw new IOException("Modèles de monde BSP invalides.");
                RootNode = I(world, 36);
                // Nodes use 32-byte records and Planes 20-byte records; each lump is read with its
                // own size cap, which Read enforces.
                Nodes = ReadLump(5, 2 * 1024 * 1024);
                Planes = ReadLump(1, 1280 * 1024);
                Leaves = ReadLump(10, 3584 * 1024);
                Vis = ReadLump(4, 64 * 1024 * 1024);
                if (Nodes.Length == 0 || Nodes.Length % 32 != 0 || Planes.Length == 0 || Planes.Length % 20 != 0)
                    throw new IOException("Arbre spatial BSP non pris en charge.");
                // Leaf record size depends on the lump version: 1 means 32 bytes, 0 means 56, and
                // any other version is rejected. Cluster and Solid recompute the same size.
                int leafSize = Lumps[10].Version == 1 ? 32 : Lumps[10].Version == 0 ? 56 : 0;
                if (leafSize == 0 || Leaves.Length == 0 || Leaves.Length % leafSize != 0)
                    throw new IOException("Format de feuilles BSP non pris en charge.");
                LeafCount = Leaves.Length / leafSize;
                // Prop leaf references are stored as ushort, so a leaf index above 65535 could not
                // be referenced.
                if (LeafCount > 65535) throw new IOException("Trop de feuilles pour les références des props.");
                // Lump 35 holds an int entry count followed by 16-byte GameEntry records.
                byte[] games = ReadLump(35, 256 * 1024 * 1024);
                if (games.Length < 4) throw new IOException("Cette carte ne contient pas de props statiques exploitables.");
                int gameCount = I(games, 0);
                if (gameCount < 0 || gameCount > 256 || 4 + (long)gameCount * 16 > games.Length) throw new IOException("Répertoire GAME_LUMP invalide.");
                for (int i = 0; i < gameCount; i++)
                {
                    int o = 4 + i * 16;
                    GameEntry e = new GameEntry { Id = U32(games, o), Flags = U16(games, o + 4), Version = U16(games, o + 6), Offset = I(games, o + 8), Length = I(games, o + 12) };
                    if (e.Offset < 0 || e.Length < 0 || (long)e.Offset + e.Length > Stream.Length) throw new IOException("Données GAME_LUMP hors fichier.");
                    Games.Add(e);
                }
                List<GameEntry> props = Games.Where(g => g.Id == StaticPropsId).ToList();
                // Exactly one static-prop entry is accepted, at version 10 and with flag bit 0
                // clear; a duplicate or missing entry is rejected.
                if (props.Count != 1 || props[0].Version != 10 || (props[0].Flags & 1) != 0)
                    throw new IOException("Format de props non pris en charge : ce mode utilise les props GMod v10 non compressés.");
                // The static-prop data is parsed in order: a model count with 128-byte
                // NUL-terminated names, a leaf reference count with ushort indices, then a prop
                // count with 72-byte records, whose end must fall exactly at the end of the data.
                Sprp = Read(props[0].Offset, props[0].Length, 32 * 1024 * 1024);
                ModelCount = I(Sprp, 0);
                // The check also leaves room for the 4-byte reference count that follows the
                // names.
                if (ModelCount < 0 || ModelCount > 65535 || 4L + ModelCount * 128L + 4L > Sprp.Length) throw new IOException("Dictionnaire des modèles invalide.");
                Models = new string[ModelCount];
                int p = 4;
                for (int i = 0; i < ModelCount; i++)
                {
                    // The NUL must fall inside the name's 128-byte slot; a name that fills the
                    // whole slot is rejected.
                    int z = Array.IndexOf(Sprp, (byte)0, p, 128);
                    if (z < 0) throw new IOException("Nom de modèle non terminé.");
                    // Names are normalized and lowercased so they match the normalized pak entry
                    // names. The ".mdl" ending is required because the vertex file name is made by
                    // replacing the last four characters.
                    Models[i] = ModelLookupPath(Encoding.UTF8.GetString(Sprp, p, z - p)).ToLowerInvariant();
                    if (!Models[i].StartsWith("models/") || !Models[i].EndsWith(".mdl")) throw new IOException("Chemin de modèle non pris en charge.");
                    p += 128;
                }
                int refs = I(Sprp, p); p += 4;
                if (refs < 0 || refs > 65535 || p + refs * 2L + 4 > Sprp.Length) throw new IOException("Références de feuilles invalides.");
                References = new ushort[refs];
                for (int i = 0; i < refs; i++) { References[i] = U16(Sprp, p + i * 2); if (References[i] >= LeafCount) throw new IOException("Référence de feuille hors BSP."); }
                p += refs * 2;
                PropCount = I(Sprp, p); PropStart = p + 4;
                // Worked size: with 2 models, 3 references and 5 props, PropStart = 4 + 256 + 4 +
                // 6 + 4 = 274, so the data must be exactly 274 + 5*72 = 634 bytes.
                if (PropCount < 0 || PropCount > 65535 || PropStart + PropCount * 72L != Sprp.Length) throw new IOException("Taille des props v10 non prise en charge.");
                for (int i = 0; i < PropCount; i++)
                {
                    int o = PropStart + i * 72;
                    // The first six floats are the origin (bytes 0 to 8) and the angles (bytes 12
                    // to 20) that WorldBounds reads; here they are only checked for being finite.
                    for (int j = 0; j < 6; j++) F(Sprp, o + j * 4);
                    // Bytes 24, 26 and 28 hold the model index, the first reference index and the
                    // reference count; a prop with zero references is rejected.
                    int m = U16(Sprp, o + 24), index = U16(Sprp, o + 26), n = U16(Sprp, o + 28);
                    if (m >= ModelCount || n == 0 || index + n > References.Length) throw new IOException("Prop statique avec une référence invalide.");
                }
                // The tree check runs last because it needs LeafCount.
                ValidateTree();
            }
            catch { Stream.Dispose(); throw; }
        }
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. It moves the shared
        /// Stream.Position, so calls on one Context must not overlap.
        /// </summary>
        public byte[] Read(long offset, int count, int maximum)
        {
            if (count < 0 || count > maximum || offset < 0 || offset + count > Stream.Length) throw new IOException("Section BSP trop grande ou tronquée.");
            byte[] data = new byte[count]; Stream.Position = offset;
            for (int got = 0; got < count; ) { int n = Stream.Read(data, got, count - got); if (n == 0) throw new EndOfStreamException(); got += n; }
            return data;
        }
        public byte[] ReadLump(int id, int maximum)
        {
            Lump l = Lumps[id]; if (l.FourCC != 0) throw new IOException("Une section nécessaire est compressée ; la carte reste inchangée.");
            return Read(l.Offset, l.Length, maximum);
        }
        /// <summary>
        /// Streams length bytes in 1 MiB chunks into output at output's current position; a short
        /// source throws EndOfStreamException.
        /// </summary>
        public void Copy(long offset, long length, Stream output)
        {
            Stream.Position = offset; byte[] b = new byte[1024 * 1024];
            while (length > 0) { int n = Stream.Read(b, 0, (int)Math.Min(length, b.Length)); if (n == 0) throw new EndOfStreamException(); output.Write(b, 0, n); length -= n; }
        }
        /// <summary>
        /// Cluster is the signed 16-bit value at byte 4 of the leaf record; Solid tests bit 0 of
        /// the int at byte 0.
        /// </summary>
        public int Cluster(int leaf) { return BitConverter.ToInt16(Leaves, leaf * (Lumps[10].Version == 1 ? 32 : 56) + 4); }
        public bool Solid(int leaf) { return (I(Leaves, leaf * (Lumps[10].Version == 1 ? 32 : 56)) & 1) != 0; }
        /// <summary>
        /// Checks that every plane normal has unit length within 0.005 and that node planes and
        /// children are in range, then runs a depth-first walk from RootNode that throws on a
        /// cycle, so IntersectLeaves always ends.
        /// </summary>
        void ValidateTree()
        {
            int nodes = Nodes.Length / 32;
            if (RootNode < 0 || RootNode >= nodes) throw new IOException("Racine spatiale invalide.");
            for (int i = 0; i < Planes.Length / 20; i++)
            {
                // The fourth float, the plane distance, is read only so that F rejects a
                // non-finite value.
                double x = F(Planes, i * 20), y = F(Planes, i * 20 + 4), z = F(Planes, i * 20 + 8); F(Planes, i * 20 + 12);
                double l = x * x + y * y + z * z; if (Math.Abs(l - 1) > 0.005) throw new IOException("Plan spatial non normalisé.");
            }
            for (int i = 0; i < nodes; i++)
            {
                int o = i * 32, plane = I(Nodes, o);
                if (plane < 0 || plane >= Planes.Length / 20) throw new IOException("Plan de node hors BSP.");
                // A negative child c names leaf -1 - c (for example -1 is leaf 0 and -5 is leaf
                // 4); the subtraction is done in long so that int.MinValue does not overflow.
                for (int side = 0; side < 2; side++) { int child = I(Nodes, o + 4 + side * 4); if (child >= nodes || (child < 0 && -1L - child >= LeafCount)) throw new IOException("Enfant de node hors BSP."); }
            }
            byte[] mark = new byte[nodes];
            // Each stack item pairs a node with a finished flag. Mark 1 means the node is on the
            // current path and 2 means it is done, so reaching a node marked 1 again is a cycle,
            // while a shared subtree reached twice is marked 2 and skipped.
            Stack<Tuple<int, bool>> stack = new Stack<Tuple<int, bool>>(); stack.Push(Tuple.Create(RootNode, false));
            while (stack.Count > 0)
            {
                var item = stack.Pop(); int n = item.Item1;
                if (n < 0) continue;
                if (item.Item2) { mark[n] = 2; continue; }
                if (mark[n] == 2) continue;
                if (mark[n] == 1) throw new IOException("Cycle dans l'arbre BSP.");
                // Pushed in this order so that the first child is popped first and the finished
                // marker is popped only after both subtrees.
                mark[n] = 1; stack.Push(Tuple.Create(n, true)); stack.Push(Tuple.Create(I(Nodes, n * 32 + 8), false)); stack.Push(Tuple.Create(I(Nodes, n * 32 + 4), false));
            }
        }
        public void Dispose() { Stream.Dispose(); }
    }
    static readonly object CacheLock = new object();
    /// <summary>
    /// Keyed by source SHA-256, a newline and the lowercased full game root path, so the same map
    /// analysed against another game root is computed again.
    /// </summary>
    static readonly Dictionary<string, Plan> Plans = new Dictionary<string, Plan>(StringComparer.Ordinal);
    static readonly uint[] CrcTable = BuildCrcTable();
    const uint StaticPropsId = 0x73707270u;
    const int HeaderBytes = 1036;
    const long MaximumBsp = 2146435072L;
    /// <summary>
    /// Slack of 1/32 unit when testing a box against a node plane, so a box that merely touches a
    /// plane descends into both sides.
    /// </summary>
    const double BoxPlaneEpsilon = 0.03125;

    /// <summary>
    /// Runs Execute with no output, so at most a READY, NO_CHANGE or UNSUPPORTED report is returned
    /// and no file is written.
    /// </summary>
    public static Dictionary<string, object> Analyze(string bsp, string gameRoot, string workRoot, Action<string> progress) { return Execute(bsp, null, gameRoot, workRoot, progress); }
    public static Dictionary<string, object> Optimize(string bsp, string output, string gameRoot, string workRoot, Action<string> progress)
    {
        if (string.IsNullOrWhiteSpace(output)) throw new ArgumentException("Choisissez un nouveau fichier BSP de sortie.");
        return Execute(bsp, output, gameRoot, workRoot, progress);
    }
    /// <summary>
    /// Resolves paths, refuses an output that equals the source or already exists, opens and
    /// validates the map, then reuses or computes a plan and writes only when it is eligible and
    /// has changes. The scratch folder, if one was created, is removed in finally.
    /// </summary>
    static Dictionary<string, object> Execute(string bsp, string output, string gameRoot, string workRoot, Action<string> progress)
    {
        string source = Path.GetFullPath(bsp), scratch = null;
        var report = BaseReport(source);
        try
        {
            if (output != null)
            {
                output = Path.GetFullPath(output);
                // Full paths are compared case-insensitively, so two spellings of the same path on
                // a case-insensitive disk are still refused.
                if (source.Equals(output, StringComparison.OrdinalIgnoreCase)) throw new IOException("La sortie doit être différente de la carte d'origine.");
                if (File.Exists(output) || Directory.Exists(output)) throw new IOException("Le fichier de sortie existe déjà. Choisissez un nouveau nom.");
            }
            Say(progress, "Lecture et vérification de la carte…");
            using (Context c = new Context(source))
            {
                // This hash also goes into the plan, and WriteOutput compares it with a fresh hash
                // to detect the source changing mid-run.
                string hash = Hash(c.Stream); report["source_sha256"] = hash;
                // An empty or null game root is keyed as the current directory.
                string key = hash + "\n" + Path.GetFullPath(string.IsNullOrEmpty(gameRoot) ? "." : gameRoot).ToLowerInvariant();
                Plan plan;
                lock (CacheLock) Plans.TryGetValue(key, out plan);
                if (plan == null)
                {
                    scratch = NewScratch(workRoot);
                    plan = Compute(c, gameRoot, scratch, hash, progress);
                    // Only eligible plans are cached, and the cache is emptied once it holds two,
                    // so it never keeps more than two plans.
                    if (plan.Cacheable && plan.Eligible) lock (CacheLock) { if (Plans.Count >= 2) Plans.Clear(); Plans[key] = plan; }
                }
                else Say(progress, "Analyse précédente vérifiée ; préparation de la copie optimisée…");
                // The cached report is copied so that per-call fields such as source and status
                // never change the shared plan.
                var r = new Dictionary<string, object>(plan.Report, StringComparer.Ordinal); r["source"] = source;
                // Not eligible gives UNSUPPORTED; eligible with no changed props gives NO_CHANGE;
                // neither writes a file.
                if (!plan.Eligible || plan.Changed == 0) { r["status"] = plan.Eligible ? "NO_CHANGE" : "UNSUPPORTED"; return r; }
                if (output == null) { r["status"] = "READY"; return r; }
                Say(progress, "Écriture d'une nouvelle carte ; géométrie, ressources et éclairage conservés…");
                WriteOutput(c, plan.Sprp, output, plan.SourceHash);
                r["status"] = "OPTIMIZED"; r["output_bsp"] = output; r["output_sha256"] = HashFile(output); r["output_bytes"] = new FileInfo(output).Length;
                r["reason"] = "Références de visibilité des props réduites dans une nouvelle copie. Le gain de FPS dépend de la scène et du PC.";
                return r;
            }
        }
        catch (Exception ex)
        {
            // Only these exception types become an UNSUPPORTED report carrying the message;
            // EndOfStreamException derives from IOException and is included, and any other
            // exception propagates.
            if (!(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is ArgumentException) && !(ex is OverflowException) && !(ex is InvalidDataException)) throw;
            report["status"] = "UNSUPPORTED"; report["eligible"] = false; report["reason"] = ex.Message; return report;
        }
        finally { if (scratch != null) RemoveScratch(scratch, workRoot); }
    }

    /// <summary>
    /// Every report starts from this template, so callers always find the same keys even when
    /// analysis stops early.
    /// </summary>
    static Dictionary<string, object> BaseReport(string source)
    {
        return new Dictionary<string, object> { { "schema", "peldavan-fps-visibility-v1" }, { "status", "UNSUPPORTED" }, { "eligible", false },
            { "source", source }, { "reason", "" }, { "props_total", 0 }, { "models", 0 }, { "changed_props", 0 }, { "references_before", 0L }, { "references_after", 0L },
            { "clusters", 0 }, { "kept_unverified_props", 0 }, { "skipped_model_reasons", new Dictionary<string, string>() }, { "fps_measured", false },
            { "changes_geometry", false }, { "changes_lighting", false }, { "changes_model_paths_or_checksums", false }, { "changes_fade_distances", false } };
    }
    static void Say(Action<string> callback, string value) { if (callback != null) callback(value); }
    static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    /// <summary>
    /// Hashes the whole stream from position 0 and restores the previous position afterwards, so
    /// the Context stream can still be used after the call.
    /// </summary>
    static string Hash(Stream f)
    {
        long p = f.Position;
        try
        {
            f.Position = 0;
            using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        finally { f.Position = p; }
    }
    static string HashFile(string path) { using (FileStream f = File.OpenRead(path)) return Hash(f); }
    /// <summary>
    /// These readers turn an out-of-range offset into IOException with a fixed message, which
    /// Execute reports as UNSUPPORTED instead of letting it escape.
    /// </summary>
    static int I(byte[] b, int o) { if (o < 0 || o > b.Length - 4) throw new IOException("Données BSP tronquées."); return BitConverter.ToInt32(b, o); }
    static ushort U16(byte[] b, int o) { if (o < 0 || o > b.Length - 2) throw new IOException("Données BSP tronquées."); return BitConverter.ToUInt16(b, o); }
    static uint U32(byte[] b, int o) { return (uint)I(b, o); }
    /// <summary>
    /// Besides reading, F rejects NaN and infinity, which is why several callers call it only for
    /// that check.
    /// </summary>
    static double F(byte[] b, int o) { if (o < 0 || o > b.Length - 4) throw new IOException("Données BSP tronquées."); double v = BitConverter.ToSingle(b, o); if (!Finite(v)) throw new IOException("Coordonnée non finie."); return v; }
    static void Put16(byte[] b, int o, ushort n) { Buffer.BlockCopy(BitConverter.GetBytes(n), 0, b, o, 2); }
    static void Put32(byte[] b, int o, int n) { Buffer.BlockCopy(BitConverter.GetBytes(n), 0, b, o, 4); }
    /// <summary>
    /// Rounds up to a multiple of 4: 13 becomes 16 and 16 stays 16.
    /// </summary>
    static long Align(long n) { return (n + 3) & ~3L; }
    /// <summary>
    /// Rejects empty or rooted paths, any colon, and segments that are empty, ".", ".." or end in a
    /// space or dot; the result uses forward slashes only.
    /// </summary>
    static string SafePath(string path)
    {
        string normalized = path.Replace('\\', '/'); if (normalized.Length == 0 || normalized.StartsWith("/") || normalized.Contains(":")) throw new IOException("Chemin de ressource invalide.");
        string[] parts = normalized.Split('/'); if (parts.Any(s => s.Length == 0 || s == "." || s == ".." || s.EndsWith(" ") || s.EndsWith("."))) throw new IOException("Chemin de ressource ambigu.");
        return normalized;
    }
    /// <summary>
    /// Collapses repeated slashes before SafePath, so "models//a\\b.mdl" becomes "models/a/b.mdl";
    /// a leading or trailing slash is still rejected.
    /// </summary>
    static string ModelLookupPath(string path)
    {
        string normalized = path.Replace('\\', '/');
        if (normalized.Length == 0 || normalized.StartsWith("/") || normalized.EndsWith("/") || normalized.Contains(":")) throw new IOException("Chemin de modèle invalide.");
        return SafePath(string.Join("/", normalized.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)));
    }
    /// <summary>
    /// Creates a new subfolder "f" plus 10 hex characters of a random GUID under the work root, so
    /// concurrent runs do not share files.
    /// </summary>
    static string NewScratch(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new IOException("Dossier de travail privé manquant.");
        root = Path.GetFullPath(root); Directory.CreateDirectory(root);
        string path = Path.Combine(root, "f" + Guid.NewGuid().ToString("N").Substring(0, 10));
        Directory.CreateDirectory(path); return path;
    }
    /// <summary>
    /// Deletes the folder only when it exists and is a direct child of root; I/O and permission
    /// errors are ignored, so cleanup cannot replace the result or the original exception.
    /// </summary>
    static void RemoveScratch(string path, string root)
    {
        try
        {
            string full = Path.GetFullPath(path), prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && Directory.GetParent(full).FullName.Equals(prefix.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) && Directory.Exists(full))
                Directory.Delete(full, true);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Decodes every visibility row to check its encoding and that each cluster sees itself, counts
    /// visible pairs among clusters that contain a non-solid leaf, and throws when every such pair
    /// is already visible.
    /// </summary>
    static int CheckVis(Context c, Dictionary<string, object> report)
    {
        if (c.Vis.Length == 0) throw new IOException("Visibilité absente : la map peut fuir ou avoir été compilée sans VIS. Corrigez la fuite dans Hammer puis recompilez avec la visibilité activée.");
        // The table starts with a cluster count n, then two int row offsets per cluster, 4 + n*8
        // bytes in all.
        int n = I(c.Vis, 0); if (n <= 1) throw new IOException("La carte n'a qu'un seul groupe de visibilité. Corrigez une éventuelle fuite et recompilez avec VIS pour obtenir une optimisation des FPS.");
        if (n > 65535 || 4L + n * 8L > c.Vis.Length) throw new IOException("Table de visibilité invalide.");
        // row is the decoded bitset size in bytes, for example 20 clusters gives 3. rows is the
        // header size, which every row offset must pass, and decoded, the size of all rows once
        // decompressed, is capped at 1 GiB.
        report["clusters"] = n; int row = (n + 7) / 8, rows = 4 + n * 8; long decoded = 2L * n * row;
        if (decoded > 1024L * 1024L * 1024L) throw new IOException("Visibilité trop grande pour ce mode prudent.");
        HashSet<int> present = new HashSet<int>();
        // Cluster -1 is allowed for a leaf with no cluster; only non-solid leaves make their
        // cluster count as present.
        for (int i = 0; i < c.LeafCount; i++) { int cl = c.Cluster(i); if (cl < -1 || cl >= n) throw new IOException("Groupe d'une feuille hors visibilité."); if (cl >= 0 && !c.Solid(i)) present.Add(cl); }
        bool differs = false; long visible = 0; byte[] d = new byte[row];
        for (int i = 0; i < n; i++) for (int p = 0; p < 2; p++)
        {
            // p = 0 is each cluster's first row and p = 1 its second; only the second may be -1,
            // meaning absent.
            int offset = I(c.Vis, 4 + i * 8 + p * 4); if (p == 1 && offset == -1) continue;
            if (offset < rows || offset >= c.Vis.Length) throw new IOException("Position d'une ligne VIS invalide.");
            int pos = 0; Array.Clear(d, 0, d.Length);
            // Run-length decoding: a non-zero byte is copied, and a zero byte is followed by a
            // count of zero bytes to skip. For example 05 00 02 80 decodes to 05 00 00 80; a skip
            // of 0 or one past the row end is rejected.
            while (pos < row)
            {
                if (offset >= c.Vis.Length) throw new IOException("Ligne VIS tronquée.");
                byte b = c.Vis[offset++];
                if (b != 0) { d[pos++] = b; continue; }
                if (offset >= c.Vis.Length) throw new IOException("Ligne VIS tronquée.");
                int skip = c.Vis[offset++]; if (skip == 0 || pos + skip > row) throw new IOException("Compression VIS invalide.");
                pos += skip;
            }
            // Cluster i is bit i & 7 of byte i >> 3; for cluster 10 that is byte 1, mask 0x04.
            if ((d[i >> 3] & (1 << (i & 7))) == 0) throw new IOException("La visibilité d'un groupe ne contient pas son propre groupe.");
            // Only the first row of present clusters feeds the pair statistics.
            if (p != 0 || !present.Contains(i)) continue;
            foreach (int other in present) { bool visibleNow = (d[other >> 3] & (1 << (other & 7))) != 0; if (!visibleNow) differs = true; else visible++; }
        }
        report["pvs_present_clusters"] = present.Count; report["pvs_visible_cluster_pairs"] = visible;
        report["pvs_possible_cluster_pairs"] = (long)present.Count * present.Count;
        if (present.Count < 2 || !differs) throw new IOException("Tous les groupes de la carte sont déjà visibles entre eux. Ce mode ne peut pas réduire prudemment leur visibilité.");
        return n;
    }
    /// <summary>
    /// Builds the report, checks the visibility data, extracts and measures the packed models,
    /// computes each prop's new leaf list, then packs the lists into a new static-prop lump. Early
    /// returns give a plan that Execute reports without writing.
    /// </summary>
    static Plan Compute(Context c, string gameRoot, string scratch, string hash, Action<string> progress)
    {
        var report = BaseReport(c.Stream.Name); report["source_sha256"] = hash; report["props_total"] = c.PropCount; report["models"] = c.ModelCount;
        // before is the sum of every prop's reference count at byte 28; references_after starts
        // equal and is updated only if the prop loop runs.
        report["leaf_count"] = c.LeafCount; long before = 0; for (int i = 0; i < c.PropCount; i++) before += U16(c.Sprp, c.PropStart + i * 72 + 28); report["references_before"] = before; report["references_after"] = before;
        Plan plan = new Plan { Report = report, SourceHash = hash };
        // A visibility problem returns a non-eligible plan rather than throwing, and such a plan
        // is never cached.
        try { CheckVis(c, report); }
        catch (IOException ex) { plan.Reason = ex.Message; report["reason"] = ex.Message; return plan; }
        if (c.PropCount == 0) { plan.Reason = "Cette carte ne contient aucun prop statique à optimiser."; report["reason"] = plan.Reason; return plan; }
        Say(progress, "Vérification des modèles et de leurs sommets…");
        Dictionary<string, ZipEntry> pak = ReadPak(c);
        HashSet<string> needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only models whose .mdl and .vvd are both in the pak are queued for extraction; one whose
        // extracted path would reach 245 characters is skipped with a reason instead.
        foreach (string m in c.Models) { string v = m.Substring(0, m.Length - 4) + ".vvd"; if (!pak.ContainsKey(m) || !pak.ContainsKey(v)) continue; if (Path.Combine(scratch, "a", m.Replace('/', Path.DirectorySeparatorChar)).Length >= 245) { skipped[m] = "Chemin trop long pour vérifier ce modèle."; continue; } needed.Add(m); needed.Add(v); }
        string assets = Path.Combine(scratch, "a");
        if (needed.Count > 0) ExtractModels(c, pak, needed, scratch, assets, gameRoot, progress);
        Dictionary<int, Bounds> bounds = new Dictionary<int, Bounds>();
        int packed = 0, loose = 0;
        for (int i = 0; i < c.Models.Length; i++)
        {
            string mdl = c.Models[i], vvd = mdl.Substring(0, mdl.Length - 4) + ".vvd";
            if (skipped.ContainsKey(mdl)) continue;
            bool hasM = pak.ContainsKey(mdl), hasV = pak.ContainsKey(vvd);
            string path = null, other = null;
            // A model with only one of its two files packed, or neither, keeps its props'
            // references unchanged.
            if (hasM || hasV) { if (!hasM || !hasV) { skipped[mdl] = "Famille partiellement embarquée ; références conservées."; continue; } path = Path.Combine(assets, pak[mdl].Name.Replace('/', Path.DirectorySeparatorChar)); other = Path.Combine(assets, pak[vvd].Name.Replace('/', Path.DirectorySeparatorChar)); }
            else { skipped[mdl] = "Modèle non embarqué : source moteur non vérifiable ; références conservées."; continue; }
            try
            {
                if (!File.Exists(path) || !File.Exists(other)) { skipped[mdl] = "Modèle ou sommets introuvables ; références conservées."; continue; }
                if (new FileInfo(path).Length > 16777216L || new FileInfo(other).Length > 512L * 1024L * 1024L) throw new IOException("Modèle trop grand pour ce contrôle.");
                byte[] mdlBytes = File.ReadAllBytes(path), vvdBytes = File.ReadAllBytes(other);
                // CRC and size are compared with the central directory values, tying the extracted
                // bytes to what the pak declares.
                if (hasM && (Crc(mdlBytes) != pak[mdl].Crc || mdlBytes.Length != pak[mdl].Size || Crc(vvdBytes) != pak[vvd].Crc || vvdBytes.Length != pak[vvd].Size)) throw new IOException("CRC du modèle embarqué incohérent.");
                // Boxes are keyed by model index, which the prop records refer to.
                bounds[i] = ModelBounds(mdlBytes, vvdBytes); packed++;
            } catch (IOException ex) { skipped[mdl] = ex.Message; } catch (ArgumentException ex) { skipped[mdl] = ex.Message; } catch (OverflowException ex) { skipped[mdl] = ex.Message; }
            if (i % 100 == 0) Say(progress, "Modèles vérifiés : " + i + " / " + c.ModelCount);
        }
        report["verified_packed_models"] = packed; report["verified_loose_models"] = loose; report["skipped_model_reasons"] = skipped;
        Say(progress, "Calcul des feuilles réellement traversées par les props…");
        // newRefs holds one leaf array per prop in prop order, which starts and the row rewrite
        // depend on.
        List<ushort[]> newRefs = new List<ushort[]>(); int shortened = 0, unchanged = 0; long after = 0;
        for (int i = 0; i < c.PropCount; i++)
        {
            int o = c.PropStart + i * 72, model = U16(c.Sprp, o + 24), start = U16(c.Sprp, o + 26), count = U16(c.Sprp, o + 28);
            ushort[] old = new ushort[count]; Array.Copy(c.References, start, old, 0, count);
            ushort[] chosen = old;
            Bounds b;
            if (bounds.TryGetValue(model, out b))
            {
                ushort[] computed = IntersectLeaves(c, WorldBounds(b, c.Sprp, o));
                HashSet<ushort> oldSet = new HashSet<ushort>(old);
                // The new list must be non-empty, strictly shorter and a subset of the old one.
                // With old {3,4,7,9}, computed {4,7} is taken; computed {4,8} keeps the old list
                // because 8 is not in it.
                if (computed.Length > 0 && computed.Length < count && computed.All(n => oldSet.Contains(n))) { chosen = computed; shortened++; }
            } else unchanged++;
            newRefs.Add(chosen); after += chosen.Length;
        }
        report["kept_unverified_props"] = unchanged; report["changed_props"] = shortened; report["references_after"] = after;
        report["references_removed"] = before - after;
        // The plan is eligible but Changed stays 0, so Execute returns NO_CHANGE while the report
        // shows eligible false.
        if (shortened == 0) { plan.Eligible = true; plan.Reason = "Aucune référence superflue ne peut être retirée avec les modèles vérifiés. Aucun BSP modifié n'est créé."; report["eligible"] = false; report["reason"] = plan.Reason; return plan; }
        // Identical lists share one run in the new table, found by a comma-joined key; two props
        // that both end up with {4,7} get the same start.
        List<ushort> table = new List<ushort>(); Dictionary<string, int> pool = new Dictionary<string, int>(StringComparer.Ordinal); int[] starts = new int[newRefs.Count];
        for (int i = 0; i < newRefs.Count; i++)
        {
            ushort[] list = newRefs[i]; string key = string.Join(",", list.Select(n => n.ToString(CultureInfo.InvariantCulture))); int at;
            // Starts and counts are stored as ushort, so a table over 65535 entries ends with a
            // non-eligible plan and no output.
            if (!pool.TryGetValue(key, out at)) { if (table.Count + list.Length > 65535) { plan.Reason = "Les nouvelles références dépasseraient la limite du format. La carte reste inchangée."; report["reason"] = plan.Reason; return plan; } at = table.Count; table.AddRange(list); pool.Add(key, at); }
            starts[i] = at;
        }
        // The model name dictionary is copied unchanged.
        int header = 4 + c.ModelCount * 128;
        using (MemoryStream sprpStream = new MemoryStream())
        using (BinaryWriter sprpWriter = new BinaryWriter(sprpStream))
        {
            // BinaryWriter writes little-endian int and ushort values: the new reference count and
            // list, then the unchanged prop count.
            sprpWriter.Write(c.Sprp, 0, header); sprpWriter.Write(table.Count); foreach (ushort n in table) sprpWriter.Write(n); sprpWriter.Write(c.PropCount);
            // Each 72-byte row is copied with only bytes 26 and 28 replaced; the checked casts
            // throw OverflowException if a value does not fit.
            for (int i = 0; i < c.PropCount; i++) { byte[] row = new byte[72]; Buffer.BlockCopy(c.Sprp, c.PropStart + i * 72, row, 0, 72); Put16(row, 26, checked((ushort)starts[i])); Put16(row, 28, checked((ushort)newRefs[i].Length)); sprpWriter.Write(row); }
            sprpWriter.Flush(); plan.Sprp = sprpStream.ToArray();
        }
        plan.Eligible = true; plan.Changed = shortened; plan.Reason = "Optimisation disponible : " + shortened + " props peuvent utiliser moins de références de visibilité, sans changer leur géométrie.";
        report["eligible"] = true; report["reason"] = plan.Reason; report["unique_leaf_references_before"] = c.References.Length; report["unique_leaf_references_after"] = table.Count;
        return plan;
    }

    /// <summary>
    /// Accepts only an "IDST" model at version 48 that passes the header checks, has at most one
    /// bone with an identity pose, and comes with an "IDSV" version 4 vertex file whose 32-bit
    /// values at byte 8 match; the box covers both of the model's declared box pairs and every
    /// vertex position.
    /// </summary>
    static Bounds ModelBounds(byte[] mdl, byte[] vvd)
    {
        // The file must be at least 408 bytes, and the int at byte 76 must lie between 408 and the
        // real length; the bone check below measures against it.
        if (mdl.Length < 408 || Encoding.ASCII.GetString(mdl, 0, 4) != "IDST" || I(mdl, 4) != 48 || I(mdl, 76) < 408 || I(mdl, 76) > mdl.Length) throw new IOException("En-tête MDL non pris en charge.");
        if ((I(mdl, 152) & 16) == 0 || I(mdl, 164) != 0 || I(mdl, 260) != 0 || I(mdl, 268) != 0 || I(mdl, 276) != 0 || I(mdl, 284) != 0 || I(mdl, 300) != 0 || I(mdl, 336) != 0) throw new IOException("Modèle animé, flexible ou forcé en statique ; références conservées.");
        int boneCount = I(mdl, 156), boneOffset = I(mdl, 160);
        // A single bone must start at byte 408 or later and fit its 216 bytes within that declared
        // length.
        if (boneCount < 0 || boneCount > 1 || (boneCount == 1 && (boneOffset < 408 || boneOffset + 216L > I(mdl, 76)))) throw new IOException("Pose rigide du modèle non vérifiable.");
        if (boneCount == 1)
        {
            int bone = boneOffset;
            if (I(mdl, bone + 4) != -1 || I(mdl, bone + 164) != 0 || I(mdl, bone + 168) != 0) throw new IOException("Os procédural ou hiérarchique ; références conservées.");
            for (int i = 0; i < 6; i++) if (I(mdl, bone + 8 + i * 4) != -1) throw new IOException("Contrôleur d'os actif ; références conservées.");
            // The float triples at 32, 44 and 60 must be zero within 1e-5, the float at 56 must be
            // ±1 and the 3×4 matrix at 96 must be the identity, so vertex positions can be used as
            // they are.
            for (int i = 0; i < 3; i++) if (Math.Abs(F(mdl, bone + 32 + i * 4)) > 0.00001 || Math.Abs(F(mdl, bone + 60 + i * 4)) > 0.00001 || Math.Abs(F(mdl, bone + 44 + i * 4)) > 0.00001) throw new IOException("Transformation de pose non triviale ; références conservées.");
            if (Math.Abs(Math.Abs(F(mdl, bone + 56)) - 1.0) > 0.00001) throw new IOException("Quaternion de pose non trivial.");
            for (int r = 0; r < 3; r++) for (int c = 0; c < 4; c++) { double expected = r == c ? 1 : 0; if (Math.Abs(F(mdl, bone + 96 + (r * 4 + c) * 4) - expected) > 0.00001) throw new IOException("Matrice de pose non triviale ; références conservées."); }
        }
        if (vvd.Length < 64 || Encoding.ASCII.GetString(vvd, 0, 4) != "IDSV" || I(vvd, 4) != 4 || U32(mdl, 8) != U32(vvd, 8)) throw new IOException("Modèle et sommets incompatibles ; références conservées.");
        int lods = I(vvd, 12), verts = I(vvd, 16), fixups = I(vvd, 48), fixupOffset = I(vvd, 52), vertexOffset = I(vvd, 56);
        // Vertex records are 48 bytes from vertexOffset and fixups 12 bytes from fixupOffset;
        // every count is range-checked before any record is read.
        if (lods < 1 || lods > 8 || verts <= 0 || verts > 10000000 || vertexOffset < 64 || vertexOffset + verts * 48L > vvd.Length || fixups < 0 || fixups > verts || fixupOffset < 0 || fixups > 0 && (fixupOffset < 64 || fixupOffset + fixups * 12L > vvd.Length)) throw new IOException("Table de sommets VVD invalide.");
        // Per-level vertex counts at 16 + i*4 must not increase and start no higher than verts:
        // 500, 300, 120 passes, while 500 then 600 is rejected.
        int previous = verts; for (int i = 0; i < lods; i++) { int v = I(vvd, 16 + i * 4); if (v < 0 || v > previous) throw new IOException("Niveaux de détail VVD invalides."); previous = v; }
        for (int i = 0; i < fixups; i++) { int o = fixupOffset + i * 12, lod = I(vvd, o), first = I(vvd, o + 4), count = I(vvd, o + 8); if (lod < 0 || lod >= lods || first < 0 || count < 0 || (long)first + count > verts) throw new IOException("Correction de sommets VVD invalide."); }
        Bounds output = new Bounds();
        // Two min/max pairs are read, at 104 and at 128, each with the max 12 bytes after the min;
        // a min above its max on any axis is rejected.
        for (int v = 0; v < 2; v++) { int mo = 104 + v * 24, vo = mo + 12; for (int i = 0; i < 3; i++) if (F(mdl, mo + i * 4) > F(mdl, vo + i * 4)) throw new IOException("Bornes MDL inversées."); output.Add(F(mdl, mo), F(mdl, mo + 4), F(mdl, mo + 8)); output.Add(F(mdl, vo), F(mdl, vo + 4), F(mdl, vo + 8)); }
        for (int i = 0; i < verts; i++)
        {
            int o = vertexOffset + i * 48, weights = vvd[o + 15];
            // The byte at +15 is the weight count: at most 1, and 0 when there is no bone. With
            // one weight, the byte at +12 must be 0 and the float at +0 within 0.001 of 1.
            if (weights > 1 || (boneCount == 0 && weights != 0) || (weights == 1 && (vvd[o + 12] != 0 || Math.Abs(F(vvd, o) - 1.0) > 0.001))) throw new IOException("Sommets à déformation osseuse ; références conservées.");
            for (int b = 0; b < 3; b++) F(vvd, o + b * 4);
            // The position starts at byte 16 of each vertex record.
            int p = o + 16; output.Add(F(vvd, p), F(vvd, p + 4), F(vvd, p + 8));
        }
        return output;
    }
    /// <summary>
    /// Rotates the eight box corners by the prop's angles in degrees (bytes 12, 16, 20), adds the
    /// origin (bytes 0 to 8), and returns the box of the results padded by 1 unit. For example a
    /// model spanning x -10..10 with yaw 90 spans y -10..10 around the origin.
    /// </summary>
    static Bounds WorldBounds(Bounds b, byte[] prop, int at)
    {
        double pitch = F(prop, at + 12) * Math.PI / 180.0, yaw = F(prop, at + 16) * Math.PI / 180.0, roll = F(prop, at + 20) * Math.PI / 180.0;
        double sp = Math.Sin(pitch), cp = Math.Cos(pitch), sy = Math.Sin(yaw), cy = Math.Cos(yaw), sr = Math.Sin(roll), cr = Math.Cos(roll);
        // Rotation built from the pitch, yaw and roll sines and cosines; with all three angles
        // zero it is the identity matrix.
        double[,] r = { { cp * cy, sr * sp * cy - cr * sy, cr * sp * cy + sr * sy }, { cp * sy, sr * sp * sy + cr * cy, cr * sp * sy - sr * cy }, { -sp, sr * cp, cr * cp } };
        double[] o = { F(prop, at), F(prop, at + 4), F(prop, at + 8) }; Bounds result = new Bounds();
        for (int mask = 0; mask < 8; mask++)
        {
            double[] p = { (mask & 1) == 0 ? b.Min[0] : b.Max[0], (mask & 2) == 0 ? b.Min[1] : b.Max[1], (mask & 4) == 0 ? b.Min[2] : b.Max[2] };
            double[] w = new double[3]; for (int i = 0; i < 3; i++) w[i] = o[i] + r[i, 0] * p[0] + r[i, 1] * p[1] + r[i, 2] * p[2];
            result.Add(w[0], w[1], w[2]);
        }
        for (int i = 0; i < 3; i++) { result.Min[i] -= 1; result.Max[i] += 1; }
        return result;
    }
    /// <summary>
    /// Walks the tree from RootNode and pushes each child whose side of the node plane the box
    /// reaches, collecting non-solid leaves. The result is sorted ascending and has no duplicates.
    /// </summary>
    static ushort[] IntersectLeaves(Context c, Bounds b)
    {
        double[] center = new double[3], extent = new double[3];
        for (int i = 0; i < 3; i++) { center[i] = (b.Min[i] + b.Max[i]) * 0.5; extent[i] = (b.Max[i] - b.Min[i]) * 0.5; }
        HashSet<ushort> result = new HashSet<ushort>(); HashSet<int> visitedNodes = new HashSet<int>(); Stack<int> stack = new Stack<int>(); stack.Push(c.RootNode);
        while (stack.Count > 0)
        {
            int n = stack.Pop();
            if (n < 0)
            {
                int leaf = (-1 - n);
                // The cast is checked, but LeafCount is at most 65535, so a valid leaf index
                // always fits.
                if (!c.Solid(leaf)) result.Add(checked((ushort)leaf));
                continue;
            }
            // A node already walked is skipped, so shared subtrees are visited once.
            if (!visitedNodes.Add(n)) continue;
            int node = n * 32, plane = I(c.Nodes, node) * 20;
            double a = F(c.Planes, plane), e = F(c.Planes, plane + 4), f = F(c.Planes, plane + 8), distance = F(c.Planes, plane + 12);
            // Signed distance of the box centre and projected half-size of the box. With normal
            // (1,0,0), distance 100 and x 90..110, centre 100 and extent 10 give 0 and 10, so both
            // sides are taken; x 120..130 gives 25 and 5, so only the first child.
            double centerDistance = a * center[0] + e * center[1] + f * center[2] - distance;
            double radius = Math.Abs(a) * extent[0] + Math.Abs(e) * extent[1] + Math.Abs(f) * extent[2];
            // The child at +4 is the side the normal points to; the child at +8 is the opposite
            // side.
            if (centerDistance + radius >= -BoxPlaneEpsilon) stack.Push(I(c.Nodes, node + 4));
            if (centerDistance - radius <= BoxPlaneEpsilon) stack.Push(I(c.Nodes, node + 8));
        }
        return result.OrderBy(n => n).ToArray();
    }

    /// <summary>
    /// Reads lump 40 as a ZIP archive: finds the end-of-central-directory record, accepts
    /// single-disk archives only, and walks the central directory. Returns entries keyed by
    /// normalized name, compared case-insensitively; an empty lump gives an empty map.
    /// </summary>
    static Dictionary<string, ZipEntry> ReadPak(Context c)
    {
        Dictionary<string, ZipEntry> entries = new Dictionary<string, ZipEntry>(StringComparer.OrdinalIgnoreCase);
        Lump l = c.Lumps[40]; if (l.Length == 0) return entries; if (l.FourCC != 0 || l.Length < 22) throw new IOException("Pakfile BSP non pris en charge.");
        // The tail covers a 22-byte end record plus the largest possible 65535-byte comment.
        int tail = Math.Min(65557, l.Length); byte[] end = c.Read((long)l.Offset + l.Length - tail, tail, 65557); int index = -1;
        // Scanning backwards takes the last signature whose comment length ends exactly at the
        // lump end.
        for (int i = end.Length - 22; i >= 0; i--) if (U32(end, i) == 0x06054B50 && i + 22 + U16(end, i + 20) == end.Length) { index = i; break; }
        // Both disk numbers must be zero and the entry count on this disk must equal the total.
        if (index < 0 || U16(end, index + 4) != 0 || U16(end, index + 6) != 0 || U16(end, index + 8) != U16(end, index + 10)) throw new IOException("Répertoire ZIP invalide.");
        int count = U16(end, index + 10); uint size = U32(end, index + 12), offset = U32(end, index + 16);
        // ZIP64 marker values are refused. l.Length - tail + index is the end record's position in
        // the lump, and the central directory must end before it.
        if (count == 0xFFFF || offset == uint.MaxValue || size == uint.MaxValue || (long)offset + size > l.Length - tail + index) throw new IOException("Pakfile ZIP64 ou hors limites.");
        long p = offset, directoryEnd = (long)offset + size;
        for (int i = 0; i < count; i++)
        {
            if (p + 46 > directoryEnd) throw new IOException("Répertoire ZIP tronqué.");
            byte[] h = c.Read(l.Offset + p, 46, 46);
            if (U32(h, 0) != 0x02014B50) throw new IOException("En-tête ZIP invalide.");
            int nameBytes = U16(h, 28), extra = U16(h, 30), comment = U16(h, 32);
            if (nameBytes == 0 || p + 46L + nameBytes + extra + comment > directoryEnd) throw new IOException("Nom ZIP invalide.");
            string name = Encoding.UTF8.GetString(c.Read(l.Offset + p + 46, nameBytes, 65535)); p += 46 + nameBytes + extra + comment;
            // Directory entries are validated but not stored.
            if (name.EndsWith("/")) { SafePath(name.TrimEnd('/')); continue; }
            string safe = SafePath(name);
            ZipEntry e = new ZipEntry { Name = safe, Crc = U32(h, 16), Compressed = U32(h, 20), Size = U32(h, 24), Offset = U32(h, 42), Method = U16(h, 10) };
            // Encrypted entries (flag bit 0), ZIP64 values and case-insensitive duplicate names
            // are refused, and each entry's local header and data must start before the central
            // directory.
            if ((U16(h, 8) & 1) != 0 || e.Size == uint.MaxValue || e.Compressed == uint.MaxValue || e.Offset == uint.MaxValue || e.Offset + 30UL + e.Compressed > offset || entries.ContainsKey(safe)) throw new IOException("Ressource ZIP ambiguë ou hors limites.");
            // Accepts the ZIP method codes for stored (0), deflate (8) and LZMA (14).
            if (e.Method != 0 && e.Method != 8 && e.Method != 14) throw new IOException("Compression ZIP non prise en charge."); entries.Add(safe, e);
        }
        // After count entries the walk must land exactly on the directory end.
        if (p != directoryEnd) throw new IOException("Taille du répertoire ZIP incohérente.");
        return entries;
    }
    /// <summary>
    /// Looks first at an environment variable, then next to the scratch folder's parent (the work
    /// root), then in the game root's bin folder.
    /// </summary>
    static string SevenZip(string gameRoot, string scratch)
    {
        string given = Environment.GetEnvironmentVariable("PELDAVAN_SEVENZIP"); if (!string.IsNullOrEmpty(given) && File.Exists(given)) return Path.GetFullPath(given);
        string[] candidates = { Path.Combine(Directory.GetParent(scratch).FullName, "7z.exe"), Path.Combine(gameRoot ?? "", "bin", "7z.exe") };
        foreach (string candidate in candidates) if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        throw new IOException("Le composant intégré de lecture des modèles est introuvable.");
    }
    /// <summary>
    /// Windows-style quoting: backslashes before a quote are doubled and the quote is escaped, and
    /// trailing backslashes are doubled before the closing quote. So a"b becomes "a\"b" and C:\dir\
    /// becomes "C:\dir\\".
    /// </summary>
    static string Quote(string value)
    {
        StringBuilder q = new StringBuilder("\""); int slashes = 0;
        foreach (char ch in value) { if (ch == '\\') { slashes++; continue; } if (ch == '"') { q.Append('\\', slashes * 2 + 1); q.Append(ch); } else { q.Append('\\', slashes); q.Append(ch); } slashes = 0; }
        q.Append('\\', slashes * 2); q.Append('"'); return q.ToString();
    }
    /// <summary>
    /// Checks that each needed entry's local header agrees with the central one, copies the whole
    /// pak lump to p.zip, lists the needed names in m.txt, runs 7-Zip to extract them into assets,
    /// and finally confirms each file landed inside assets.
    /// </summary>
    static void ExtractModels(Context c, Dictionary<string, ZipEntry> pak, HashSet<string> needed, string scratch, string assets, string gameRoot, Action<string> progress)
    {
        Say(progress, "Lecture privée des modèles embarqués (contrôle CRC)…");
        string zip = Path.Combine(scratch, "p.zip"), list = Path.Combine(scratch, "m.txt");
        Directory.CreateDirectory(assets);
        foreach (string name in needed)
        {
            ZipEntry e = pak[name]; if (e.Size > 512u * 1024u * 1024u) throw new IOException("Une ressource de modèle est trop grande.");
            byte[] h = c.Read(c.Lumps[40].Offset + e.Offset, 30, 30);
            if (U32(h, 0) != 0x04034B50 || U16(h, 8) != e.Method) throw new IOException("Entrée locale ZIP incohérente.");
            // Data starts after the 30-byte local header, its name and its extra field, and must
            // end inside the lump.
            long data = e.Offset + 30L + U16(h, 26) + U16(h, 28); if (data + e.Compressed > c.Lumps[40].Length) throw new IOException("Données ZIP hors pakfile.");
            string local = SafePath(Encoding.UTF8.GetString(c.Read(c.Lumps[40].Offset + e.Offset + 30, U16(h, 26), 65535)));
            if (!local.Equals(e.Name, StringComparison.Ordinal)) throw new IOException("Noms ZIP local et central différents.");
        }
        using (FileStream f = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None)) c.Copy(c.Lumps[40].Offset, c.Lumps[40].Length, f);
        File.WriteAllLines(list, needed.Select(n => pak[n].Name).ToArray(), new UTF8Encoding(false));
        // 7-Zip extracts with yes-to-all, console and progress output off, and the list file read
        // as UTF-8; every argument is quoted with Quote.
        string seven = SevenZip(gameRoot, scratch); string args = string.Join(" ", new[] { "x", "-y", "-bd", "-bso0", "-bsp0", "-scsUTF-8", "-o" + assets, zip, "@" + list }.Select(Quote));
        ProcessStartInfo info = new ProcessStartInfo(seven, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = scratch, RedirectStandardOutput = true, RedirectStandardError = true };
        StringBuilder log = new StringBuilder();
        // Both output streams are read asynchronously, so a full pipe cannot block the child; the
        // handlers may run on other threads, hence the lock. The log is capped near 64 KiB and
        // goes into the message on a non-zero exit code.
        using (Process p = new Process()) { p.StartInfo = info; p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (log) if (log.Length < 65536) log.AppendLine(e.Data); }; p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (log) if (log.Length < 65536) log.AppendLine(e.Data); }; p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit(); if (p.ExitCode != 0) throw new IOException("Impossible de vérifier les modèles du pakfile (7-Zip " + p.ExitCode + "). " + log); }
        // Each extracted file must resolve inside assets and exist, otherwise extraction counts as
        // incomplete.
        foreach (string name in needed) { string path = Path.GetFullPath(Path.Combine(assets, pak[name].Name.Replace('/', Path.DirectorySeparatorChar))), prefix = Path.GetFullPath(assets) + Path.DirectorySeparatorChar; if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new IOException("Extraction de modèle incomplète."); }
    }
    /// <summary>
    /// Table for the reflected CRC-32 with polynomial 0xEDB88320, the checksum stored in ZIP
    /// headers; Crc uses the usual all-ones start and final inversion.
    /// </summary>
    static uint[] BuildCrcTable()
    { uint[] table = new uint[256]; for (uint i = 0; i < 256; i++) { uint c = i; for (int j = 0; j < 8; j++) c = (c & 1) == 0 ? c >> 1 : 0xEDB88320 ^ (c >> 1); table[i] = c; } return table; }
    static uint Crc(byte[] bytes) { uint c = 0xFFFFFFFF; foreach (byte b in bytes) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFF; }

    /// <summary>
    /// Copies the map byte for byte, appends a new game lump directory and each game lump's data at
    /// 4-byte-aligned offsets with the static-prop data replaced, and points header entry 35 at the
    /// new block. All other lumps keep their bytes and offsets; the result is validated in a
    /// temporary file before being renamed.
    /// </summary>
    static void WriteOutput(Context c, byte[] sprp, string output, string sourceHash)
    {
        // For example a 1001-byte source puts the directory at 1004, and with 3 game lumps the
        // data starts at Align(1004 + 4 + 48) = 1056.
        long table = Align(c.Stream.Length), data = Align(table + 4 + (long)c.Games.Count * 16);
        int[] offsets = new int[c.Games.Count];
        // Empty entries get offset 0 and are skipped when writing; the rest get rising aligned
        // offsets, each checked against the size limit.
        for (int i = 0; i < c.Games.Count; i++) { GameEntry g = c.Games[i]; int n = g.Id == StaticPropsId ? sprp.Length : g.Length; if (n == 0) { offsets[i] = 0; continue; } if (data + n >= MaximumBsp) throw new IOException("La copie optimisée dépasserait la taille maximale du BSP."); offsets[i] = checked((int)data); data = Align(data + n); }
        // tableBytes covers the directory and all data up to the final alignment and becomes the
        // new length of lump 35.
        int tableBytes = checked((int)(data - table)); string dir = Path.GetDirectoryName(output); if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        string tempPath = output + ".fps-" + Guid.NewGuid().ToString("N").Substring(0, 8); bool discard = false;
        try
        {
            using (FileStream f = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (BinaryWriter w = new BinaryWriter(f))
            {
                // discard is set once the temporary file exists, so any later failure deletes it
                // in finally; zero padding then reaches the aligned directory position.
                discard = true; c.Copy(0, c.Stream.Length, f); while (f.Position < table) w.Write((byte)0);
                w.Write(c.Games.Count);
                // Id, flags and version are written as in the source; offsets are absolute file
                // positions, and only the static-prop length changes.
                for (int i = 0; i < c.Games.Count; i++) { GameEntry g = c.Games[i]; w.Write(g.Id); w.Write(g.Flags); w.Write(g.Version); w.Write(offsets[i]); w.Write(g.Id == StaticPropsId ? sprp.Length : g.Length); }
                for (int i = 0; i < c.Games.Count; i++) { GameEntry g = c.Games[i]; if (offsets[i] == 0) continue; while (f.Position < offsets[i]) w.Write((byte)0); if (g.Id == StaticPropsId) w.Write(sprp); else c.Copy(g.Offset, g.Length, f); }
                while (f.Position < data) w.Write((byte)0);
                // 568 = 8 + 35*16 is header entry 35: new offset and length, the original version,
                // and FourCC 0.
                f.Position = 568; w.Write(checked((int)table)); w.Write(tableBytes); w.Write(c.Lumps[35].Version); w.Write(0);
                w.Flush(); f.Flush(true);
            }
            // Reopening the temporary file runs the full Context validation, then checks that
            // props, models and the new static-prop bytes came through unchanged.
            using (Context result = new Context(tempPath))
            {
                if (result.PropCount != c.PropCount || result.ModelCount != c.ModelCount || !result.Sprp.SequenceEqual(sprp)) throw new IOException("Validation de la copie optimisée échouée.");
                // Every header entry other than 35 must be identical to the source's.
                for (int i = 0; i < 64; i++) if (i != 35 && (result.Lumps[i].Offset != c.Lumps[i].Offset || result.Lumps[i].Length != c.Lumps[i].Length || result.Lumps[i].Version != c.Lumps[i].Version || result.Lumps[i].FourCC != c.Lumps[i].FourCC)) throw new IOException("Une section non autorisée a changé.");
                if (result.Games.Count != c.Games.Count) throw new IOException("Nombre de GAME_LUMP modifié.");
                for (int i = 0; i < c.Games.Count; i++) if (c.Games[i].Id != result.Games[i].Id || c.Games[i].Flags != result.Games[i].Flags || c.Games[i].Version != result.Games[i].Version) throw new IOException("Répertoire GAME_LUMP modifié de manière inattendue.");
            }
            // The source is hashed again just before publishing; if it no longer matches the hash
            // taken at the start, nothing is published.
            if (Hash(c.Stream) != sourceHash) throw new IOException("La carte d'origine a changé pendant l'analyse. Aucune copie optimisée publiée.");
            // File.Move throws IOException if the output appeared meanwhile; discard is still true
            // then, so finally deletes the temporary file.
            File.Move(tempPath, output); discard = false;
        }
        finally { if (discard && File.Exists(tempPath)) File.Delete(tempPath); }
    }
}
