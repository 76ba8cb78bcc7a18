/*
 * Adds reconstructed light and light_spot entities, described in a JSON policy, to VMF text whose
 * geometry is qualified. Apply checks the policy's flags and counts, and skips the addition when
 * the map already holds lights. Each light's properties are validated through Numbers and Quote,
 * and one entity block per light is appended with fresh ids. A final inspection confirms that only
 * the light count rose, and LastAdded and LastReport describe the latest call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

public static class RecoveredLighting {
 public static int LastAdded;
 public static string LastReport="";
 /// <summary>
 /// Ordinal comparison, so property keys must match this casing exactly.
 /// </summary>
 static readonly HashSet<string> Allowed=new HashSet<string>(new[]{"classname","origin","angles","pitch","_light","_lightHDR","_lightscaleHDR","style","_constant_attn","_linear_attn","_quadratic_attn","_distance","_inner_cone","_cone","_exponent","_castentityshadow"},StringComparer.Ordinal);
 static Dictionary<string,object> Obj(object value){var d=value as Dictionary<string,object>;if(d==null)throw new IOException("Données de lumière invalides.");return d;}
 /// <summary>
 /// Accepts any non-string enumerable, such as the object array the serializer produces for a JSON
 /// list.
 /// </summary>
 static List<object> Array(object value){var e=value as IEnumerable;if(e==null||value is string)throw new IOException("Liste de lumières invalide.");return e.Cast<object>().ToList();}
 /// <summary>
 /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
 /// doubled again; a value a"b is written as "a\"b".
 /// </summary>
 static string Quote(string value){if(value.IndexOfAny(new[]{'\0','\r','\n'})>=0)throw new IOException("Valeur de lumière invalide.");return "\""+value.Replace("\\","\\\\").Replace("\"","\\\"")+"\"";}
 /// <summary>
 /// Splits on spaces and tabs, parses with the invariant culture and requires exactly count finite
 /// values: "0 90 0" with count 3 passes, while "1 2" or "NaN 0 0" fails, and an unparsable token
 /// throws FormatException.
 /// </summary>
 static double[] Numbers(string text,int count){var a=text.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries).Select(s=>double.Parse(s,CultureInfo.InvariantCulture)).ToArray();if(a.Length!=count||a.Any(v=>double.IsNaN(v)||double.IsInfinity(v)))throw new IOException("Valeur numérique de lumière invalide.");return a;}
 public static string Apply(string text,string json,bool domainGeometryQualified){
  LastAdded=0;LastReport="";
  if(!domainGeometryQualified){LastReport="Éclairage reconstruit non appliqué : géométrie différente du document qualifié.\r\n";return text;}
  // MaxJsonLength raises the serializer's size limit to 8 MiB of JSON text.
  var policy=Obj(new JavaScriptSerializer{MaxJsonLength=8388608}.DeserializeObject(json));
  if((string)policy["schema"]!="mapatelier-reconstructed-lights-properties-v1"||!(bool)policy["reconstructed"]||(bool)policy["original_logic_recovered"]||!(bool)policy["no_global_environment"]||!(bool)policy["no_targetnames"])throw new IOException("Politique de reconstruction des lumières incompatible.");
  var before=ProvenBrushRecovery.InspectVmf(text);
  // Any class whose name starts with light, such as light_spot or light_environment, stops the
  // addition without error, so existing lights are never duplicated.
  if(before.Classes.Any(p=>p.Key.StartsWith("light",StringComparison.OrdinalIgnoreCase)&&p.Value>0)){LastReport="Éclairage reconstruit non ajouté : le VMF contient déjà des entités de lumière. Aucune duplication ni modification de ces lumières.\r\n";return text;}
  if(before.Lights!=Convert.ToInt32(policy["expected_input_light_count"],CultureInfo.InvariantCulture))throw new IOException("Nombre initial de lumières incompatible avec la sélection qualifiée.");
  var lights=Array(policy["lights"]);
  // The second test keeps MaximumId plus the light count within int range, so each ++next below
  // stays valid.
  if(lights.Count!=Convert.ToInt32(policy["light_count"],CultureInfo.InvariantCulture)||lights.Count>int.MaxValue-before.MaximumId)throw new IOException("Nombre de lumières ou d'identifiants incohérent.");
  var block=new StringBuilder();int next=before.MaximumId;int point=0,spot=0;
  foreach(var item in lights){
   var l=Obj(item);var p=Obj(l["properties"]);var row=new Dictionary<string,string>(StringComparer.Ordinal);
   // row keeps only the policy's own keys; classname, style, origin, _light and the four
   // attenuation keys are read below, so a light lacking any of them throws KeyNotFoundException.
   foreach(var kv in p){if(!Allowed.Contains(kv.Key)||!(kv.Value is string))throw new IOException("Propriété non autorisée dans une lumière reconstruite : "+kv.Key);row[kv.Key]=(string)kv.Value;}
   string cls=row["classname"];if(cls=="light")point++;else if(cls=="light_spot")spot++;else throw new IOException("Seules les émissions point/spot qualifiées sont admises.");
   // Only styles 0 through 31 are accepted.
   int style=int.Parse(row["style"],CultureInfo.InvariantCulture);if(style<0||style>=32)throw new IOException("Style de lumière commutable sans logique source : reconstruction refusée.");
   // origin, and angles when present, must hold three finite numbers; _light needs four, none of
   // them negative.
   Numbers(row["origin"],3);if(row.ContainsKey("angles"))Numbers(row["angles"],3);var energy=Numbers(row["_light"],4);
   if(energy.Any(v=>v<0))throw new IOException("Énergie lumineuse négative.");
   foreach(var key in new[]{"_constant_attn","_linear_attn","_quadratic_attn","_distance"})if(Numbers(row[key],1)[0]<0)throw new IOException("Atténuation lumineuse invalide.");
   block.Append("\r\nentity\r\n{\r\n\t\"id\" \"").Append(++next).Append("\"\r\n");
   foreach(var kv in row)block.Append('\t').Append(Quote(kv.Key)).Append(' ').Append(Quote(kv.Value)).Append("\r\n");
   block.Append("}\r\n");
  }
  // The new entities are appended after the existing text, so existing blocks keep their content
  // and order.
  string output=text+"\r\n// Émissions lumineuses reconstruites et documentées par MapAtelier.\r\n"+block;
  var after=ProvenBrushRecovery.InspectVmf(output);
  // Displacements are also compared; any count other than lights moving, or lights not rising by
  // exactly the number added, aborts the call.
  if(after.Lights!=before.Lights+lights.Count||after.StaticProps!=before.StaticProps||after.Solids!=before.Solids||after.Displacements!=before.Displacements)throw new IOException("Le contrôle de conservation du VMF éclairé a échoué.");
  LastAdded=lights.Count;LastReport="Éclairage reconstruit à partir des émissions compilées des BSP sources\r\nEntités de lumière initiales : "+before.Lights+"\r\nEntités de lumière préparées : "+after.Lights+" ("+point+" light, "+spot+" light_spot)\r\nStyles commutables laissés de côté : "+Convert.ToInt32(policy["withheld_switchable_styles"],CultureInfo.InvariantCulture)+"\r\nAucun light_environment ajouté : le ciel de Domain diffère des BSP sources.\r\nÉnergie, orientation, cônes et atténuation reconstruits ; les RGB/intensités d'auteur ne sont pas uniques. Les valeurs LDR/HDR égales sont une reconstruction déclarée.\r\nAucun targetname, connexion, état de départ ni logique d'origine inventé.\r\nLes IDs VMF sont nouveaux et uniques ; ils ne sont pas les identifiants d'origine.\r\n";
  return output;
 }
}
