/*
 * Removes, from a VMF map text, the brush blocks that a JSON proof profile declares to be inactive
 * helper volumes of a known compiled BSP. The file is parsed into lump headers, and the text into
 * a node tree. Apply first checks the profile's fixed constants and finds the profile source whose
 * lump sizes, versions and SHA-256 hashes all match the BSP. ValidateOwnership then re-checks each
 * proof against the BSP's own brush planes, model trees, light records and entity text. Only after
 * that is the VMF parsed. Solids whose planes, owning func_detail and tool materials all match are
 * cut out at their exact character ranges, and the results are published through the static Last*
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class InactiveLightHelperQuarantine
{
  /// <summary>
  /// The Last* fields are reset at the start of the three-argument Apply and are filled in only on
  /// its successful end, so each call overwrites the previous call's output.
  /// </summary>
  public static string LastReport = "";
  public static string LastManifestJson = "{}";
  public static string LastQuarantine = "";
  public static string LastRemovedBlocks = "";
  public static int LastRemoved;
  public static int LastRemovedParents;
  /// <summary>
  /// The profile must carry exactly these two tolerance values, and PlanesEqual accepts a plane
  /// pair only within both of them.
  /// </summary>
  private const double NormalTolerance = 0.0001;
  private const double DistanceTolerance = 0.05;
  /// <summary>
  /// Lump indices whose hashes must all appear in a profile source's fingerprint; Identify rejects
  /// any source fingerprint that lists another index, repeats an index, or omits one.
  /// </summary>
  private static readonly int[] RequiredLumps = new[] { 1, 2, 3, 5, 6, 10, 14, 15, 17, 18, 19, 26, 33, 43, 44, 54 };

  /// <summary>
  /// Loops because Stream.Read may return fewer bytes than asked; a zero-byte read before n bytes
  /// are filled throws instead of returning a short array.
  /// </summary>
  private static byte[] Read(Stream s, int n) { var a = new byte[n]; int r = 0; while (r < n) { int c = s.Read(a, r, n - r); if (c == 0) throw new EndOfStreamException(); r += c; } return a; }
  /// <summary>
  /// Bounds-checked little-endian read, so a corrupt offset raises an IOException instead of an
  /// ArgumentException.
  /// </summary>
  private static int Int(byte[] b, int p)
  {
    if (p < 0 || p > b.Length - 4)
      throw new IOException ("Champ de preuve BSP hors limites.");
    return BitConverter.ToInt32 (b, p);
  }
  private static ushort UShort(byte[] b, int p)
  {
    if (p < 0 || p > b.Length - 2)
      throw new IOException ("Champ de preuve BSP hors limites.");
    return BitConverter.ToUInt16 (b, p);
  }
  /// <summary>
  /// Lowercase hex SHA-256 with no separators, the same form as the hashes stored in the profile.
  /// </summary>
  private static string Hash(byte[] b) { using (var h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); } }
  private static string HashText(string s) { return Hash(new UTF8Encoding(false).GetBytes(s)); }
  /// <summary>
  /// JavaScriptSerializer yields JSON objects as Dictionary&lt;string, object&gt;; anything else is
  /// rejected here.
  /// </summary>
  private static Dictionary<string, object> Obj(object v) { var d = v as Dictionary<string, object>; if (d == null) throw new IOException("Objet de preuve de quarantaine invalide."); return d; }
  /// <summary>
  /// Strings are IEnumerable of char, so they are excluded explicitly before a value is accepted as
  /// a JSON array.
  /// </summary>
  private static List<object> Arr(object v) { if (v is string || !(v is System.Collections.IEnumerable)) throw new IOException("Tableau de quarantaine invalide."); return ((System.Collections.IEnumerable)v).Cast<object>().ToList(); }
  private static string Str(Dictionary<string, object> d, string key) { object v; if (!d.TryGetValue(key, out v) || !(v is string)) throw new IOException("Champ de quarantaine absent : " + key); return (string)v; }

  private sealed class Token { public string Text; public int Start, End; public bool Brace; }
  /// <summary>
  /// Start is the offset of the block's name token and End is the offset just past its closing
  /// brace, so Substring(Start, End - Start) gives the exact original text of the block.
  /// </summary>
  private sealed class Node { public string Name; public int Start, End; public Node Parent; public Dictionary<string,string> Fields = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); public List<Node> Children = new List<Node>(); }
  private sealed class Lexer
  {
    string Text; int At;
    public Lexer (string value) { Text = value; }
    /// <summary>
    /// Returns null at end of text. Token offsets point into the original text, so for a quoted
    /// token they include both quote characters.
    /// </summary>
    public Token Next ()
    {
      while (true) {
        while (At < Text.Length && char.IsWhiteSpace (Text[At])) At++;
        // A line comment runs to the next newline; the loop then skips whitespace and comments
        // again.
        if (At + 1 < Text.Length && Text[At] == '/' && Text[At + 1] == '/') { At += 2; while (At < Text.Length && Text[At] != '\n') At++; continue; }
        if (At + 1 < Text.Length && Text[At] == '/' && Text[At + 1] == '*') {
          int close = Text.IndexOf ("*/", At + 2, StringComparison.Ordinal);
          if (close < 0)
            throw new IOException ("Commentaire VMF incomplet.");
          At = close + 2;
          continue;
        }
        break;
      }
      // Only reached after all whitespace and comments have been consumed, so null means the input
      // is exhausted.
      if (At == Text.Length) return null;
      var t = new Token { Start = At };
      char ch = Text[At++];
      if (ch == '{' || ch == '}') { t.Text = ch.ToString(); t.Brace = true; t.End = At; return t; }
      // Inside quotes only \" and \\ are escapes; any other backslash is kept literally, so a path
      // such as a\b stays unchanged.
      if (ch == '"') {
        var sb = new StringBuilder(); bool closed = false;
        while (At < Text.Length) {
          ch = Text[At++];
          if (ch == '"') {
            closed = true;
            break;
          }
          if (ch == '\\' && At < Text.Length && (Text[At] == '"' || Text[At] == '\\'))
            ch = Text[At++];
          sb.Append(ch);
        }
        if (!closed)
          throw new IOException ("Chaîne VMF incomplète.");
        t.Text = sb.ToString();
      } else {
        // A bare word ends at whitespace or at a brace, so key{ splits into two tokens.
        int start = At - 1;
        while (At < Text.Length && !char.IsWhiteSpace (Text [At]) && Text [At] != '{' && Text [At] != '}')
          At++;
        t.Text = Text.Substring (start, At - start);
      }
      t.End = At; return t;
    }
  }

  /// <summary>
  /// Reads name/value pairs and nested blocks until the matching }, which sets parent.End. Hitting
  /// the end of input is only valid for the root.
  /// </summary>
  private static void ParseBlock (Lexer lex, Node parent)
  {
    while (true) {
      var name = lex.Next ();
      if (name == null) break;
      if (name.Text == "}") {
        parent.End = name.End;
        return;
      }
      if (name.Brace)
        throw new IOException ("Bloc VMF inattendu.");
      var second = lex.Next();
      if (second == null) throw new IOException ("VMF tronqué.");
      // A name followed by { opens a child block. Recursion returns after that block's closing
      // brace, so the loop continues with the parent's next entry.
      if (second.Text == "{") {
        var child = new Node { Name = name.Text, Start = name.Start, Parent = parent };
        parent.Children.Add (child);
        ParseBlock (lex, child);
        if (child.End == 0)
          throw new IOException ("Bloc VMF non fermé.");
      } else {
        if (second.Brace)
          throw new IOException ("Clé VMF sans valeur.");
        // Keys compare without regard to case, and a repeated key keeps its last value.
        parent.Fields[name.Text] = second.Text;
      }
    }
    // End of input inside any non-root block means a brace was never closed.
    if (parent.Parent != null) throw new IOException("VMF non fermé.");
  }
  private static Node Parse(string text)
  {
    var root = new Node { Name = "root", End = text.Length };
    ParseBlock(new Lexer (text), root);
    return root;
  }
  private static string Value(Node n, string key) { string v; return n != null && n.Fields.TryGetValue(key, out v) ? v : null; }
  private static string Normalize(string s) { return (s ?? "").Replace('\\','/').ToLowerInvariant(); }
  /// <summary>
  /// Depth-first pre-order: a node comes before its descendants, and siblings stay in file order.
  /// </summary>
  private static IEnumerable<Node> Walk(Node n) { yield return n; foreach (var c in n.Children) foreach (var d in Walk(c)) yield return d; }
  /// <summary>
  /// Nearest ancestor named entity or world, skipping the node itself; returns null for a solid
  /// outside both.
  /// </summary>
  private static Node Owner(Node n) { n = n.Parent; while (n != null && n.Name != "entity" && n.Name != "world") n = n.Parent; return n; }
  /// <summary>
  /// Converts the three points of a side's plane field into a unit normal and distance. Example: (0
  /// 0 64) (0 64 64) (64 64 64) gives a = (0,-64,0) and b = (64,0,0), so the cross product is
  /// (0,0,4096), the normal is (0,0,1) and the distance is 64.
  /// </summary>
  private static double[] Plane(Node side)
  {
    var nums = Regex.Matches(Value(side, "plane") ?? "", @"[-+]?(?:\d*\.)?\d+(?:[eE][-+]?\d+)?").Cast<System.Text.RegularExpressions.Match>().Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
    if (nums.Length != 9 || nums.Any(x => double.IsNaN(x) || double.IsInfinity(x)))
      throw new IOException ("Plan de solid invalide.");
    // Both edge vectors start at the second point, so the point order decides which way the normal
    // faces.
    double ax=nums[0]-nums[3],ay=nums[1]-nums[4],az=nums[2]-nums[5],bx=nums[6]-nums[3],by=nums[7]-nums[4],bz=nums[8]-nums[5];
    double xC=ay*bz-az*by,yC=az*bx-ax*bz,zC=ax*by-ay*bx,length=Math.Sqrt(xC*xC+yC*yC+zC*zC);
    if (length < 1e-8) throw new IOException("Plan dégénéré.");
    xC/=length;yC/=length;zC/=length;
    // The distance is the normal dotted with the first point; any of the three points would give
    // the same value on a flat plane.
    return new[]{xC,yC,zC,xC*nums[0]+yC*nums[1]+zC*nums[2]};
  }
  /// <summary>
  /// A proof plane is four finite numbers: normal x, y, z, then the distance.
  /// </summary>
  private static double[] JsonPlane(object value)
  {
    var values = Arr(value).Select(Convert.ToDouble).ToArray();
    if (values.Length != 4 || values.Any(x => double.IsNaN(x) || double.IsInfinity(x)))
      throw new IOException ("Plan de preuve invalide.");
    return values;
  }

  /// <summary>
  /// Pairs each expected plane with the unused actual plane that has the smallest combined error
  /// inside both tolerances. Example: a normal difference of 0.00005 and a distance difference of
  /// 0.03 pass, while a distance difference of 0.06 fails. The out values report the worst error
  /// among the accepted pairs.
  /// </summary>
  private static bool PlanesEqual(List<double[]> actual, List<double[]> expected, out double maxNormal, out double maxDistance)
  {
    maxNormal = maxDistance = 0;
    if (actual.Count != expected.Count) return false;
    var used = new HashSet<int>();
    // Matching is greedy in the order of the expected list, and each actual plane can be used
    // once.
    foreach (var e in expected) {
      int best = -1; double score = 1e20; double bn = 0; double bd = 0;
      for (int i = 0; i < actual.Count; i++) if (!used.Contains(i)) {
        double n = Math.Max(Math.Abs (e [0] - actual [i] [0]), Math.Max(Math.Abs (e [1] - actual [i] [1]), Math.Abs (e [2] - actual [i] [2]))), d = Math.Abs (e [3] - actual [i] [3]);
        if (n <= NormalTolerance && d <= DistanceTolerance && n + d < score) { best = i; score = n + d; bn = n; bd = d; }
      }
      if (best < 0) return false;
      used.Add (best);
      maxNormal = Math.Max(maxNormal, bn);
      maxDistance = Math.Max(maxDistance, bd);
    }
    return true;
  }

  /// <summary>
  /// Accepts the manifest only when its schema, helper total, tolerances and required owner class
  /// equal the fixed values. It must list two sources whose helper counts are 16 and 1, each tied
  /// to a fixed original hash.
  /// </summary>
  private static Dictionary<string, object> Profile (string json)
  {
    var root = Obj (new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.DeserializeObject (json));
    if (Str (root, "schema") != "mapatelier-mode1-inactive-helper-panels-v1" ||
        Convert.ToInt32 (root ["expected_total_helpers"]) != 17 ||
        Convert.ToDouble (root ["normal_tolerance"]) != NormalTolerance ||
        Convert.ToDouble (root ["distance_tolerance"]) != DistanceTolerance ||
        Str (root, "required_vmf_owner") != "func_detail")
      throw new IOException ("Profil de quarantaine non qualifié.");
    var sources = Arr (root ["sources"]);
    if (sources.Count != 2 || sources.Sum (s => Arr (Obj (s) ["helpers"]).Count) != 17)
      throw new IOException ("Les17 volumes qualifiés ne sont pas tous documentés.");
    foreach (var sourceObject in sources) {
      var source = Obj (sourceObject);
      var src = Str (source, "source");
      var sha = Str (source, "original_source_sha256");
      if (src == "ATG_original") {
        if (sha != "a147e60d7781ff8f1d9ddd57e9656b128f65e49bbb2e231c644649868edbc319" ||
            Arr (source ["helpers"]).Count != 16)
          throw new IOException ("Profil ATG différent.");
      } else if (src == "KETTO_01") {
        if (sha != "86982f84511b3def59b36699c964fb05a65c186eb6741bf0a8dd621f0f95da92" ||
            Arr (source ["helpers"]).Count != 1)
          throw new IOException ("Profil Ketto différent.");
      } else throw new IOException ("Source de quarantaine non autorisée.");
    }
    return root;
  }
  /// <summary>
  /// Returns the first profile source whose BSP version and every fingerprinted lump match this
  /// file, or null when none matches. The candidate loop continues on a mismatch and throws only
  /// when the fingerprint itself is malformed.
  /// </summary>
  private static Dictionary<string, object> Identify (Source source, Dictionary<string, object> profile)
  {
    foreach (var sourceObject in Arr (profile ["sources"])) {
      var candidate = Obj (sourceObject);
      if (Int (source.Header, 4) != Convert.ToInt32 (candidate ["bsp_version"]))
        continue;
      var lumps = new HashSet<int> ();
      var all = true;
      foreach (var lumpObject in Arr (candidate ["geometry_and_worldlight_lumps"])) {
        var lump = Obj (lumpObject);
        var index = Convert.ToInt32 (lump ["lump"]);
        if (!RequiredLumps.Contains (index) || !lumps.Add (index))
          throw new IOException ("Empreinte de quarantaine invalide.");
        // Each lump has a 16-byte header record after the 8-byte file prefix: offset at +0, length
        // at +4, version at +8 and a four-byte field at +12, which must be zero here.
        var rec = 8 + index * 16;
        if (Int (source.Header, rec + 4) != Convert.ToInt32 (lump ["bytes"]) ||
            Int (source.Header, rec + 8) != Convert.ToInt32 (lump ["version"]) || Int (source.Header, rec + 12) != 0) {
          all = false;
          break;
        }
        var actualHash = Hash (source.Lump (index));
        if (actualHash != Str (lump, "sha256")) {
          all = false;
          break;
        }
      }
      // Even a full match is refused unless the fingerprint covered every required lump.
      if (all) {
        if (!lumps.SetEquals (RequiredLumps))
          throw new IOException ("Empreinte de quarantaine incomplète.");
        return candidate;
      }
    }
    return null;
  }

  /// <summary>
  /// Gathers every brush index reachable from one model's head node by walking its node tree down
  /// to the leaf brush lists. Model 0 gives the world's brushes.
  /// </summary>
  private static HashSet<int> Brushes (Source s, int model)
  {
    var models = s.Lump (14); var nodes = s.Lump (5); var leaves = s.Lump (10); var leafBrushes = s.Lump (17);
    // 176 is the version field of lump 10's header record (8 + 10*16 + 8); only version 1 leaves
    // are read with this 32-byte layout.
    if (model < 0 || model >= models.Length / 48 || Int (s.Header, 176) != 1)
      throw new IOException ("Propriétaire inline BSP invalide.");
    var brushes = new HashSet<int> ();
    var visited = new HashSet<int> ();
    var stack = new Stack<int> ();
    // The model's head node is read at byte 36 of its 48-byte record.
    stack.Push(Int(models, model * 48 + 36));
    while (stack.Count > 0) {
      int node = stack.Pop();
      if (!visited.Add (node))
        continue;
      // Non-negative values index 32-byte nodes whose two child values sit at +4 and +8; the
      // visited set stops a cyclic tree from looping.
      if (node >= 0) {
        if (node >= nodes.Length / 32)
          throw new IOException ("Noeud inline BSP hors limites.");
        stack.Push(Int(nodes, node * 32 + 4)); stack.Push(Int(nodes, node * 32 + 8)); continue;
      }
      // Negative values encode leaves: -1 is leaf 0 and -5 is leaf 4.
      int leaf = -1 - node;
      if (leaf < 0 || leaf >= leaves.Length / 32)
        throw new IOException ("Feuille inline BSP hors limites.");
      // A leaf's first leaf-brush index and count are 16-bit values at +24 and +26; each
      // leaf-brush entry is a 16-bit brush index.
      int first = UShort(leaves, leaf * 32 + 24), count = UShort(leaves, leaf * 32 + 26);
      for (int i = 0; i < count; i++) brushes.Add(UShort(leafBrushes, (first + i) * 2));
    }
    return brushes;
  }
  /// <summary>
  /// Checks that the compiled brush named by a proof still has exactly the proof's non-bevel
  /// planes, within tolerance.
  /// </summary>
  private static void NativePlanes (Source s, Dictionary<string, object> p)
  {
    var brushes = s.Lump (18);
    var sides = s.Lump (19);
    var planes = s.Lump (1);
    int brushIndex = Convert.ToInt32 (p ["source_brush_index"]);
    if (brushIndex < 0 || brushIndex >= brushes.Length / 12)
      throw new IOException ("Brush source hors limites.");
    int first = Int (brushes, brushIndex * 12);
    // A brush's side range ends where the next brush's first side begins; for the last brush it
    // runs to the end of the side lump.
    int end = (brushIndex + 1) * 12 < brushes.Length ? Int (brushes, (brushIndex + 1) * 12) : sides.Length / 8;
    if (first < 0 || end < first || end > sides.Length / 8)
      throw new IOException ("Plage de côtés source invalide.");
    var actual = new List<double[]> ();
    for (int i = first; i < end; i++)
      if (UShort(sides, i * 8 + 6) == 0) {
        int plane = UShort(sides, i * 8);
        var values = new double[4];
        for (int k = 0; k < 4; k++) {
          int planeOffset = plane * 20 + k * 4;
          if (planeOffset < 0 || planeOffset > planes.Length - 4)
            throw new IOException ("Plan source hors limites.");
          values [k] = BitConverter.ToSingle (planes, planeOffset);
        }
        actual.Add (values);
      }
    double norm, distance;
    if (!PlanesEqual(actual, Arr(p ["oriented_nonbevel_planes"]).Select(JsonPlane).ToList(), out norm, out distance))
      throw new IOException ("Les plans du brush source ne correspondent pas à la preuve inactive.");
  }
  /// <summary>
  /// Re-proves every helper of the selected source against the BSP before any VMF change: planes,
  /// inactive role flags, ownership only by non-world models, an unchanged light record, and no
  /// entity reference to a removed model.
  /// </summary>
  private static void ValidateOwnership (Source source, Dictionary<string, object> selected)
  {
    var helpers = Arr(selected["helpers"]).Select(Obj).ToList();
    // Any helper brush reachable from model 0 is part of the world tree and is refused.
    var worldBrushes = Brushes(source, 0);
    var cache = new Dictionary<int, HashSet<int>>();
    var removedModels = new HashSet<int>();
    foreach (var helper in helpers) {
      NativePlanes(source, helper);
      if (Str(helper,"role") != "proven_inactive_orphan_tool_volume" ||
          Convert.ToBoolean(helper["source_world_collision_tree_references"]) ||
          Convert.ToBoolean(helper["source_render_active_model_reference"]) ||
          !Convert.ToBoolean(helper["no_entity_value_references_source_models"]))
        throw new IOException ("Rôle du volume source non prouvé inactif.");
      int brush = Convert.ToInt32(helper["source_brush_index"]);
      if (brush < 0 || brush >= source.Lump(18).Length / 12 || worldBrushes.Contains(brush))
        throw new IOException ("Un volume à isoler appartient au monde actif.");
      // Each listed model must reach the helper brush through its own tree; model trees are cached
      // because several helpers can name the same model.
      foreach (var modelObject in Arr(helper["source_models"])) {
        int model = Convert.ToInt32(modelObject);
        if (model == 0) throw new IOException ("Un volume du monde ne peut pas être mis en quarantaine.");
        removedModels.Add(model);
        HashSet<int> owned;
        if (!cache.TryGetValue(model, out owned))
          cache[model]=owned=Brushes(source, model);
        if (!owned.Contains(brush))
          throw new IOException ("Le sous-modèle n'est pas propriétaire du volume prouvé.");
      }
      // The witness must be a record in lump 54 whose 88 bytes hash to the proof value, with the
      // fields at +40 and +44 equal to the proof's emission type and style.
      var witness = Obj(helper["independent_worldlight_witness"]);
      int lump = Convert.ToInt32(witness["lump"]), index = Convert.ToInt32(witness["record_index"]);
      if (lump != 54 || index < 0)
        throw new IOException ("Témoin de lumière source invalide.");
      var lights = source.Lump(lump);
      // The end of the record is computed in long so that a large index cannot overflow before the
      // bounds check.
      if ((index + 1) * 88L > lights.Length)
        throw new IOException ("Émission source hors limites.");
      var raw = new byte[88];
      Buffer.BlockCopy(lights, index * 88, raw, 0, 88);
      if (Hash(raw) != Str(witness,"raw_sha256") || Int(raw,40)!=Convert.ToInt32(witness["emission_type"]) || Int(raw,44)!=Convert.ToInt32(witness["style"]))
        throw new IOException ("L'émission indépendante a changé.");
    }
    var entities = source.Lump(0);
    // Offset 20 is the four-byte field of lump 0's header record; a nonzero value or an LZMA
    // prefix means the entity text cannot be scanned directly.
    bool compressed = Int(source.Header, 20)!=0 || (entities.Length>=4 && Encoding.ASCII.GetString(entities,0,4)=="LZMA");
    if (compressed) {
      source.File.Position=0;
      string sourceHash;
      // For compressed entities, only a hash of the whole file equal to the audited original
      // allows the check to pass without reading references.
      using(var hasher = SHA256.Create()) sourceHash=BitConverter.ToString(hasher.ComputeHash(source.File)).Replace("-","").ToLowerInvariant();
      if (sourceHash != Str (selected, "original_source_sha256"))
        throw new IOException ("ENTITIES compressé différent de l'original audité ; références inline non vérifiables.");
      return;
    }
    // Strict UTF-8 decoding throws on invalid bytes instead of replacing them.
    string text=new UTF8Encoding(false,true).GetString(entities);
    var lex=new Lexer(text.TrimEnd('\0'));
    Token tk;
    // Every non-brace token is searched for *N references. Example: "*12" names model 12, while
    // the lookarounds keep "*12" from matching inside "*123".
    while ((tk=lex.Next())!=null) if (!tk.Brace) foreach(System.Text.RegularExpressions.Match m in Regex.Matches(tk.Text,@"(?<!\d)\*(\d+)(?!\d)")) { int id; if (int.TryParse(m.Groups[1].Value,out id) && removedModels.Contains(id)) throw new IOException("Un modèle de volume est maintenant référencé par une entité source : *"+id); }
  }

  /// <summary>
  /// Owns an open read-only stream on the BSP and a cache of lumps read on demand; Lump uses the
  /// stream, so every lump read must come before Dispose.
  /// </summary>
  private sealed class Source : IDisposable
  {
    public FileStream File;
    public byte[] Header;
    public string Path;
    public Dictionary<int, byte[]> Data = new Dictionary<int, byte[]>();
    /// <summary>
    /// Reads the 1036-byte header (8-byte prefix, 64 records of 16 bytes, 4 trailing bytes) and
    /// rejects any lump whose range runs past the end of the file, closing the stream on failure.
    /// </summary>
    public Source (string path) { Path = path; File = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); try { Header = Read (File, 1036); if (Encoding.ASCII.GetString(Header, 0, 4) != "VBSP") throw new IOException("Signature BSP inconnue."); for (int i = 0; i < 64; i++) { int off=8+i*16, pos=Int(Header,off), len=Int(Header,off+4); if (len<0||pos<0||(long)pos+len>File.Length) throw new IOException("Lump BSP hors limites."); } } catch { File.Dispose(); throw; } }
    /// <summary>
    /// Lumps over 128 MiB are refused; a cached lump is returned without touching the stream again.
    /// </summary>
    public byte[] Lump(int k) { byte[] v; if (Data.TryGetValue(k,out v)) return v; int off=8+k*16; int pos=Int(Header,off), len=Int(Header,off+4); if (len>134217728) throw new IOException("Lump BSP trop grand pour la preuve de quarantaine."); File.Position=pos; v=Read(File,len); Data[k]=v; return v; }
    public void Dispose() { File.Dispose(); }
  }

  /// <summary>
  /// Links one VMF solid and its nearest entity or world owner to the proof it matched, with the
  /// worst plane errors found.
  /// </summary>
  private sealed class Match { public Node Solid, Owner; public Dictionary<string,object> Proof; public double MaxNormal, MaxDistance; }
  /// <summary>
  /// A character range of the VMF text to cut, together with the block it came from.
  /// </summary>
  private sealed class Range { public int Start, End; public Node Node; }
  /// <summary>
  /// Loads the proof manifest from the gzip-compressed embedded resource inactivepanels and passes
  /// it to the three-argument overload.
  /// </summary>
  public static string Apply(string sourceBspPath, string vmfText)
  {
    using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("inactivepanels"))
    {
      if(stream==null) throw new IOException("Profil embarqué des volumes inactifs absent.");
      using(var gz=new GZipStream(stream,CompressionMode.Decompress))
      using(var reader=new StreamReader(gz,Encoding.UTF8))
        return Apply(sourceBspPath,vmfText,reader.ReadToEnd());
    }
  }
  /// <summary>
  /// Returns the VMF with the qualified helper blocks removed, or the input unchanged when no
  /// source matches. Any failed proof, ambiguous match or overlap throws.
  /// </summary>
  public static string Apply(string sourceBspPath, string vmfText, string manifestJson)
  {
    LastRemoved = LastRemovedParents = 0; LastQuarantine=""; LastRemovedBlocks=""; LastReport = "Aucun volume d'aide inactif qualifié pour cette source ; VMF inchangé.\r\n"; LastManifestJson="{}";
    var profile=Profile(manifestJson);
    var source=new Source(sourceBspPath);
    Dictionary<string, object> selected;
    // The BSP is closed in finally, so it is used only for identification and validation; all
    // later work uses the proof data and the VMF text.
    try { selected = Identify(source, profile); if (selected == null) { LastManifestJson = new JavaScriptSerializer().Serialize(new { schema = "mapatelier-mode1-inactive-helper-quarantine-result-v1", matched=false, applied=0, no_change = true }); return vmfText; } ValidateOwnership(source, selected); } finally { source.Dispose(); }
    var root=Parse(vmfText);
    var brushes = Walk(root).Where(n => n.Name.Equals("solid", StringComparison.OrdinalIgnoreCase)).ToList();
    var helpers = Arr(selected["helpers"]).Select(Obj).ToList();
    var matches = new List<Match>();
    var ignored = new List<object>();
    var used = new HashSet<Node>();
    // Each helper must match at most one solid with the same side count and planes. Solids whose
    // side planes cannot be parsed are skipped, not treated as errors.
    foreach (var helper in helpers) {
      var expected = Arr(helper["oriented_nonbevel_planes"]).Select(JsonPlane).ToList();
      var hits = new List<Match>();
      foreach (var solid in brushes) {
        var sides = solid.Children.Where(n=>n.Name=="side").ToList();
        if (sides.Count != expected.Count) continue;
        List<double[]> actual; try { actual = sides.Select(Plane).ToList(); } catch(IOException) { continue; }
        double normal,distance;
        if (PlanesEqual(actual,expected,out normal,out distance)) hits.Add(new Match{Solid=solid,Owner=Owner(solid),Proof=helper,MaxNormal=normal,MaxDistance=distance});
      }
      // Throwing here stops the whole call, so a VMF with two candidate solids is never changed.
      if (hits.Count > 1) throw new IOException("Volume source ambigu dans le VMF : brush "+helper["source_brush_index"]+". Aucun changement appliqué.");
      if (hits.Count == 0) continue;
      var m=hits[0];
      var materials=m.Solid.Children.Where(n=>n.Name=="side").Select(n=>Normalize(Value(n,"material"))).ToList();
      // Every side must use one of the two tool materials after paths are lowercased and
      // backslashes turned into slashes.
      bool roleMaterials=materials.All(s=>s=="tools/toolstrigger" || s=="tools/toolsareaportal");
      bool sourceDisplacement=Walk(m.Solid).Any(n=>n.Name=="dispinfo");
      // A geometric match that fails the owner class, material or displacement test is reported in
      // ignored and left in the VMF.
      if (m.Owner == null || !string.Equals(Value(m.Owner,"classname"),"func_detail",StringComparison.OrdinalIgnoreCase) || !roleMaterials || sourceDisplacement) {
        ignored.Add(new {brush=Value(m.Solid,"id"),owner_classname=Value(m.Owner,"classname"),status="Geometry matches but entity/material role is not the qualified inactive func_detail tool helper; preserved."});
        continue;
      }
      // One solid cannot satisfy two proofs.
      if (!used.Add(m.Solid)) throw new IOException("Un solid correspond à plusieurs preuves de quarantaine.");
      matches.Add(m);
    }
    var ranges = new List<Range>();
    var owners = matches.Select(m=>m.Owner).Distinct().ToList();
    // An owner whose solids all matched, with no children other than solid or editor, is removed
    // as a whole block; otherwise only its matched solids are cut.
    foreach (var owner in owners) {
      var ownerSolids = brushes.Where(s => Owner(s) == owner).ToList();
      if (ownerSolids.Count > 0 && ownerSolids.All(used.Contains) && owner.Children.All(c=>c.Name=="solid" || c.Name=="editor"))
      { ranges.Add(new Range{Start=owner.Start,End=owner.End,Node=owner}); LastRemovedParents++; }
      else foreach (var match in matches.Where(m=>m.Owner==owner))
        ranges.Add(new Range{Start=match.Solid.Start,End=match.Solid.End,Node=match.Solid});
    }
    // Ranges are sorted by start so the text can be rebuilt in one forward pass; overlapping
    // ranges would double-cut text and are refused.
    ranges = ranges.OrderBy(r=>r.Start).ToList();
    for (int i=1;i<ranges.Count;i++) if (ranges[i].Start < ranges[i-1].End) throw new IOException("Plages de quarantaine chevauchantes.");
    var kept=new StringBuilder();
    var removed=new StringBuilder();
    int cursor=0;
    // Text between ranges is copied unchanged. Each removed body is logged with its offsets and
    // hash.
    foreach (var r in ranges) {
      kept.Append(vmfText, cursor, r.Start-cursor);
      string body=vmfText.Substring(r.Start,r.End-r.Start);
      removed.Append("// Exact removed ").Append(r.Node.Name).Append(" block; chars ").Append(r.Start).Append("..").Append(r.End).Append("; sha256=").Append(HashText(body)).Append("\r\n").Append(body).Append("\r\n\r\n");
      cursor=r.End;
    }
    kept.Append(vmfText, cursor, vmfText.Length-cursor);
    string result=kept.ToString();
    // The result is re-parsed only to check that it is still a complete VMF; the tree is
    // discarded.
    Parse(result);
    // The backup starts with minimal versioninfo and world blocks, followed by each owner's full
    // original text, including unmatched children of mixed owners.
    var q=new StringBuilder("// Quarantine backup only; never compiled automatically.\r\n// Original owning entities are copied verbatim. For mixed parents this backup also retains their unmatched children; those children stay unchanged in the main VMF.\r\nversioninfo\r\n{\r\n \"editorversion\" \"400\"\r\n \"mapversion\" \"1\"\r\n}\r\nworld\r\n{\r\n \"id\" \"1\"\r\n \"classname\" \"worldspawn\"\r\n}\r\n");
    foreach (var owner in owners) q.Append(vmfText.Substring(owner.Start,owner.End-owner.Start)).Append("\r\n");
    if (matches.Count > 0) Parse(q.ToString());
    LastRemoved=matches.Count;
    LastQuarantine=matches.Count==0?"":q.ToString();
    LastRemovedBlocks=removed.ToString();
    // Per-match evidence for the result manifest; parent_quarantined is true when the whole owner
    // block was cut.
    var matchEvidence = matches.Select(m => new {
      source_brush_index=m.Proof["source_brush_index"],
      source_models=m.Proof["source_models"],
      reference_domain_brush_id=m.Proof["reference_domain_brush_id"],
      solid_id=Value(m.Solid,"id"),
      owning_entity_id=Value(m.Owner,"id"),
      parent_quarantined=ranges.Any(r=>r.Node==m.Owner),
      maximum_native_plane_normal_error=m.MaxNormal,
      maximum_native_plane_distance_error=m.MaxDistance,
      solid_quarantine_sha256=HashText(vmfText.Substring(m.Solid.Start,m.Solid.End-m.Solid.Start)),
      independent_worldlight_witness=m.Proof["independent_worldlight_witness"]}).ToArray();
    // Hashes of the input, the result, the backup and the removed blocks allow each output to be
    // checked later against the exact text produced.
    LastManifestJson = new JavaScriptSerializer { MaxJsonLength=2*1024*1024 }.Serialize(new { schema = "mapatelier-mode1-inactive-helper-quarantine-result-v1", matched=true, source=selected["source"], original_source_sha256=selected["original_source_sha256"], byte_identical_outside_removed_blocks=true, native_plane_proof=true, support_removed=LastRemoved, outer_parent_blocks_removed=LastRemovedParents, input_sha256=HashText(vmfText), main_without_support_sha256=HashText(result), quarantine_sha256=HashText(LastQuarantine), removed_support_sha256=HashText(LastRemovedBlocks), backup_source_equivalent=true, independent_worldlight_retrieval_required=false, ignored=ignored, matches=matchEvidence });
    LastReport="VOLUMES D'AIDE ORPHELINS ISOLÉS\r\nSource qualifiée : "+selected["source"]+"\r\nVolumes outils inactifs repris des preuves : "+LastRemoved+" ; parents func_detail devenus vides retirés : "+LastRemovedParents+".\r\nEmpreintes de géométrie, possession inline et émissions WORLDLIGHT indépendantes vérifiées. Seules les correspondances complètes de plans, classe func_detail et matériaux TRIGGER/AREA_PORTAL sont isolées.\r\nLes entités parentes originales sont conservées dans une copie de quarantaine séparée ; les plages exactes retirées sont également conservées. Aucun déplacement sous hidden, aucun changement de matériau/UV et aucun trigger réel supprimé. Tous les octets hors plages qualifiées restent identiques.\r\nCes volumes ne prouvent pas une classe de lumière d'origine ; la récupération des émissions lumineuses est indépendante.\r\n";
    return result;
  }
}
