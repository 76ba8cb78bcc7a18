// Stand-in for BSPSource (a Java decompiler, a host program that is not rebuilt here), named java.exe
// as the runtime that the official bspsrc.bat launcher brings in bin/. It accepts
// "-m info.ata4.bspsrc.app/info.ata4.bspsrc.app.src.BspSourceLauncher [options] -o <vmf> <bsp>" and writes
// a plain VMF from the BSP it is given: versioninfo, the world with the worldspawn keyvalues, and one
// entity block per other entity of the entity lump (lump 0), ids from 1. It writes no brushes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class Java
{
    const string Launcher = "info.ata4.bspsrc.app/info.ata4.bspsrc.app.src.BspSourceLauncher";

    public static int Main(string[] args)
    {
        int o = Array.IndexOf(args, "-o");
        if (args.Length < 5 || args[0] != "-m" || args[1] != Launcher || o < 2 || o + 1 >= args.Length - 1)
        { Console.Error.WriteLine("usage: java -m " + Launcher + " [options] -o <vmf> <bsp>"); return 1; }
        try { File.WriteAllText(args[o + 1], Decompile(args[args.Length - 1]), new UTF8Encoding(false)); return 0; }
        catch (IOException e) { Console.Error.WriteLine(e.Message); return 1; }
    }

    static string Decompile(string bsp)
    {
        byte[] b = File.ReadAllBytes(bsp);
        if (b.Length < 1036 || Encoding.ASCII.GetString(b, 0, 4) != "VBSP") throw new IOException("not a Source BSP: " + bsp);
        int offset = BitConverter.ToInt32(b, 8), length = BitConverter.ToInt32(b, 12);
        if (offset < 0 || length < 0 || (long)offset + length > b.Length || BitConverter.ToInt32(b, 20) != 0) throw new IOException("entity lump unreadable by the stand-in");
        var vmf = new StringBuilder("versioninfo\r\n{\r\n\t\"editorversion\" \"400\"\r\n\t\"editorbuild\" \"0\"\r\n\t\"mapversion\" \"" + BitConverter.ToInt32(b, 1032) + "\"\r\n\t\"formatversion\" \"100\"\r\n\t\"prefab\" \"0\"\r\n}\r\n");
        int id = 1;
        foreach (var entity in Entities(Encoding.UTF8.GetString(b, offset, length).TrimEnd('\0')))
        {
            bool world = entity.Any(kv => kv.Key == "classname" && kv.Value == "worldspawn");
            vmf.Append(world ? "world" : "entity").Append("\r\n{\r\n\t\"id\" \"").Append(id++).Append("\"\r\n");
            foreach (var kv in entity) vmf.Append("\t\"").Append(kv.Key).Append("\" \"").Append(kv.Value).Append("\"\r\n");
            vmf.Append("}\r\n");
        }
        return vmf.ToString();
    }

    static List<List<KeyValuePair<string, string>>> Entities(string text)
    {
        var result = new List<List<KeyValuePair<string, string>>>(); List<KeyValuePair<string, string>> current = null; string key = null;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) continue;
            if (c == '{' && current == null) { current = new List<KeyValuePair<string, string>>(); continue; }
            if (c == '}' && current != null && key == null) { result.Add(current); current = null; continue; }
            if (c != '"' || current == null) throw new IOException("entity lump not understood at " + i);
            int end = text.IndexOf('"', i + 1); if (end < 0) throw new IOException("unterminated string in the entity lump");
            string s = text.Substring(i + 1, end - i - 1); i = end;
            if (key == null) key = s; else { current.Add(new KeyValuePair<string, string>(key, s)); key = null; }
        }
        if (current != null) throw new IOException("unterminated entity in the entity lump");
        return result;
    }
}
