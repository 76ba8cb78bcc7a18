/*
 * Rewrites a compiled Source BSP so that faces using the listed tool materials stop drawing, while
 * geometry and collision stay untouched. It validates the header and five lump directory entries,
 * and resolves each texdata's material name through the string table. Matching texdata are pointed
 * at newly appended private names, and the nodraw bit is set on the texinfos that use them.
 * Replacement lumps are appended to a temporary copy whose directory is patched before it replaces
 * the input file. The generated VMT files are then handed to CompilerModelOverrides, and
 * LastChanged, LastPrivateMaterials and LastReport hold the figures of the latest call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Web.Script.Serialization;

public static class MapSurfaceVisibility {
 public static int LastChanged,LastPrivateMaterials;
 public static string LastReport="";
 /// <summary>
 /// Compared case-insensitively against names that have already been lowercased, with backslashes
 /// turned into slashes.
 /// </summary>
 static readonly HashSet<string> Utility=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"tools/toolstrigger","tools/toolsareaportal"};
 /// <summary>
 /// Reads a little-endian Int32, throwing IOException unless all four bytes lie inside the buffer.
 /// </summary>
 static int I(byte[] b,int p){if(p<0||p>b.Length-4)throw new IOException("Champ BSP hors limites.");return BitConverter.ToInt32(b,p);}
 /// <summary>
 /// Reads directory entry index from the 16-byte records starting at byte 8 (offset at +0, length
 /// at +4, fourCC at +12). It rejects a lump that runs past the file, whose length is not a whole
 /// number of stride-sized records (stride 0 skips that test), or whose fourCC field is nonzero.
 /// </summary>
 static void Lump(byte[] b,int index,int stride,out int offset,out int length){offset=I(b,8+index*16);length=I(b,12+index*16);if(offset<0||length<0||(long)offset+length>b.Length||(stride!=0&&length%stride!=0||I(b,20+index*16)!=0))throw new IOException("Structure BSP incompatible pour les surfaces outils.");}
 static byte[] Copy(byte[] b,int start,int count){var a=new byte[count];Buffer.BlockCopy(b,start,a,0,count);return a;}
 public static void Apply(string bsp){
  LastChanged=LastPrivateMaterials=0;
  // 1036 bytes covers the ident, the version, 64 directory entries of 16 bytes and the trailing
  // map revision.
  byte[] a=File.ReadAllBytes(bsp); if(a.Length<1036||Encoding.ASCII.GetString(a,0,4)!="VBSP")throw new IOException("BSP incomplet avant le contrôle des surfaces outils.");
  int texOff,texLen;Lump(a,6,72,out texOff,out texLen);int datOff,datLen;Lump(a,2,32,out datOff,out datLen);int strOff,strLen;Lump(a,43,0,out strOff,out strLen);int idxOff,idxLen;Lump(a,44,4,out idxOff,out idxLen);int fOff,fLen;Lump(a,7,56,out fOff,out fLen);
  // Each string-table entry is an offset into the string data; the name runs to the next NUL,
  // which must occur before the end of the lump.
  var mats=new string[idxLen/4];for(int i=0;i<mats.Length;i++){int v=I(a,idxOff+i*4);if(v<0||v>=strLen)throw new IOException("Nom de matériau BSP hors limites.");int p=v;while(p<strLen&&a[strOff+p]!=0)p++;if(p==strLen)throw new IOException("Nom de matériau BSP incomplet.");mats[i]=Encoding.UTF8.GetString(a,strOff+v,p-v).Replace('\\','/').Trim().ToLowerInvariant();}
  var newDat=Copy(a,datOff,datLen);var newTex=Copy(a,texOff,texLen);
  // map gives each matched name one new string-table index, hit holds matched texdata indices, and
  // changedTex holds the texinfo indices that reference them.
  var map=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);var files=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);var hit=new HashSet<int>();var changedTex=new HashSet<int>();
  using(var s=new MemoryStream()){using(var n=new MemoryStream()){using(var w=new BinaryWriter(n)){
   // The new string data and table start as copies of the originals, so existing offsets and
   // indices stay valid and new entries follow them.
   s.Write(a,strOff,strLen);n.Write(a,idxOff,idxLen);
   for(int i=0;i<datLen/32;i++){int m=I(a,datOff+i*32+12);if(m<0||m>=mats.Length)throw new IOException("Texdata sans matériau valide.");string name=mats[m];
    if(!Utility.Contains(name))continue;hit.Add(i);
    // New indices continue after the existing table: with 10 original entries the first matched
    // name gets 10 and the second 11, while a repeated name reuses its index.
    if(!map.TryGetValue(name,out int newIndex)){newIndex=mats.Length+map.Count;map[name]=newIndex;
     // The table entry is the current length of the string data, which is where the NUL-terminated
     // new name is about to be written.
     string internalName="mapatelier/utility_nodraw/"+name.Substring("tools/".Length)+"_v1";w.Write(checked((int)s.Position));var nb=Encoding.ASCII.GetBytes(internalName+"\0");s.Write(nb,0,nb.Length);
     string data="\"UnlitGeneric\"\n{\n\t\"$basetexture\" \""+name+"\"\n\t\"$no_draw\" \"1\"\n\t\"$no_debug_override\" \"1\"\n\t\"$translucent\" \"1\"\n\t\"$alpha\" \"0\"\n}\n// Map-only drawing role; original "+name+" and collision unchanged.\n";files["materials/"+internalName+".vmt"]=Encoding.UTF8.GetBytes(data);
    }
    // Overwrites the name index at +12 of this texdata record in the copy; array a stays unchanged
    // for the reads that follow.
    Buffer.BlockCopy(BitConverter.GetBytes(newIndex),0,newDat,i*32+12,4);}
   w.Flush();var str=s.ToArray();var idx=n.ToArray();
   // Flag 0x80 is OR-ed in only where it is absent, so LastChanged counts texinfos actually
   // altered, not all that matched.
   for(int i=0;i<texLen/72;i++){int t=I(a,texOff+i*72+68);if(t<0||t>=datLen/32)throw new IOException("Texdata BSP hors limites.");if(!hit.Contains(t))continue;changedTex.Add(i);int f=I(a,texOff+i*72+64);if((f&0x80)==0){Buffer.BlockCopy(BitConverter.GetBytes(f|0x80),0,newTex,i*72+64,4);LastChanged++;}}
   // Counts faces whose texinfo field, a 16-bit value at +10 of each 56-byte record, is in
   // changedTex.
   int faces=0;for(int i=fOff;i<fOff+fLen;i+=56)if(changedTex.Contains(BitConverter.ToInt16(a,i+10)))faces++;LastPrivateMaterials=files.Count;
   LastReport="Rendu des surfaces outils dans le BSP compilé\r\nListe explicite : "+string.Join(", ",Utility.OrderBy(x=>x,StringComparer.Ordinal))+"\r\nTexinfo flags | SURF_NODRAW (0x80) : "+LastChanged+"\r\nMatériaux privés avec $no_draw=1 (MATERIAL_VAR_NO_DRAW=4) : "+LastPrivateMaterials+"\r\nFaces utilisant ces matériaux : "+faces+"\r\nSeuls texinfo, noms texdata et ressources privées du pak changent. Volumes, plans, sommets, entités et collisions inchangés. Aucun matériau global ni matériau de modèle remplacé.\r\nLa logique d'origine des triggers n'est pas reconstruite. Les volumes outils restent identifiables dans Hammer.\r\n";
   // With no matched material the file is left as it was, and only the counters and report are
   // updated.
   if(files.Count==0)return;
   var repl=new Dictionary<int,byte[]>{{2,newDat},{6,newTex},{43,str},{44,idx}};
   string candidate=Path.Combine(Path.GetDirectoryName(bsp),"_ma_"+Guid.NewGuid().ToString("N")+".bsp");
   // The whole original file is written first, then each replacement lump is appended on a 4-byte
   // boundary and its directory offset and length are patched in place. The old lump bytes remain
   // but are no longer referenced. File.Replace moves the temporary file over the input, so the
   // finally block deletes it only when a step failed.
   try{using(var o=new FileStream(candidate,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){o.Write(a,0,a.Length);using(var bw=new BinaryWriter(o,Encoding.UTF8,true)){foreach(var item in repl){while(o.Position%4!=0)o.WriteByte(0);int off=checked((int)o.Position);o.Write(item.Value,0,item.Value.Length);long save=o.Position;o.Position=8+item.Key*16;bw.Write(off);bw.Write(item.Value.Length);bw.Flush();o.Position=save;}}o.Flush(true);}File.Replace(candidate,bsp,null);}finally{if(File.Exists(candidate))File.Delete(candidate);}
   // Reached only after the BSP has been replaced.
   CompilerModelOverrides.AddPrivateFiles(bsp,files);
 }}}}
}
