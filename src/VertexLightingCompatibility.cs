/*
 * Reads the static-prop game lump of a compiled Source BSP and checks the .vhv vertex-lighting
 * files in a staging folder against it. ReadProps walks the game-lump directory to the sprp entry,
 * builds its model-name table and returns one Prop per entry in lump order, decoding flags for
 * only one entry layout. Validate maps each sp_N or sp_hdr_N file to prop N, checks its header and
 * mesh table, and compares its checksum with the one in the staged MDL. It then checks coverage
 * for each group and leaves all results in the static Last* fields, which every Validate call
 * resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
public static class VertexLightingCompatibility
{
  public static List<string> LastErrors=new List<string>();public static List<string> LastWarnings=new List<string>();public static string LastReport="";public static int LastFiles,LastModels;
  /// <summary>Lit les props statiques embarqués dans le BSP compilé, dans l'ordre du lump sprp.</summary>
  private sealed class Prop{public string Model;public uint Flags;public float[] Transform;}
  /// <summary>
  /// knownFlags becomes true only for an sprp lump of version 10 with 72-byte entries; otherwise
  /// every Prop.Flags stays 0. An empty game lump, a missing sprp entry or zero props yields an
  /// empty list.
  /// </summary>
  private static List<Prop> ReadProps(string bsp,out bool knownFlags)
  {
    knownFlags=false;var result=new List<Prop>();
    using(FileStream fs=File.OpenRead(bsp))using(BinaryReader r=new BinaryReader(fs))
    {
      // Le dictionnaire des game lumps est dans l'en-tête Source (offset 568).
      fs.Position=568;int off=r.ReadInt32(),len=r.ReadInt32();int ver=r.ReadInt32();int compressed=r.ReadInt32();
      if(compressed!=0)throw new IOException("Contrôle VHV : GAME_LUMP compressé inconnu.");
      if(len==0)return result;
      fs.Position=off;int count=r.ReadInt32();if(count<0||count>256)throw new IOException("Contrôle VHV : GAME_LUMP invalide.");
      for(int i=0;i<count;i++)
      {
        // Directory entries are 16 bytes each after the 4-byte count; the long multiply keeps the
        // offset arithmetic out of int range.
        fs.Position=off+4+i*16L;uint id=r.ReadUInt32();ushort flags=r.ReadUInt16();ushort lver=r.ReadUInt16();int lo=r.ReadInt32(),ll=r.ReadInt32();
        if(id!=0x73707270u)continue;// 'sprp'
        // The lump must lie inside the file and hold at least 12 bytes, which covers its three
        // int32 counts.
        if((flags&1)!=0 || lo<0 || ll<12 || lo+(long)ll>fs.Length)throw new IOException("Contrôle VHV : sprp invalide.");
        fs.Position=lo;int dict=r.ReadInt32();if(dict<0||dict>65535)throw new IOException("Contrôle VHV : dictionnaire invalide.");
        // Each name is a fixed 128-byte ASCII slot cut at the first NUL, then normalised to
        // forward slashes and lower case so it can be joined to the staging root later.
        var names=new string[dict];for(int k=0;k<dict;k++){byte[] b=r.ReadBytes(128);if(b.Length!=128)throw new IOException("Contrôle VHV : nom MDL incomplet.");int zero=Array.IndexOf(b,(byte)0);names[k]=Encoding.ASCII.GetString(b,0,zero>=0?zero:128).Replace('\\','/').ToLowerInvariant();}
        int leaves=r.ReadInt32();if(leaves<0||leaves>65535)throw new IOException("Contrôle VHV : leaves invalides.");
        // The leaf list is skipped at 2 bytes per entry.
        fs.Seek(leaves*2L,SeekOrigin.Current);int propCount=r.ReadInt32();if(propCount<0||propCount>65535)throw new IOException("Contrôle VHV : nombre de props invalide.");
        // The entry size is derived from the bytes left. For example, 720 bytes for 10 props gives
        // 72-byte entries, while 725 bytes leaves a remainder and is rejected.
        long start=fs.Position,end=lo+(long)ll;long rest=end-start;if(propCount==0)return result;if(rest<0||rest%propCount!=0)throw new IOException("Contrôle VHV : entrées sprp incohérentes.");
        int size=(int)(rest/propCount);if(size<56||size>100)throw new IOException("Contrôle VHV : format sprp inconnu.");
        // Champs lus : origine, angles, nom:ushort ; seule l'entrée v10 de 72 octets a ses flags:uint
        // interprétés (offset 64). Les autres versions restent lues, sans flags.
        knownFlags=(lver==10 && size==72);
        for(int k=0;k<propCount;k++)
        {
          // Each entry is located from its computed start, so any bytes after the fields read are
          // skipped whatever the size.
          fs.Position=start+(long)k*size;
          float[] t=new float[6];for(int j=0;j<6;j++)t[j]=r.ReadSingle();
          int model=r.ReadUInt16();
          if(model>=names.Length)throw new IOException("Contrôle VHV : index MDL invalide.");
          uint propFlags=0;
          if(knownFlags)
          {
            fs.Position=start+(long)k*size+64;
            propFlags=r.ReadUInt32();
          }
          result.Add(new Prop{Model=names[model],Flags=propFlags,Transform=t});
        }
        // Only the first sprp entry is parsed; the method returns right after it.
        return result;
      }
    }
    return result;
  }
  /// <summary>Retourne origine et angles des props utilisant le MDL demandé.</summary>
  public static List<float[]> GetModelTransforms(string bsp,string model)
  {
    // Names are stored lower-cased with forward slashes, so model must use forward slashes; case
    // is ignored.
    bool flags;return ReadProps(bsp,out flags).Where(p=>p.Model.Equals(model,StringComparison.OrdinalIgnoreCase)).Select(p=>p.Transform).ToList();
  }
  /// <summary>Retourne les octets bruts du lump sprp du BSP.</summary>
  public static byte[] ReadSprpBytes(string bsp)
  {
    using(FileStream fs=File.OpenRead(bsp))using(BinaryReader r=new BinaryReader(fs))
    {
      // Uses the same directory walk as ReadProps but without its compression or layout checks,
      // and returns the whole lump, dictionary and leaves included.
      fs.Position=568;int off=r.ReadInt32(),len=r.ReadInt32();
      if(len==0)return new byte[0];
      fs.Position=off;int count=r.ReadInt32();if(count<0 || count>256)throw new IOException("Répertoire des props invalide.");
      for(int i=0;i<count;i++)
      {
        fs.Position=off+4+i*16;uint id=r.ReadUInt32();int flags=r.ReadUInt16();r.ReadUInt16();int lo=r.ReadInt32(),ll=r.ReadInt32();
        if(id!=0x73707270u)continue;
        if((flags&1)!=0 || lo<0 || ll<0 || lo+(long)ll>fs.Length)throw new IOException("Données de props incompatibles.");
        fs.Position=lo;byte[] data=r.ReadBytes(ll);if(data.Length!=ll)throw new IOException("Données de props incomplètes.");
        return data;
      }
    }
    return new byte[0];
  }

  /// <summary>Contrôle les VHV, leur source MDL, leurs données de sommets et la couverture obligatoire des props.</summary>
  public static void Validate(string bsp,string stagingRoot)
  {
    LastErrors=new List<string>();LastWarnings=new List<string>();LastFiles=0;LastModels=0;
    bool knownFlags;var props=ReadProps(bsp,out knownFlags);
    if(!knownFlags && props.Count>0)LastWarnings.Add("Flags de ce format sprp non interprétés : couverture VHV non certifiée, checksums MDL toujours contrôlés.");
    // Caches one checksum per model path so each MDL is opened once; its size becomes LastModels.
    var checksums=new Dictionary<string,uint>(StringComparer.OrdinalIgnoreCase);
    var ldr=new HashSet<int>();var hdr=new HashSet<int>();
    // The trailing separator lets Substring yield a root-relative path, and stops the StartsWith
    // check from matching a sibling folder that shares the prefix.
    string full=Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
    foreach(string file in Directory.GetFiles(stagingRoot,"*.vhv",SearchOption.AllDirectories))
    {
      string rel=Path.GetFullPath(file).Substring(full.Length).Replace('\\','/');
      // rel keeps any subfolders and the pattern allows none, so only files directly in the root
      // match. For example, "sp_hdr_12.vhv" goes to the HDR group with index 12.
      Match m=Regex.Match(rel,@"^sp_(hdr_)?(\d+)\.vhv$",RegexOptions.IgnoreCase);
      if(!m.Success){LastWarnings.Add("Fichier VHV sans index Source reconnu : "+rel);continue;}
      int index;if(!int.TryParse(m.Groups[2].Value,out index)||index<0||index>=props.Count){LastErrors.Add(rel+" : index de prop hors BSP.");continue;}
      (m.Groups[1].Success?hdr:ldr).Add(index);var p=props[index];
      try
      {
        uint checksum;
        using(FileStream f=File.OpenRead(file))using(BinaryReader r=new BinaryReader(f))
        {
          if(f.Length<40)throw new IOException("en-tête incomplet");
          uint ver=r.ReadUInt32();checksum=r.ReadUInt32();uint vertexFlags=r.ReadUInt32();
          uint vertexSize=r.ReadUInt32(),total=r.ReadUInt32(),meshes=r.ReadUInt32();
          // Other layouts skip the mesh checks but still reach the checksum comparison.
          if(ver!=2||vertexFlags!=4||vertexSize!=4){LastWarnings.Add(rel+" : format VHV non reconnu, checksum seul contrôlé.");}
          else
          {
            // ulong arithmetic keeps a huge mesh count from overflowing the bound.
            if(40UL+meshes*28UL>(ulong)f.Length)throw new IOException("table des meshes hors limites");
            // Each 28-byte mesh record gives a colour count and offset, and its colours at 4 bytes
            // each must fit in the file. Two meshes of 100 and 50 colours require total to be 150.
            long sum=0;for(uint j=0;j<meshes;j++){f.Position=40+j*28L;r.ReadUInt32();uint c=r.ReadUInt32(),pos=r.ReadUInt32();if(pos+c*4UL>(ulong)f.Length)throw new IOException("couleurs de sommets hors limites");sum+=c;}
            if(sum!=(long)total)throw new IOException("nombre de sommets incohérent");
          }
        }
        uint modelChecksum;
        if(!checksums.TryGetValue(p.Model,out modelChecksum))
        {
          string mdl=Path.GetFullPath(Path.Combine(stagingRoot,p.Model.Replace('/',Path.DirectorySeparatorChar)));
          // Rejects model names that resolve outside the staging root, for example through "..".
          if(!mdl.StartsWith(full,StringComparison.OrdinalIgnoreCase))throw new IOException("chemin MDL hors staging");
          using(FileStream f=File.OpenRead(mdl))using(BinaryReader r=new BinaryReader(f))
          {
            if(f.Length<12 || Encoding.ASCII.GetString(r.ReadBytes(4))!="IDST")throw new IOException("MDL absent ou invalide dans le pak préparé");
            int mdlVersion=r.ReadInt32();
            // Ne bloque pas : une version MDL inconnue est seulement signalée.
            if(mdlVersion<44 || mdlVersion>49)LastWarnings.Add(p.Model+" : version MDL non reconnue "+mdlVersion);
            modelChecksum=r.ReadUInt32();
          }
          // A checksum is cached only after a successful read, so a missing MDL is retried and
          // reported again for each file that uses it.
          checksums[p.Model]=modelChecksum;
        }
        if(checksum!=modelChecksum)LastErrors.Add(rel+" : checksum VHV "+checksum+" différent du MDL final "+modelChecksum+" ("+p.Model+").");
        // En format connu, les flags sont aussi vérifiés au niveau VHV.
        if(knownFlags && (p.Flags & 0x40)!=0)LastErrors.Add(rel+" : fichier présent malgré disablevertexlighting.");
        // Counts files that reached the end without an exception, including those with a checksum
        // mismatch.
        LastFiles++;
      }
      catch(Exception ex){LastErrors.Add(rel+" : "+ex.Message);}
    }
    // Couverture exigée pour chaque groupe présent (LDR, HDR).
    if(knownFlags)
    {
      var groups=new KeyValuePair<string,HashSet<int>>[]{new KeyValuePair<string,HashSet<int>>("LDR",ldr),new KeyValuePair<string,HashSet<int>>("HDR",hdr)};
      // A group is checked only if it has at least one file; every prop without flag 0x40 must
      // then appear in it. If LDR covers props 0 to 3 of five eligible ones, prop 4 is reported,
      // and an empty HDR group is not checked.
      foreach(var g in groups)if(g.Value.Count>0)for(int i=0;i<props.Count;i++)if((props[i].Flags&0x40)==0 && !g.Value.Contains(i))LastErrors.Add(g.Key+" : VHV absent pour le prop "+i+" ("+props[i].Model+").");
    }
    if(knownFlags && props.Any(p=>(p.Flags&0x40)==0) && ldr.Count+hdr.Count==0)
      LastErrors.Add("Aucun fichier VHV malgré des props autorisant l'éclairage de sommets. Le calcul RAD n'est pas certifié ; livraison refusée.");
    LastModels=checksums.Count;
    // Lines are joined with CRLF, and the errors are listed before the warnings.
    LastReport="Compatibilité éclairage de props / modèles préparés\r\n"
      +"Fichiers VHV contrôlés : "+LastFiles+"\r\n"
      +"Modèles distincts contrôlés : "+LastModels+"\r\n"
      +"Erreurs : "+LastErrors.Count+"\r\n"+string.Join("\r\n",LastErrors.ToArray())+"\r\n"
      +"Formats non reconnus / avertissements : "+LastWarnings.Count+"\r\n"+string.Join("\r\n",LastWarnings.ToArray())+"\r\n";
  }
}
