/*
 * Stands in for a cmd-style invocation ("/d /s /c" plus one command string), checks that the
 * command names a launcher batch file with a fixed SHA-256 and its bundled java.exe, then runs the
 * Java module directly on a brush-prepared copy of the BSP. After the VMF appears it keeps the raw
 * bytes, removes inactive light helper blocks through InactiveLightHelperQuarantine, and appends
 * recovered lights through WorldlightRecovery, which may only add text. Both BSP hashes are
 * rechecked, each intermediate text and report goes into a Diagnostic folder as
 * write-once-or-identical, and the VMF is swapped in through a temporary file. A JSON evidence
 * record is written last; a nonzero Java exit is returned before any light work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

/// <summary>Bounded Mode 1 launcher hook. It runs light recovery before the backend inspects generated VMFs.</summary>
public static class BspSourceLightShim
{
    /// <summary>
    /// Expected SHA-256 of the launcher file in the lowercase hex form that Hash produces.
    /// </summary>
    private const string OfficialLauncherSha = "25e51a1ca2ab59afcc29a5e641ebe4fef5bc114f4e433ae779c408b2d2f162d2";

    /// <summary>
    /// Splits a command line with the Windows argv rules; the returned block must be released with
    /// LocalFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string commandLine, out int argc);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters without dashes.
    /// </summary>
    private static string Hash(string path) { using (FileStream stream = File.OpenRead(path)) using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    private static string[] Parse(string commandLine)
    {
        int count; IntPtr argv = CommandLineToArgvW(commandLine, out count);
        if (argv == IntPtr.Zero) throw new IOException("Arguments du décompilateur illisibles.");
        // argv is an array of count string pointers, read at offset i * IntPtr.Size; the finally
        // frees the block even when a read throws.
        try { string[] result = new string[count]; for (int i = 0; i < count; i++) { IntPtr item = Marshal.ReadIntPtr(argv, i * IntPtr.Size); result[i] = Marshal.PtrToStringUni(item); } return result; }
        finally { LocalFree(argv); }
    }
    /// <summary>
    /// Inverse of the argv splitting rules. Backslashes before a quote are doubled plus one escape,
    /// trailing backslashes are doubled before the closing quote, and other backslashes stay
    /// literal: a\"b becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder builder = new StringBuilder("\""); int slashes = 0;
        foreach (char c in value) { if (c == '\\') { slashes++; continue; } if (c == '"') { builder.Append('\\', slashes * 2 + 1); builder.Append('"'); slashes = 0; continue; } builder.Append('\\', slashes); slashes = 0; builder.Append(c); }
        builder.Append('\\', slashes * 2); return builder.Append('"').ToString();
    }
    private static int RunJava(string exe, IEnumerable<string> arguments, string cwd)
    {
        // Output is redirected and read as UTF-8 without a BOM, so the child's lines are relayed
        // through this console rather than a window.
        ProcessStartInfo info = new ProcessStartInfo { FileName = exe, Arguments = string.Join(" ", arguments.Select(Quote)), WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false) };
        using (Process process = new Process { StartInfo = info })
        {
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Console.WriteLine(e.Data); };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data != null) Console.Error.WriteLine(e.Data); };
            if (!process.Start()) throw new IOException("Le décompilateur officiel n'a pas démarré.");
            // The asynchronous readers start after Start, and WaitForExit has no timeout, so a
            // hung Java process blocks this call.
            process.BeginOutputReadLine(); process.BeginErrorReadLine(); process.WaitForExit(); return process.ExitCode;
        }
    }
    /// <summary>
    /// A rerun that produces the same text succeeds silently and different content throws.
    /// CreateNew also throws if the file appears between the check and the write.
    /// </summary>
    private static void WriteNewOrSame(string path, string text)
    {
        if (File.Exists(path))
        {
            if (File.ReadAllText(path) != text) throw new IOException("Une preuve différente existe déjà : " + path);
            return;
        }
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text);
    }

    private static void WriteNewOrSameBytes(string path, byte[] data)
    {
        if (File.Exists(path))
        {
            if (!File.ReadAllBytes(path).SequenceEqual(data)) throw new IOException("Une copie différente existe déjà : " + path);
            return;
        }
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Looks for a Diagnostic folder in the output's own folder and up to three parents. For
    /// C:\a\b\c\d\map.vmf it tries d, c, b and a in that order.
    /// </summary>
    private static string DiagnosticFolder(string outputVmf)
    {
        string folder = Path.GetDirectoryName(outputVmf);
        for (int i = 0; i < 4 && !String.IsNullOrEmpty(folder); i++, folder = Path.GetDirectoryName(folder))
        {
            string candidate = Path.Combine(folder, "Diagnostic");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new IOException("Le dossier Diagnostic privé de cette décompilation est absent.");
    }

    public static int Run(string[] incoming, string cache)
    {
        // Exactly four incoming arguments are accepted, the first three being /d, /s and /c in any
        // case; the fourth is the whole command string.
        if (incoming.Length != 4 || !incoming[0].Equals("/d", StringComparison.OrdinalIgnoreCase) || !incoming[1].Equals("/s", StringComparison.OrdinalIgnoreCase) || !incoming[2].Equals("/c", StringComparison.OrdinalIgnoreCase)) throw new IOException("Appel du lanceur Mode1 non reconnu.");
        // cmd[0] is the launcher, and at least three more arguments must follow it.
        string[] cmd = Parse(incoming[3]); if (cmd.Length < 4) throw new IOException("Commande BSPSource incomplète.");
        string launcher = Path.GetFullPath(cmd[0]); if (!Path.GetFileName(launcher).Equals("bspsrc.bat", StringComparison.OrdinalIgnoreCase) || !File.Exists(launcher) || Hash(launcher) != OfficialLauncherSha) throw new IOException("Le lanceur ne correspond pas au BSPSource officiel audité.");
        string launcherFolder = Path.GetDirectoryName(launcher), java = Path.Combine(launcherFolder, "bin", "java.exe");
        if (!File.Exists(java)) throw new FileNotFoundException("Java intégré au BSPSource officiel est absent.", java);
        string[] arguments = cmd.Skip(1).ToArray(); string output = null; int outputs = 0;
        // The loop stops before the last argument, which is the BSP path. i++ consumes the value
        // after -o, and if -o is second to last the BSP becomes the output, which the equality
        // test below rejects.
        for (int i = 0; i < arguments.Length - 1; i++) if (arguments[i] == "-o" || arguments[i] == "--output") { output = Path.GetFullPath(arguments[++i]); outputs++; }
        string bsp = Path.GetFullPath(arguments[arguments.Length - 1]);
        if (outputs != 1 || output == null || !output.EndsWith(".vmf", StringComparison.OrdinalIgnoreCase) || !bsp.EndsWith(".bsp", StringComparison.OrdinalIgnoreCase) || !File.Exists(bsp) || bsp.Equals(output, StringComparison.OrdinalIgnoreCase)) throw new IOException("Entrée BSP ou sortie VMF de Mode1 non qualifiée.");
        string diagnostic = DiagnosticFolder(output);
        string bspHash = Hash(bsp);
        // The VMF must not exist yet, so the file read after the Java run can only come from this
        // run.
        if (File.Exists(output)) throw new IOException("BSPSource doit écrire un nouveau VMF privé : " + output);
        Console.WriteLine("PeldaVan : contrôle automatique des brushes avant décompilation, puis récupération des lumières.");
        // The Java run reads the prepared copy, while quarantine and light recovery read the
        // original BSP.
        string preparedBsp = CompiledBrushMetadataRecovery.Prepare(bsp, diagnostic);
        string preparedHash = Hash(preparedBsp);
        // The arguments are cloned so that only the copy's final BSP path is swapped.
        string[] decompileArguments = (string[])arguments.Clone(); decompileArguments[decompileArguments.Length - 1] = preparedBsp;
        // The module is launched with the launcher's own Java and folder, bypassing the batch
        // file.
        int exit = RunJava(java, new[] { "-m", "info.ata4.bspsrc.app/info.ata4.bspsrc.app.src.BspSourceLauncher" }.Concat(decompileArguments), launcherFolder);
        if (exit != 0) return exit;
        // A missing file or one under 20 bytes counts as an incomplete VMF.
        if (!File.Exists(output) || new FileInfo(output).Length < 20) throw new IOException("BSPSource n'a pas produit de VMF complet.");
        // A UTF-8 BOM is skipped for decoding but remembered in prefix so a rewritten file keeps
        // it.
        byte[] raw = File.ReadAllBytes(output); int prefix = raw.Length >= 3 && raw[0] == 0xef && raw[1] == 0xbb && raw[2] == 0xbf ? 3 : 0;
        // The decoder throws on invalid UTF-8 instead of substituting characters.
        string before = new UTF8Encoding(false, true).GetString(raw, prefix, raw.Length - prefix);
        if (before.IndexOf('\0') >= 0) throw new IOException("Le VMF généré contient des octets NUL.");
        // Raw Java output is saved before any change, byte for byte.
        WriteNewOrSameBytes(Path.Combine(diagnostic, "01_Lumieres_Avant_Recuperation.vmf"), raw);
        string withoutInactivePanels = InactiveLightHelperQuarantine.Apply(bsp, before);
        // The text must have changed exactly when LastRemoved is positive.
        if ((withoutInactivePanels != before) != (InactiveLightHelperQuarantine.LastRemoved > 0)) throw new IOException("La qualification des panneaux ne correspond pas aux blocs mis à l'écart.");
        string after = WorldlightRecovery.Apply(bsp, withoutInactivePanels, Path.Combine(cache, "7z.exe"));
        // Light recovery must leave the quarantined text as an exact prefix and only add after it.
        if (!after.StartsWith(withoutInactivePanels, StringComparison.Ordinal)) throw new IOException("La récupération doit seulement ajouter les lumières au texte VMF qualifié.");
        // Rehashing both BSPs confirms neither file changed during recovery.
        if (Hash(bsp) != bspHash) throw new IOException("L'empreinte du BSP privé a changé pendant la récupération de lumières.");
        if (Hash(preparedBsp) != preparedHash) throw new IOException("La copie de décompilation a changé après la préparation des brushes.");
        WriteNewOrSame(Path.Combine(diagnostic, "01_Apres_Quarantaine_Panneaux.vmf"), withoutInactivePanels);
        WriteNewOrSame(Path.Combine(diagnostic, "01_Panneaux_Inactifs_Quarantaine.vmf"), InactiveLightHelperQuarantine.LastQuarantine);
        WriteNewOrSame(Path.Combine(diagnostic, "01_Panneaux_Inactifs_Blocs.txt"), InactiveLightHelperQuarantine.LastRemovedBlocks);
        WriteNewOrSame(Path.Combine(diagnostic, "01_Panneaux_Inactifs.txt"), InactiveLightHelperQuarantine.LastReport);
        WriteNewOrSame(Path.Combine(diagnostic, "01_Preuve_Panneaux_Inactifs.json"), InactiveLightHelperQuarantine.LastManifestJson);
        WriteNewOrSame(Path.Combine(diagnostic, "01_Lumieres_Recuperees.txt"), WorldlightRecovery.LastReport);
        WriteNewOrSame(Path.Combine(diagnostic, "01_Preuve_Lumieres_Recuperees.json"), WorldlightRecovery.LastManifestJson);
        // With no change, the Java output stays byte-identical on disk.
        if (after != before)
        {
            string temporary = Path.Combine(Path.GetDirectoryName(output), "_ma_lights_" + Guid.NewGuid().ToString("N") + ".vmf");
            // If quarantine removed nothing, the original bytes are reused exactly; otherwise the
            // text is re-encoded, with a BOM only when the original had one.
            byte[] encoded = withoutInactivePanels == before ? raw : prefix == 0 ? new UTF8Encoding(false).GetBytes(withoutInactivePanels) : new byte[] { 0xef, 0xbb, 0xbf }.Concat(new UTF8Encoding(false).GetBytes(withoutInactivePanels)).ToArray();
            byte[] added = new UTF8Encoding(false).GetBytes(after.Substring(withoutInactivePanels.Length));
            try
            {
                // Flush(true) pushes the bytes to disk before File.Replace swaps the temporary
                // file in with no backup copy.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { stream.Write(encoded, 0, encoded.Length); stream.Write(added, 0, added.Length); stream.Flush(true); }
                File.Replace(temporary, output, null);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // Evidence records the hashes of both BSPs, of the final VMF and of this assembly, the
        // quarantine and light counts, and the Java exit code.
        Dictionary<string, object> evidence = new Dictionary<string, object> {
            { "schema", "peldavan-mode1-synchronous-light-hook-v3" }, { "prepared_geometry_bsp", preparedBsp }, { "prepared_geometry_bsp_sha256", preparedHash }, { "automatic_brush_preparation", true }, { "wrapper_sha256", Hash(typeof(BspSourceLightShim).Assembly.Location) }, { "source_bsp", bsp }, { "source_bsp_sha256", bspHash }, { "generated_vmf", output }, { "generated_vmf_sha256_after", Hash(output) }, { "original_generated_vmf_bytes", raw.Length }, { "raw_java_backup_byte_identical", true }, { "original_generated_vmf_byte_prefix_preserved", withoutInactivePanels == before }, { "qualified_vmf_text_prefix_preserved_by_light_recovery", true }, { "inactive_light_helper_solids_quarantined", InactiveLightHelperQuarantine.LastRemoved }, { "inactive_light_helper_parents_quarantined", InactiveLightHelperQuarantine.LastRemovedParents }, { "official_launcher", launcher }, { "official_launcher_sha256", OfficialLauncherSha }, { "java", java }, { "java_exit", exit }, { "light_entities_added", WorldlightRecovery.LastAdded }, { "completed_before_backend_continues", true }, { "source_unchanged", true }, { "watcher_used", false } };
        // Written last, so the evidence file only exists for a run that reached every earlier
        // check.
        WriteNewOrSame(Path.Combine(diagnostic, "01_Hook_Lumieres_Mode1.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(evidence));
        Console.WriteLine(InactiveLightHelperQuarantine.LastReport); Console.WriteLine(WorldlightRecovery.LastReport);
        return 0;
    }
}
