/*
 * Appends at most two declared entities to VMF text for a qualified map: a fallback
 * info_player_start when the map has no spawn point, and a light_environment built from a
 * user-chosen JSON profile when none exists. The profile is validated before anything is added,
 * and new ids continue after the highest existing id. A second inspection must show that only the
 * expected counts changed. LastCreated, LastDaylightCreated and LastReport describe the latest
 * call.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

public static class PreparedMapAccess {
 public static bool LastCreated;
 public static bool LastDaylightCreated;
 public static string LastReport="";
 public static string Apply(string text,bool domainQualified,string environmentJson){
  LastCreated=false;LastDaylightCreated=false;LastReport="";
  // Unqualified input is returned unchanged, with both flags false and an empty report.
  if(!domainQualified)return text;
  var s=ProvenBrushRecovery.InspectVmf(text);int next=s.MaximumId;
  var env=new JavaScriptSerializer().DeserializeObject(environmentJson) as Dictionary<string,object>;
  // The profile is accepted only when created_at_user_request is present and true.
  if(env==null||!env.ContainsKey("created_at_user_request")||!(bool)env["created_at_user_request"])throw new System.IO.IOException("Profil d'environnement non autorisé.");
  var props=env["properties"] as Dictionary<string,object>;
  if(props==null||(string)props["classname"]!="light_environment"||(string)props["style"]!="0")throw new System.IO.IOException("Profil d'environnement incompatible.");
  var allowed=new HashSet<string>(new[]{"classname","origin","angles","pitch","_light","_lightHDR","_lightscaleHDR","_ambient","_ambientHDR","_AmbientScaleHDR","SunSpreadAngle","style"},StringComparer.OrdinalIgnoreCase);
  // Every property must be a listed key with a string value free of line breaks, NUL and double
  // quotes, because values are written between quotes without escaping.
  foreach(var kv in props){if(!allowed.Contains(kv.Key)||!(kv.Value is string)||((string)kv.Value).IndexOfAny(new[]{'\n','\r','\0','\"'})>=0)throw new System.IO.IOException("Propriété non autorisée de l'environnement global.");}
  // Up to two ids are taken, so the highest existing id must leave room for two increments.
  if(next>int.MaxValue-2)throw new System.IO.IOException("Aucun ID VMF disponible pour les ajouts déclarés.");
  if(s.SpawnPoints==0){text+=string.Concat("\r\n// Point de départ de secours CRÉÉ, position libre mesurée en jeu.\r\nentity\r\n{\r\n\t\"id\" \"",++next,"\"\r\n\t\"classname\" \"info_player_start\"\r\n\t\"origin\" \"5581.36181640625 5178.79443359375 -10555.96875\"\r\n\t\"angles\" \"0 -3.167758 0\"\r\n}\r\n");LastCreated=true;}
  if(!s.Classes.ContainsKey("light_environment")){
   var sb=new System.Text.StringBuilder("\r\n// Environnement global AJOUTÉ selon le profil choisi, sans logique d'origine inventée.\r\nentity\r\n{\r\n\t\"id\" \"").Append(++next).Append("\"\r\n");
   foreach(var kv in props){sb.Append('\t').Append('"').Append(kv.Key).Append("\" \"").Append((string)kv.Value).Append("\"\r\n");}
   sb.Append("}\r\n");text+=sb;LastDaylightCreated=true;
  }
  var check=ProvenBrushRecovery.InspectVmf(text);
  // Spawn points and lights must rise by exactly the entities added, and solids and static props
  // must not change; otherwise the exception means no text is returned.
  if(check.SpawnPoints!=s.SpawnPoints+(LastCreated?1:0)||check.Lights!=s.Lights+(LastDaylightCreated?1:0)||s.StaticProps!=check.StaticProps||s.Solids!=check.Solids)throw new System.IO.IOException("Le contrôle des ajouts déclarés a échoué.");
  LastReport="AJOUTS DÉCLARÉS\r\nPoint de départ de secours créé (pas récupéré) : "+LastCreated+"\r\nClasse info_player_start, position 5581.36181640625 5178.79443359375 -10555.96875 ; yaw -3.167758.\r\nPosition libre vérifiée dans GMod avec TraceHull 32×32×72 ; sol normalZ=1.\r\nEnvironnement global ajouté selon le choix de l'utilisateur : "+LastDaylightCreated+"\r\n"+Convert.ToString(env["description"],System.Globalization.CultureInfo.InvariantCulture)+"\r\nAucun targetname, connexion ni logique commutable.\r\nAjouts limités à Domain qualifié ; les entités existantes sont conservées.\r\n";
  return text;
 }
}
