/*
 * Temporarily adds six faces that form an axis-aligned box around the given bounds to a BSP file
 * so an external lighting pass (RAD) can run, then removes them. Apply validates the bounds and
 * the file, saves the original geometry lumps in a Snapshot, and appends six planes, eight
 * vertices, 24 edges, 24 surfedges and six faces. Restore must then be called with that Snapshot.
 * It writes every geometry lump back byte for byte and trims the six faces from lumps 7 and 58.
 * SaveSnapshot and LoadSnapshot carry the Snapshot between the two calls.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

public static class SkyLightingHelper {
	public static string LastReport = "";
	/// <summary>
	/// Holds what Restore needs: the original face bytes and count, plus the raw bytes and
	/// directory version of each Geometry lump.
	/// </summary>
	public sealed class Snapshot {
		public int OriginalFaceCount; public int SkyTexInfo; public byte[] OriginalFaces; public double[] Min; public double[] Max;
		public Dictionary<int, byte[]> OriginalLumps = new Dictionary<int, byte[]>();
		public Dictionary<int, int> OriginalVersions = new Dictionary<int, int>();
	}
	/// <summary>
	/// Apply extends lumps 1, 3, 12, 13 and 14. It does not alter lumps 30 and 31, but Restore
	/// still writes all seven back verbatim.
	/// </summary>
	static readonly int[] Geometry = { 1, 3, 12, 13, 14, 30, 31 };
	static int I(byte[] b, int p) { return BitConverter.ToInt32(b, p); }
	static void PutI(byte[] b, int p, int v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, p, 4); }
	static void PutF(byte[] b, int p, float v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, p, 4); }
	/// <summary>
	/// The checked cast throws OverflowException outside 0–65535, for example for index 65536.
	/// </summary>
	static void PutH(byte[] b, int p, int v) { Buffer.BlockCopy(BitConverter.GetBytes(checked((ushort)v)), 0, b, p, 2); }
	static byte[] Read(string path) {
		byte[] b = File.ReadAllBytes(path);
		if (b.Length < 1036 || Encoding.ASCII.GetString(b, 0, 4) != "VBSP") throw new IOException("BSP privé invalide pour le ciel temporaire.");
		return b;
	}
	static byte[] Lump(byte[] b, int n) {
		// The directory entry for lump n sits at 8+16n, so lump 7's entry is at 120. It holds
		// offset, length, version and a fourth int that must be 0; a negative or overrunning range
		// also throws.
		int e = 8 + 16 * n; int o = I(b, e), l = I(b, e + 4);
		if (o < 0 || l < 0 || (long)o + l > b.Length || I(b, e + 12) != 0) throw new IOException("Lump incompatible avec le ciel temporaire : " + n);
		var r = new byte[l]; Buffer.BlockCopy(b, o, r, 0, l); return r;
	}
	static byte[] Join(byte[] a, byte[] b) { var r = new byte[checked(a.Length + b.Length)]; Buffer.BlockCopy(a, 0, r, 0, a.Length); Buffer.BlockCopy(b, 0, r, a.Length, b.Length); return r; }
	static string Hash(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
	/// <summary>
	/// Keeps the whole existing file and appends each updated lump at the end in ascending lump
	/// order, 4-byte aligned, then points its directory entry at the new copy. The old data stays
	/// unreferenced, so the file grows with each call.
	/// </summary>
	static void Append(string path, byte[] before, Dictionary<int, byte[]> updates, Dictionary<int, int> versions) {
		using (var ms = new MemoryStream()) {
			ms.Write(before, 0, before.Length);
			foreach (int lump in updates.Keys.OrderBy(x => x)) {
				while ((ms.Position & 3) != 0) ms.WriteByte(0);
				int off = checked((int)ms.Position); var data = updates[lump]; ms.Write(data, 0, data.Length);
				long old = ms.Position;
				// After the entry is patched, the stream returns to the end so the next lump
				// appends.
				ms.Position = 8 + 16 * lump; using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) { w.Write(off); w.Write(data.Length); w.Write(versions[lump]); w.Write(0); w.Flush(); }
				ms.Position = old;
			}
			var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "_ma_sky_" + Guid.NewGuid().ToString("N") + ".bsp");
			try {
				// Flush(true) pushes the data to disk before File.Replace swaps the file in.
				using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { ms.Position=0; ms.CopyTo(fs); fs.Flush(true); }
				File.Replace(tmp, path, null);
			} finally { if (File.Exists(tmp)) File.Delete(tmp); }
		}
	}
	public static Snapshot Apply(string path, double[] min, double[] max) {
		if (min == null || max == null || min.Length != 3 || max.Length != 3) throw new IOException("Bornes du ciel temporaire absentes.");
		double diagSq = 0;
		for (int i = 0; i < 3; i++) {
			if (double.IsNaN(min[i]) || double.IsInfinity(min[i]) || double.IsNaN(max[i]) || double.IsInfinity(max[i]) || min[i] >= max[i] || Math.Abs(min[i]) > 100000 || Math.Abs(max[i]) > 100000) throw new IOException("Bornes du ciel temporaire invalides.");
			double dx = max[i]-min[i]; diagSq += dx*dx;
		}
		// The box diagonal must stay under 56000. A 30000-unit cube gives about 51962 and passes;
		// a 40000-unit cube gives about 69282 and is rejected.
		if (Math.Sqrt(diagSq) >= 56000) throw new IOException("Le ciel temporaire dépasse la distance de traçage RAD.");
		var b = Read(path); var faces = Lump(b, 7); var models = Lump(b, 14); var texes = Lump(b, 6);
		// Requires 56-byte face records and a single 48-byte model whose int at 40 is 0 and whose
		// int at 44 equals the face count. The model must therefore span every face from index 0.
		if ((faces.Length % 56) != 0 || models.Length != 48 || I(models, 40) != 0 || I(models, 44) != faces.Length/56) throw new IOException("Le ciel temporaire exige un unique modèle monde couvrant toutes les faces.");
		int sky = -1;
		// Texinfo records are 72 bytes with a flags int at 64. The first record with bit 0x4 set
		// and bit 0x80 clear is used.
		for (int i = 0; i + 72 <= texes.Length; i += 72) {
			int flags = I(texes, i + 64);
			if ((flags & 0x4) != 0 && (flags & 0x80) == 0) { sky = i/72; break; }
		}
		if (sky < 0 || sky > 32767) throw new IOException("Aucun texinfo SKY réutilisable.");
		var s = new Snapshot { OriginalFaceCount = faces.Length/56, OriginalFaces = faces, SkyTexInfo = sky, Min = (double[])min.Clone(), Max = (double[])max.Clone() };
		// The version is the third int of each directory entry.
		foreach (int l in Geometry) { s.OriginalLumps[l] = Lump(b, l); s.OriginalVersions[l] = I(b, 16 + 16*l); }
		// Base indices come from the record sizes: 20 bytes per plane, 12 per vertex and 4 per
		// edge or surfedge. New indices continue from them, and plane and vertex indices must fit
		// in 16 bits.
		int basePl = s.OriginalLumps[1].Length/20, baseV = s.OriginalLumps[3].Length/12, baseE = s.OriginalLumps[12].Length/4, baseS = s.OriginalLumps[13].Length/4;
		if (s.OriginalLumps[1].Length % 20 != 0 || s.OriginalLumps[3].Length % 12 != 0 || s.OriginalLumps[12].Length % 4 != 0 || s.OriginalLumps[13].Length % 4 != 0 || basePl + 6 > 65535 || baseV + 8 > 65535) throw new IOException("Limite d'indices du ciel temporaire.");
		// Corners 0–3 lie on min z and corners 4–7 on max z.
		double[][] p = {
			new[]{min[0],min[1],min[2]}, new[]{max[0],min[1],min[2]}, new[]{max[0],max[1],min[2]}, new[]{min[0],max[1],min[2]},
			new[]{min[0],min[1],max[2]}, new[]{max[0],min[1],max[2]}, new[]{max[0],max[1],max[2]}, new[]{min[0],max[1],max[2]}};
		// The rows are ordered bottom, top, min-x, max-x, min-y, max-y, matching the planes below.
		int[][] faceVerts = { new[]{0,1,2,3}, new[]{4,7,6,5}, new[]{0,3,7,4}, new[]{1,5,6,2}, new[]{0,4,5,1}, new[]{3,2,6,7} };
		// Every normal points into the box, and the distance equals normal·point. For example, the
		// top plane uses normal (0,0,-1) with distance -max[2].
		float[][] planes = { new float[]{0,0,1,(float)min[2]}, new float[]{0,0,-1,(float)-max[2]}, new float[]{1,0,0,(float)min[0]}, new float[]{-1,0,0,(float)-max[0]}, new float[]{0,1,0,(float)min[1]}, new float[]{0,-1,0,(float)-max[1]} };
		var vb=new byte[96]; var pb=new byte[120]; var eb=new byte[96]; var sb=new byte[96]; var fb=new byte[336];
		for (int i=0;i<8;i++) for (int c=0;c<3;c++) PutF(vb,i*12+c*4,(float)p[i][c]);
		for(int f=0;f<6;f++){
			// The int at +16 is 2 for z planes, 0 for x planes and 1 for y planes.
			for(int c=0;c<4;c++)PutF(pb,f*20+c*4,planes[f][c]); PutI(pb,f*20+16,f<2?2:(f<4?0:1));
			// Edge e of face f gets index f*4+e and joins corner e to corner (e+1)%4. The surfedge
			// in the same slot references that edge with a positive sign.
			for(int e=0;e<4;e++){int ed=(f*4+e)*4;PutH(eb,ed,baseV+faceVerts[f][e]);PutH(eb,ed+2,baseV+faceVerts[f][(e+1)%4]); PutI(sb,ed,baseE+f*4+e);}
			// Bytes 16–23 of each record are initialised here, and Restore later tolerates changes
			// in exactly that range.
			int o=f*56; PutH(fb,o,basePl+f); fb[o+2]=0; fb[o+3]=1; PutI(fb,o+4,baseS+f*4); PutH(fb,o+8,4); PutH(fb,o+10,sky); PutH(fb,o+12,65535); PutH(fb,o+14,65535); for(int i=0;i<4;i++)fb[o+16+i]=255; PutI(fb,o+20,-1); PutI(fb,o+44,-1);
			// The float at +24 is the side's area. With min (0,0,0) and max (10,20,30), the z
			// sides give 200, the x sides 600 and the y sides 300.
			int a=f<2?0:(f<4?1:0), d=f<2?1:2; PutF(fb,o+24,(float)((max[a]-min[a])*(max[d]-min[d])));
		}
		// The faces are appended after the originals, so the model keeps start 0 and its count
		// grows by six.
		var newModels=(byte[])models.Clone(); PutI(newModels,44,s.OriginalFaceCount+6);
		var updates = new Dictionary<int,byte[]> { {1,Join(s.OriginalLumps[1],pb)}, {3,Join(s.OriginalLumps[3],vb)}, {7,Join(faces,fb)}, {12,Join(s.OriginalLumps[12],eb)}, {13,Join(s.OriginalLumps[13],sb)}, {14,newModels} };
		var versions=new Dictionary<int,int>(); foreach(int l in updates.Keys)versions[l]=I(b,16+16*l);
		Append(path,b,updates,versions);
		// Assignment resets LastReport here; Restore appends to it.
		LastReport="Ciel temporaire pour le calcul d'éclairage : 6 faces SKY, 8 sommets, 24 arêtes et 6 plans. Aucun brush, volume de collision, node ou leaf ajouté. Bornes déclarées : "+string.Join(" ",min)+" / "+string.Join(" ",max)+". Les faces temporaires doivent être retirées immédiatement après RAD.\r\n";
		return s;
	}
	public static void Restore(string path,Snapshot s){
		// Starts from the current file, so lumps written by the lighting pass and not listed below
		// are kept.
		var cur=Read(path); var updates=new Dictionary<int,byte[]>(); var versions=new Dictionary<int,int>();
		foreach(int l in Geometry){updates[l]=s.OriginalLumps[l]; versions[l]=s.OriginalVersions[l];}
		// Each non-empty lump here must hold exactly the original count plus six records, and the
		// first OriginalFaceCount are kept. Both lumps are compared with the lump-7 snapshot, and
		// only bytes 16–23 of a record may differ.
		foreach(int lump in new[]{7,58}){
			var f=Lump(cur,lump); if(f.Length==0)continue;
			if(f.Length!=(s.OriginalFaceCount+6)*56)throw new IOException("Nombre de faces inattendu après le calcul du ciel temporaire : "+lump);
			var trimmed=new byte[s.OriginalFaceCount*56]; Buffer.BlockCopy(f,0,trimmed,0,trimmed.Length);
			for(int i=0;i<trimmed.Length;i++) if((i%56)<16||(i%56)>=24) if(trimmed[i]!=s.OriginalFaces[i]) throw new IOException("Géométrie de face modifiée hors des champs d'éclairage : "+lump+"/"+i);
			updates[lump]=trimmed; versions[lump]=I(cur,16+16*lump);
		}
		Append(path,cur,updates,versions);
		// Re-reads the written file and confirms each Geometry lump matches the snapshot.
		var final=Read(path); foreach(int l in Geometry) if(!Lump(final,l).SequenceEqual(s.OriginalLumps[l])) throw new IOException("Restauration du ciel temporaire incomplète : "+l);
		LastReport += "Après RAD : les six faces temporaires et leurs références géométriques sont retirées. Plans, sommets, arêtes, surfedges et modèle monde restaurés octet pour octet. Les faces d'origine ne changent que dans leurs champs d'éclairage (styles/offsets). Aucun ciel artificiel n'est livré dans la géométrie.\r\n";
	}
	/// <summary>
	/// CreateNew refuses to overwrite an existing file. The layout is a tag, count, texinfo,
	/// bounds, length-prefixed faces, then number, version, length and bytes for each Geometry
	/// lump.
	/// </summary>
	public static void SaveSnapshot(string path,Snapshot s){ using(var fs=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read))using(var w=new BinaryWriter(fs)){
		w.Write("MAS_SKY_V1"); w.Write(s.OriginalFaceCount);w.Write(s.SkyTexInfo); for(int i=0;i<3;i++)w.Write(s.Min[i]); for(int i=0;i<3;i++)w.Write(s.Max[i]);
		w.Write(s.OriginalFaces.Length);w.Write(s.OriginalFaces); w.Write(Geometry.Length); foreach(int l in Geometry){w.Write(l);w.Write(s.OriginalVersions[l]);w.Write(s.OriginalLumps[l].Length);w.Write(s.OriginalLumps[l]);}
	}}
	public static Snapshot LoadSnapshot(string path){ using(var r=new BinaryReader(File.OpenRead(path))){
		if(r.ReadString()!="MAS_SKY_V1")throw new IOException("Snapshot du ciel temporaire incompatible."); var s=new Snapshot();s.OriginalFaceCount=r.ReadInt32();s.SkyTexInfo=r.ReadInt32();s.Min=new double[3];s.Max=new double[3];for(int i=0;i<3;i++)s.Min[i]=r.ReadDouble();for(int i=0;i<3;i++)s.Max[i]=r.ReadDouble();
		// The face length must equal count×56 and stay within 128 MiB. A short read throws
		// EndOfStreamException.
		int n=r.ReadInt32(); if(n!=s.OriginalFaceCount*56||n<0||n>128*1024*1024)throw new IOException("Snapshot faces invalide."); s.OriginalFaces=r.ReadBytes(n); if(s.OriginalFaces.Length!=n)throw new EndOfStreamException();
		int c=r.ReadInt32(); if(c!=Geometry.Length)throw new IOException("Snapshot géométrie invalide.");
		// The count was already matched and duplicate or unknown lump numbers throw, so every
		// Geometry lump ends up present exactly once.
		for(int i=0;i<c;i++){int l=r.ReadInt32();int v=r.ReadInt32();int len=r.ReadInt32();if(!Geometry.Contains(l)||len<0||len>128*1024*1024||s.OriginalLumps.ContainsKey(l))throw new IOException("Snapshot lump invalide.");var b=r.ReadBytes(len);if(b.Length!=len)throw new EndOfStreamException();s.OriginalLumps[l]=b;s.OriginalVersions[l]=v;}
		return s;
	}}
}
