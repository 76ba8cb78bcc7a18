/*
 * Parses brace-structured VMF text into a tree of named blocks and key/value properties, finds
 * every solid with its face planes, and uses a JSON manifest to either remove matched solids or
 * rewrite materials and texture axes on their faces. Apply first compares a SHA-256 fingerprint of
 * all solids with the one in the manifest, and proceeds only when they are equal. Each action must
 * then resolve to exactly one solid, through a plane-cell index and a tolerance comparison. Edits
 * are collected as source offset ranges, spliced into the original text, and the result is
 * reparsed to check the solid count. Outcomes go to the static Last* fields, which Apply resets on
 * each call. InspectVmf reuses the parser to count blocks and classnames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class ProvenBrushRecovery
{
    /// <summary>
    /// Matches an optionally signed decimal with an optional exponent, such as "-3", ".5" or "1e2";
    /// parentheses and other separators in a plane string are skipped.
    /// </summary>
    static readonly Regex Numbers = new Regex(@"[-+]?(?:\d*\.)?\d+(?:[eE][-+]?\d+)?");
    /// <summary>
    /// Filled only by InspectVmf; MaximumId is the largest non-negative integer "id" value found on
    /// any block.
    /// </summary>
    public sealed class VmfSummary
    {
        public int Solids;
        public int Displacements;
        public int Entities;
        public int StaticProps;
        public int Lights;
        public int SpawnPoints;
        public int MaximumId;
        /// <summary>
        /// Keyed by normalized classname, so an entity without a classname is counted under the
        /// empty key.
        /// </summary>
        public Dictionary<string, int> Classes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Results of the most recent Apply call, shared by all callers because they are static.
    /// </summary>
    public static int LastExcluded, LastRestored, LastRestoredFaces;
    public static bool LastMatched;
    public static string LastReport = "";
    /// <summary>
    /// Raw source text of every removed block, each one followed by CRLF.
    /// </summary>
    public static string LastQuarantined = "";

    /// <summary>
    /// Start and End are source offsets with End exclusive; for a quoted token the span includes
    /// the quotes, while Text holds the unescaped content.
    /// </summary>
    sealed class Token { public string Text; public int Start, End; public bool Brace; }
    sealed class Property { public Token Key, Value; }
    /// <summary>
    /// Start is the offset of the block's name token, and End is just past its closing brace, so
    /// Start..End covers the whole block. Get returns the first matching key, ignoring case, so
    /// later duplicate keys are never read.
    /// </summary>
    sealed class Node
    {
        public string Name;
        public int Start, End;
        public Node Parent;
        public List<Node> Children = new List<Node>();
        public List<Property> Properties = new List<Property>();
        public Property Get(string key) { return Properties.FirstOrDefault(p => p.Key.Text.Equals(key, StringComparison.OrdinalIgnoreCase)); }
        public string Value(string key) { var p = Get(key); return p == null ? null : p.Value.Text; }
    }
    /// <summary>
    /// Replaces source range Start..End with Text; an empty Text deletes the range.
    /// </summary>
    sealed class Edit { public int Start, End; public string Text; }
    /// <summary>
    /// Owner is the nearest enclosing "entity" or "world" block, or null. Planes[i] is parsed from
    /// Sides[i], so both lists share the same index.
    /// </summary>
    sealed class Solid
    {
        public Node Node, Owner;
        public List<Node> Sides;
        public List<double[]> Planes;
    }

    /// <summary>
    /// The root has an empty name and spans the whole text; any malformed structure throws
    /// IOException.
    /// </summary>
    static Node Parse(string text)
    {
        Node root = new Node { Name = "", Start = 0, End = text.Length };
        Lexer l = new Lexer(text);
        Read(l, root, 0);
        return root;
    }

    /// <summary>
    /// Reads tokens in pairs: a word followed by '{' opens a child block, and any other second
    /// token makes a property. The depth limit caps recursion at 256 nested blocks.
    /// </summary>
    static void Read(Lexer l, Node parent, int depth)
    {
        if (depth > 256) throw new IOException("Imbrication VMF excessive.");
        while (true)
        {
            Token first = l.Next();
            // End of input is valid only at the top level; inside a block it means a missing '}'.
            if (first == null) { if (depth != 0) throw new IOException("Bloc VMF incomplet."); return; }
            if (first.Brace)
            {
                // A '}' closes the current block; at depth 0 there is nothing to close, so it is
                // an error.
                if (first.Text == "}" && depth > 0) { parent.End = first.End; return; }
                throw new IOException("Structure VMF invalide.");
            }
            Token second = l.Next();
            // A key followed by '}' or by end of input has no value.
            if (second == null || (second.Brace && second.Text == "}"))
                throw new IOException("Valeur VMF manquante.");
            if (second.Brace)
            {
                Node n = new Node { Name = first.Text, Start = first.Start, Parent = parent };
                parent.Children.Add(n);
                Read(l, n, depth + 1);
            }
            else
            {
                parent.Properties.Add(new Property { Key = first, Value = second });
            }
        }
    }

    /// <summary>
    /// Depth-first and pre-order, yielding every descendant but not the node itself.
    /// </summary>
    static IEnumerable<Node> Walk(Node node)
    {
        foreach (Node child in node.Children) { yield return child; foreach (Node n in Walk(child)) yield return n; }
    }

    /// <summary>
    /// Takes "solid" blocks at any depth. A side without a "plane" throws inside Plane, so one bad
    /// face fails the whole parse.
    /// </summary>
    static List<Solid> Solids(Node root)
    {
        List<Solid> result = new List<Solid>();
        foreach (Node n in Walk(root).Where(n => n.Name.Equals("solid", StringComparison.OrdinalIgnoreCase)))
        {
            Node owner = n.Parent;
            while (owner != null && !owner.Name.Equals("entity", StringComparison.OrdinalIgnoreCase) && !owner.Name.Equals("world", StringComparison.OrdinalIgnoreCase)) owner = owner.Parent;
            var sides = n.Children.Where(c => c.Name.Equals("side", StringComparison.OrdinalIgnoreCase)).ToList();
            result.Add(new Solid { Node = n, Owner = owner, Sides = sides, Planes = sides.Select(s => Plane(s.Value("plane"))).ToList() });
        }
        return result;
    }

    /// <summary>
    /// Reads three points p1, p2, p3. The normal is (p1-p2)×(p3-p2), made unit length, and the
    /// distance is normal·p1. Example: (0 0 0)(0 1 0)(1 0 0) gives u=(0,-1,0) and v=(1,-1,0), so
    /// the normal is (0,0,1) with distance 0. Collinear points give a near-zero cross product and
    /// are rejected.
    /// </summary>
    static double[] Plane(string text)
    {
        if (text == null) throw new IOException("Face sans plan.");
        double[] v = Numbers.Matches(text).Cast<Match>().Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
        if (v.Length != 9 || v.Any(d => double.IsNaN(d) || double.IsInfinity(d))) throw new IOException("Plan de brush invalide.");
        double ux = v[0]-v[3], uy=v[1]-v[4], uz=v[2]-v[5], vx=v[6]-v[3], vy=v[7]-v[4], vz=v[8]-v[5];
        double nx=uy*vz-uz*vy, ny=uz*vx-ux*vz, nz=ux*vy-uy*vx;
        double len=Math.Sqrt(nx*nx+ny*ny+nz*nz);
        if (len < 1e-8) throw new IOException("Plan de brush dégénéré.");
        nx/=len; ny/=len; nz/=len;
        return new[] {nx,ny,nz,nx*v[0]+ny*v[1]+nz*v[2]};
    }

    static string Round(double value, int decimals)
    {
        double r = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // Negative zero compares equal to zero, so this assignment turns -0 into +0; both values
        // then print the same text and give the same key.
        if (r == 0) r = 0;
        return r.ToString("F"+decimals, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Treats null as empty, turns backslashes into slashes, trims, and lowercases, so material
    /// paths compare by content.
    /// </summary>
    static string Normalized(string text) { return (text ?? "").Replace('\\', '/').Trim().ToLowerInvariant(); }
    /// <summary>
    /// The normal uses 6 decimals and the distance 3, e.g. normal (0,0,1) at distance 64 gives
    /// "0.000000,0.000000,1.000000,64.000".
    /// </summary>
    static string PlaneKey(double[] p) { return Round(p[0], 6)+","+Round(p[1],6)+","+Round(p[2],6)+","+Round(p[3],3); }
    /// <summary>
    /// Produces the same hash that Apply compares with the manifest's fingerprint.
    /// </summary>
    public static string GeometryFingerprint(string text) { return Fingerprint(Solids(Parse(text))); }
    public static VmfSummary InspectVmf(string text)
    {
        Node root = Parse(text);
        VmfSummary result = new VmfSummary();
        foreach (Node n in Walk(root))
        {
            if (n.Name.Equals("solid", StringComparison.OrdinalIgnoreCase)) result.Solids++;
            if (n.Name.Equals("dispinfo", StringComparison.OrdinalIgnoreCase)) result.Displacements++;
            // NumberStyles.None rejects signs and surrounding spaces; blocks without an "id" fail
            // TryParse and are skipped.
            int id; if (int.TryParse(n.Value("id"), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > result.MaximumId) result.MaximumId = id;
            if (n.Name.Equals("entity", StringComparison.OrdinalIgnoreCase))
            {
                result.Entities++;
                string cls = Normalized(n.Value("classname"));
                int count; result.Classes.TryGetValue(cls, out count); result.Classes[cls] = count + 1;
                if (cls == "prop_static") result.StaticProps++;
                if (cls == "light" || cls == "light_spot" || cls == "light_environment") result.Lights++;
                if (cls == "info_player_start" || cls == "info_player_deathmatch" || cls == "info_player_terrorist" || cls == "info_player_counterterrorist" || cls == "info_player_teamspawn" || cls == "info_player_combine" || cls == "info_player_rebel") result.SpawnPoints++;
            }
        }
        return result;
    }
    /// <summary>
    /// Each solid becomes "owner|faces", with its faces sorted, and the lines themselves are
    /// sorted. As a result, the order of solids and sides in the file does not change the hash, but
    /// planes, materials and the owner label do. The owner label is the classname, or the block
    /// name when there is none.
    /// </summary>
    static string Fingerprint(List<Solid> solids)
    {
        var lines = new List<string>();
        foreach (Solid s in solids)
        {
            var faces = new List<string>();
            for (int i = 0; i < s.Sides.Count; i++) faces.Add(PlaneKey(s.Planes[i])+":"+Normalized(s.Sides[i].Value("material")));
            faces.Sort(StringComparer.Ordinal);
            lines.Add((s.Owner==null?"?":Normalized(s.Owner.Value("classname")??s.Owner.Name))+"|"+string.Join(";", faces));
        }
        lines.Sort(StringComparer.Ordinal);
        using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", lines)))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// These helpers read JavaScriptSerializer output, where JSON objects are dictionaries and JSON
    /// arrays are enumerable. Array rejects strings because a string is also enumerable.
    /// </summary>
    static Dictionary<string, object> Obj(object value) { var d=value as Dictionary<string, object>; if(d==null) throw new IOException("Manifeste de provenance invalide."); return d; }
    static List<object> Array(object value) { var a=value as System.Collections.IEnumerable; if(a==null || value is string) throw new IOException("Tableau de provenance invalide."); return a.Cast<object>().ToList(); }
    static double[] Vector(object value) { return Array(value).Select(v=>Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray(); }
    /// <summary>
    /// Returns null when the key is missing or its value is not a string.
    /// </summary>
    static string Field(Dictionary<string, object> o, string name) { object v; return o.TryGetValue(name, out v) ? v as string : null; }
    /// <summary>
    /// Normal components are compared with tolerance nt and the distance with dt; each vector must
    /// have exactly four values.
    /// </summary>
    static bool Same(double[] a, double[] b, double nt, double dt) { return a.Length==4 && b.Length==4 && Math.Abs(a[0]-b[0])<=nt && Math.Abs(a[1]-b[1])<=nt && Math.Abs(a[2]-b[2])<=nt && Math.Abs(a[3]-b[3])<=dt; }
    /// <summary>
    /// Greedy one-to-one pairing: each target plane claims the first unused plane within tolerance,
    /// so the counts must match and no plane is matched twice.
    /// </summary>
    static bool SameSolid(Solid s, List<double[]> target, double nt, double dt)
    {
        if (s.Planes.Count != target.Count) return false;
        var used=new HashSet<int>();
        foreach(double[] p in target) { int found=-1; for(int i=0;i<s.Planes.Count;i++) if(!used.Contains(i) && Same(p,s.Planes[i],nt,dt)){found=i;break;} if(found<0)return false; used.Add(found); }
        return true;
    }
    static string CellKey(string owner,int count,int x,int y,int z,int d) { return owner+"|"+count+"|"+x+","+y+","+z+","+d; }
    /// <summary>
    /// checked makes a huge value throw OverflowException instead of wrapping. Example: a normal
    /// component of 0.7071 × 1000 gives cell 707, and a distance of -63.5 × 1 gives cell -64.
    /// </summary>
    static int Cell(double value,double factor) { return checked((int)Math.Floor(value*factor)); }
    /// <summary>
    /// Each solid is entered once per plane under owner|faceCount|cell, so it sits in several
    /// buckets. Solids without an owner are never indexed and therefore never match an action.
    /// </summary>
    static Dictionary<string, List<Solid>> PlaneIndex(List<Solid> solids)
    {
        var result=new Dictionary<string, List<Solid>>(StringComparer.Ordinal);
        foreach(Solid s in solids)
        {
            if(s.Owner==null) continue;
            string owner=Normalized(s.Owner.Value("classname")??s.Owner.Name);
            foreach(double[] p in s.Planes)
            {
                string key=CellKey(owner,s.Planes.Count,Cell(p[0],1000),Cell(p[1],1000),Cell(p[2],1000),Cell(p[3],1));
                List<Solid> bucket; if(!result.TryGetValue(key,out bucket)){bucket=new List<Solid>();result[key]=bucket;} bucket.Add(s);
            }
        }
        return result;
    }
    /// <summary>
    /// Only the first target plane is looked up. It searches the 81 neighbouring cells because a
    /// plane within tolerance can fall across a cell boundary; the tolerance caps keep this under
    /// one cell (0.0001 × 1000 = 0.1, and 0.05 &lt; 1). Because this is an iterator, the validation
    /// throw happens on first enumeration.
    /// </summary>
    static IEnumerable<Solid> Candidates(Dictionary<string,List<Solid>> index,string owner,List<double[]> planes)
    {
        if(planes.Count==0 || planes.Any(plane=>plane.Length!=4 || plane.Any(v=>double.IsNaN(v) || double.IsInfinity(v)))) throw new IOException("Plan de provenance invalide.");
        double[] p=planes[0];int px=Cell(p[0],1000),py=Cell(p[1],1000),pz=Cell(p[2],1000),dd=Cell(p[3],1);
        var found=new HashSet<Solid>();
        for(int dx=-1;dx<=1;dx++)for(int dy=-1;dy<=1;dy++)for(int dz=-1;dz<=1;dz++)for(int r=-1;r<=1;r++)
        {
            List<Solid> bucket;
            if(!index.TryGetValue(CellKey(owner,planes.Count,px+dx,py+dy,pz+dz,dd+r),out bucket)) continue;
            // A solid can appear in several neighbouring buckets; the set yields it once.
            foreach(Solid s in bucket) if(found.Add(s)) yield return s;
        }
    }
    /// <summary>
    /// Escapes backslash and double quote, the only two escapes the Lexer undoes.
    /// </summary>
    static string Quote(string text) { return "\""+text.Replace("\\","\\\\").Replace("\"","\\\"")+"\""; }
    /// <summary>
    /// Expects {"axis": four numbers, "scale": positive finite}. G17 keeps full double precision,
    /// e.g. axis [1,0,0,0] with scale 0.25 gives "[1 0 0 0] 0.25".
    /// </summary>
    static string Axis(object value)
    {
        var o=Obj(value); double[] a=Vector(o["axis"]); if(a.Length!=4) throw new IOException("Axe de texture invalide.");
        double scale=Convert.ToDouble(o["scale"], CultureInfo.InvariantCulture); if(!(scale>0) || double.IsInfinity(scale)) throw new IOException("Échelle de texture invalide.");
        return "["+string.Join(" ", a.Select(x=>x.ToString("G17",CultureInfo.InvariantCulture)))+"] "+scale.ToString("G17",CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Replaces only the existing value token, quotes included; a missing key throws rather than
    /// adding one.
    /// </summary>
    static void Change(List<Edit> edits, Node side, string key, string value)
    {
        Property p=side.Get(key); if(p==null) throw new IOException("Face sans "+key+". Aucun remplacement supposé."); edits.Add(new Edit{Start=p.Value.Start,End=p.Value.End,Text=Quote(value)});
    }
    public static string Apply(string text, string manifestJson)
    {
        LastReport=""; LastQuarantined="";
        LastRestored=LastExcluded=LastRestoredFaces=0; LastMatched=false;
        // Raises the serializer's default maximum JSON length to 16777216 characters.
        var serializer=new JavaScriptSerializer{MaxJsonLength=16777216};
        var m=Obj(serializer.DeserializeObject(manifestJson));
        if(Convert.ToInt32(m["schema"], CultureInfo.InvariantCulture)!=1) throw new IOException("Version de preuve de brushes inconnue.");
        string expected=Field(m, "domain_geometry_fingerprint_sha256"); if(string.IsNullOrEmpty(expected)) throw new IOException("Empreinte géométrique absente du manifeste.");
        Node root=Parse(text); List<Solid> solids=Solids(root); string actual=Fingerprint(solids);
        // On a mismatch nothing throws: the text is returned unchanged, LastMatched stays false,
        // and the report shows the actual fingerprint.
        if(!string.Equals(expected,actual,StringComparison.OrdinalIgnoreCase)) { LastReport="Réparation de brushes à provenance vérifiée : non appliquée (géométrie différente du document audité).\r\nEmpreinte : "+actual+"\r\n"; return text; }
        LastMatched=true;
        double nt=Convert.ToDouble(m["plane_normal_tolerance"], CultureInfo.InvariantCulture), dt=Convert.ToDouble(m["plane_distance_tolerance"], CultureInfo.InvariantCulture);
        if(nt>.0001 || dt>.05 || nt<=0 || dt<=0) throw new IOException("Tolérance de preuve excessive.");
        List<Edit> edits=new List<Edit>(); HashSet<Solid> excluded=new HashSet<Solid>(), used=new HashSet<Solid>(); StringBuilder report=new StringBuilder();
        var planeIndex=PlaneIndex(solids);
        // Edits are only collected here and applied after the loop, so any throw leaves the text
        // unwritten.
        foreach(object item in Array(m["actions"]))
        {
            var a=Obj(item); var target=Array(a["domain_planes"]).Select(Vector).ToList();
            // ContainsKey means an action-level key overrides the manifest-level one even when its
            // value is null.
            string requiredClass=a.ContainsKey("require_owner_class") ? Field(a, "require_owner_class") : Field(m, "require_owner_class");
            string allMaterial=a.ContainsKey("require_all_current_material") ? Field(a, "require_all_current_material") : Field(m, "require_all_current_material");
            // Compared as an exact set against the solid's distinct normalized materials, in
            // sorted order.
            List<string> requiredSet=a.ContainsKey("require_current_material_set") ? Array(a["require_current_material_set"]).Select(v=>Normalized((string)v)).OrderBy(v=>v, StringComparer.Ordinal).ToList() : null;
            if(string.IsNullOrEmpty(requiredClass)) throw new IOException("Classe de brush non qualifiée par la preuve.");
            var candidates=Candidates(planeIndex,Normalized(requiredClass),target).Where(c=>(allMaterial==null || c.Sides.All(side=>Normalized(side.Value("material"))==Normalized(allMaterial))) && (requiredSet==null || c.Sides.Select(side=>Normalized(side.Value("material"))).Distinct().OrderBy(v=>v, StringComparer.Ordinal).SequenceEqual(requiredSet)) && SameSolid(c,target,nt,dt)).ToList();
            // Requires exactly one candidate, and the used set stops two actions from claiming the
            // same solid.
            if(candidates.Count!=1 || used.Contains(candidates[0])) throw new IOException("La géométrie d'une preuve de brush n'est pas unique. Aucun résultat partiel écrit.");
            Solid s=candidates[0]; used.Add(s); string action=Field(a,"action");
            if(action=="exclude_inactive_orphan_tool_brush") { excluded.Add(s); LastExcluded++; }
            else if(action=="restore_original_face_materials")
            {
                // When true, a subset of faces may be listed, but each must give
                // require_current_material; otherwise every face must be listed.
                bool onlyListed=a.ContainsKey("restore_only_listed_sides") && Convert.ToBoolean(a["restore_only_listed_sides"], CultureInfo.InvariantCulture);
                var sides=Array(a["sides"]);
                if(sides.Count==0 || sides.Count>s.Sides.Count || (!onlyListed && sides.Count!=s.Sides.Count)) throw new IOException("Nombre de faces restaurées incohérent.");
                var paired=new HashSet<int>();
                foreach(object so in sides)
                {
                    var f=Obj(so); double[] p=Vector(f["domain_plane"]); int index=-1;
                    for(int i=0;i<s.Planes.Count;i++) if(!paired.Contains(i) && Same(p,s.Planes[i],nt,dt)) {index=i;break;}
                    if(index<0) throw new IOException("Face originale non retrouvée.");
                    paired.Add(index); Node side=s.Sides[index];
                    string material=Field(f,"material"), require=Field(f,"require_current_material");
                    if((onlyListed && string.IsNullOrEmpty(require)) || (require!=null && Normalized(side.Value("material"))!=Normalized(require))) throw new IOException("Le matériau actuel d'une face ne correspond pas à sa preuve.");
                    if(string.IsNullOrEmpty(material) || material.Contains("\n") || material.Contains("\r")) throw new IOException("Matériau de preuve invalide.");
                    // Three value edits are made per face: material, uaxis and vaxis.
                    Change(edits,side,"material",material); Change(edits,side,"uaxis",Axis(f["uaxis"])); Change(edits,side,"vaxis",Axis(f["vaxis"])); LastRestoredFaces++;
                }
                LastRestored++;
            }
            else throw new IOException("Action de provenance inconnue.");
            // Owner is non-null here because ownerless solids never enter the index.
            report.Append("Brush ").Append(s.Node.Value("id")).Append(" / entité ").Append(s.Owner.Value("id")).Append(" : ").Append(action).Append("\r\n");
        }
        var quarantined=new HashSet<Node>();
        foreach(Solid s in excluded)
        {
            // If every solid of an owner is excluded, the whole owner block is removed; otherwise
            // only the solid's own block. Example: an entity with two solids, both excluded, is
            // removed once, and the second pass adds nothing because quarantined already holds it.
            Node owner=s.Owner; var entitySolids=solids.Where(x=>x.Owner==owner).ToList(); Node chosen=entitySolids.All(x=>excluded.Contains(x))?owner:s.Node;
            if(!ReferenceEquals(chosen,owner) || quarantined.Add(owner)) { edits.Add(new Edit{Start=chosen.Start,End=chosen.End,Text=""}); LastQuarantined += text.Substring(chosen.Start,chosen.End-chosen.Start)+"\r\n"; }
        }
        // Sorting by start offset lets the splice copy the text in one forward pass; overlapping
        // ranges cannot both be applied, so they throw.
        edits.Sort((a,b)=>a.Start.CompareTo(b.Start));
        for(int i=1;i<edits.Count;i++) if(edits[i].Start<edits[i-1].End) throw new IOException("Modifications de brushes superposées.");
        // Copies the unchanged text between edits, then each replacement, then the tail after the
        // last edit.
        StringBuilder output=new StringBuilder(text.Length); int at=0;
        foreach(Edit e in edits) { output.Append(text, at, e.Start-at); output.Append(e.Text); at=e.End; }
        output.Append(text, at, text.Length-at);
        string final=output.ToString();
        // Reparsing checks that the output is still valid and that exactly the excluded solids are
        // gone.
        List<Solid> check=Solids(Parse(final));
        if(check.Count!=solids.Count-LastExcluded) throw new IOException("Le contrôle du nombre de brushes corrigés a échoué.");
        LastReport="Réparation limitée aux preuves des BSP sources, géométrie complète reconnue.\r\nVolumes outils orphelins inactifs exclus de la copie : "+LastExcluded+"\r\nBrushes conservés avec matériaux/UV d'origine restaurés : "+LastRestored+"\r\nFaces avec matériaux/UV d'origine rétablis : "+LastRestoredFaces+"\r\nLes volumes sans preuve complète sont conservés. Aucun classname ni éclairage n'est inventé.\r\nSource VMF inchangée.\r\n"+report;
        return final;
    }

    sealed class Lexer
    {
        string text; int at;
        public Lexer(string value) { text=value; }
        public Token Next()
        {
            while(at<text.Length)
            {
                if(char.IsWhiteSpace(text[at])) { at++; continue; }
                if(at+1<text.Length && text[at]=='/' && text[at+1]=='/') { at+=2; while(at<text.Length&&text[at]!='\n') at++; continue; }
                if(at+1<text.Length && text[at]=='/' && text[at+1]=='*') { int e=text.IndexOf("*/",at+2,StringComparison.Ordinal); if(e<0) throw new IOException("Commentaire VMF incomplet."); at=e+2; continue; }
                break;
            }
            if(at==text.Length) return null;
            Token token=new Token { Start=at };
            char c=text[at++];
            if(c=='{' || c=='}') { token.Text=c.ToString(); token.Brace=true; token.End=at; return token; }
            if(c=='"')
            {
                var sb=new StringBuilder(); bool closed=false;
                while(at<text.Length)
                {
                    char x=text[at++];
                    if(x=='"') {closed=true;break;}
                    // Only \\ and \" are unescaped; any other backslash is kept as is.
                    if(x=='\\' && at<text.Length && (text[at]=='\\' || text[at]=='"')) x=text[at++];
                    sb.Append(x);
                }
                if(!closed) throw new IOException("Chaîne VMF incomplète.");
                token.Text=sb.ToString();
            }
            else
            {
                // A bare word runs until whitespace or a brace; quotes inside it are not special.
                int s=at-1; while(at<text.Length&&!char.IsWhiteSpace(text[at])&&text[at]!='{'&&text[at]!='}') at++;
                token.Text=text.Substring(s,at-s);
            }
            token.End=at; return token;
        }
    }
}
