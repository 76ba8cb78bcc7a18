/*
 * Serves both the window and the command line. With no arguments it opens a small window whose
 * button checks for updates. Otherwise Run checks the command word and the argument count, parses
 * the extra inputs some commands need, calls one static helper and prints the LastReport that
 * helper left behind. Exit code 2 means bad usage, 1 a handled failure or vhv errors, and 0
 * success. For fps and props the JSON report is written last, so the final output line is that
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public static class Program
{
    public const string Usage = "Usage :\r\n" +
        "  MapAtelier                       (fenêtre principale)\r\n" +
        "  MapAtelier vmf <entrée.vmf> <preuve-brushes.json> <sortie.vmf> [ciel-source=<preuve.json>] [ciel-technique=<preuve.json>] [ciel-nord=<preuve.json>] [lumieres=<preuve.json>] [acces=<environnement.json>]\r\n" +
        "  MapAtelier halos <carte.vmf> <preuve.json> <archive.zip> <dossier-privé>\r\n" +
        "  MapAtelier modeles <carte.bsp> <carte.vmf> <preuve.json> <archive.zip>\r\n" +
        "  MapAtelier surfaces <carte.bsp>\r\n" +
        "  MapAtelier ciel-rad <carte.bsp> <instantané> <minX> <minY> <minZ> <maxX> <maxY> <maxZ>\r\n" +
        "  MapAtelier ciel-rad-retrait <carte.bsp> <instantané>\r\n" +
        "  MapAtelier vhv <carte.bsp> <dossier-staging>\r\n" +
        "  MapAtelier vtf <dossier-staging>\r\n" +
        "  MapAtelier props <carte.bsp> <final.vmf>\r\n" +
        "  MapAtelier fps <carte.bsp> <dossier-jeu> <dossier-travail> [<sortie.bsp>]\r\n" +
        "  MapAtelier composant <source> <destination>\r\n";
    /// <summary>
    /// Allowed args.Length per command, counting the command word itself. fps accepts 4 for
    /// analysis or 5 with an output BSP; vmf is checked separately.
    /// </summary>
    static readonly Dictionary<string, int[]> Counts = new Dictionary<string, int[]>(StringComparer.Ordinal) {
        {"halos", new[]{5}}, {"modeles", new[]{5}}, {"surfaces", new[]{2}}, {"ciel-rad", new[]{9}}, {"ciel-rad-retrait", new[]{3}},
        {"vhv", new[]{3}}, {"vtf", new[]{2}}, {"props", new[]{3}}, {"fps", new[]{4, 5}}, {"composant", new[]{3}} };
    /// <summary>
    /// Names accepted before '=' in the optional vmf arguments; acces is handled by the default
    /// branch of the step switch.
    /// </summary>
    static readonly string[] VmfSteps = { "ciel-source", "ciel-technique", "ciel-nord", "lumieres", "acces" };

    [STAThread]
    public static int Main(string[] args)
    {
        // Only the argumentless start opens a window; any arguments, even wrong ones, go to Run
        // and the console.
        if (args.Length == 0) { Application.EnableVisualStyles(); Application.Run(MainWindow()); return 0; }
        return Run(args, Console.Out, Console.Error);
    }

    public static Form MainWindow()
    {
        // When set, the MAPATELIER_UPDATE_FEED environment variable replaces the built-in manifest
        // address.
        var updates = new AppUpdateService(Environment.GetEnvironmentVariable("MAPATELIER_UPDATE_FEED") ?? AppUpdateService.ManifestUrl, null);
        var form = new Form { Text = "MapAtelier", ClientSize = new Size(420, 140), StartPosition = FormStartPosition.CenterScreen };
        var check = new Button { Text = "Mises à jour", Width = 150, Height = 34, Location = new Point(135, 53) };
        check.Click += delegate { updates.CheckNow(form); };
        form.Controls.Add(check); updates.AttachStartupCheck(form);
        return form;
    }

    /// <summary>
    /// Usage errors return 2, distinct from the 1 returned for failed work.
    /// </summary>
    static int Fail(TextWriter error) { error.Write(Usage); return 2; }
    /// <summary>
    /// MaxJsonLength is raised to 16777216 (2^24) characters so large fps and props reports can be
    /// serialized.
    /// </summary>
    static string Json(object value) { return new JavaScriptSerializer { MaxJsonLength = 16777216 }.Serialize(value); }
    /// <summary>
    /// CreateNew makes an existing output path throw IOException, which Run turns into exit 1
    /// instead of overwriting. The text is written as UTF-8 without a byte order mark.
    /// </summary>
    static void WriteNew(string path, string text)
    {
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text);
    }

    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        string command = args.Length == 0 ? "" : args[0];
        int[] counts;
        // Each optional vmf argument must be name=path with a non-empty name from VmfSteps. For
        // example, lumieres=l.json passes, while =l.json, ciel-nord and foo=x fail.
        if (command == "vmf") { if (args.Length < 4 || args.Skip(4).Any(a => !VmfSteps.Contains(a.Split('=')[0]) || a.IndexOf('=') < 1)) return Fail(error); }
        else if (!Counts.TryGetValue(command, out counts) || !counts.Contains(args.Length)) return Fail(error);
        double[] box = new double[6];
        // The six box bounds, args[3] to args[8], are parsed with the invariant culture so a dot
        // decimal reads the same under any locale. box[0..2] is later passed as the first corner
        // and box[3..5] as the second.
        if (command == "ciel-rad" && Enumerable.Range(0, 6).Any(i => !double.TryParse(args[3 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out box[i]))) return Fail(error);
        try
        {
            switch (command)
            {
                case "vmf":
                    // Brush recovery always runs first. Its LastMatched flag is passed as
                    // qualified to each later step, and those steps rewrite the text in the order
                    // given on the command line.
                    string text = ProvenBrushRecovery.Apply(File.ReadAllText(args[1]), File.ReadAllText(args[2]));
                    bool qualified = ProvenBrushRecovery.LastMatched; output.Write(ProvenBrushRecovery.LastReport);
                    foreach (string step in args.Skip(4))
                    {
                        // Only the first '=' splits, so any further '=' stays inside the path.
                        int at = step.IndexOf('='); string json = File.ReadAllText(step.Substring(at + 1));
                        switch (step.Substring(0, at))
                        {
                            case "ciel-source": text = RecoveredSourceSky.Apply(text, json, qualified); output.Write(RecoveredSourceSky.LastReport); break;
                            case "ciel-technique": text = TechnicalSkySupport.Apply(text, json, qualified); output.Write(TechnicalSkySupport.LastReport); break;
                            case "ciel-nord": text = TechnicalNorthSkySupport.Apply(text, json, qualified); output.Write(TechnicalNorthSkySupport.LastReport); break;
                            case "lumieres": text = RecoveredLighting.Apply(text, json, qualified); output.Write(RecoveredLighting.LastReport); break;
                            // Validation admits only the five VmfSteps names, so this branch is
                            // acces; PreparedMapAccess takes qualified before json, unlike the
                            // other steps.
                            default: text = PreparedMapAccess.Apply(text, qualified, json); output.Write(PreparedMapAccess.LastReport); break;
                        }
                    }
                    // The output VMF is written only after every step has succeeded, so a failing
                    // step leaves no partial file.
                    WriteNew(args[3], text);
                    break;
                case "halos":
                    var sources = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // The case-insensitive sorted dictionary makes the printed resource -> copy
                    // lines come out in a stable order.
                    using (var archive = File.OpenRead(args[3])) SourceSpriteResources.AddSources(args[1], args[4], File.ReadAllText(args[2]), archive, sources);
                    output.Write(SourceSpriteResources.LastReport);
                    foreach (var pair in sources) output.WriteLine(pair.Key + " -> " + pair.Value);
                    break;
                case "modeles":
                    using (var archive = File.OpenRead(args[4])) CompilerModelOverrides.Apply(args[1], args[2], File.ReadAllText(args[3]), archive);
                    output.Write(CompilerModelOverrides.LastReport);
                    break;
                case "surfaces":
                    MapSurfaceVisibility.Apply(args[1]); output.Write(MapSurfaceVisibility.LastReport);
                    break;
                case "ciel-rad":
                    // This check runs before the map is touched: an existing snapshot or a missing
                    // parent folder stops here, so the map is not changed without a new snapshot
                    // path.
                    if (File.Exists(args[2]) || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(args[2])))) throw new IOException("Instantané déjà présent ou dossier absent, carte inchangée : " + args[2]);
                    var snapshot = SkyLightingHelper.Apply(args[1], box.Take(3).ToArray(), box.Skip(3).ToArray());
                    SkyLightingHelper.SaveSnapshot(args[2], snapshot); output.Write(SkyLightingHelper.LastReport);
                    break;
                case "ciel-rad-retrait":
                    SkyLightingHelper.Restore(args[1], SkyLightingHelper.LoadSnapshot(args[2])); output.Write(SkyLightingHelper.LastReport);
                    break;
                case "vhv":
                    VertexLightingCompatibility.Validate(args[1], args[2]); output.Write(VertexLightingCompatibility.LastReport);
                    // Validation errors are printed in the report and give exit 1 without an
                    // exception.
                    return VertexLightingCompatibility.LastErrors.Count == 0 ? 0 : 1;
                case "vtf":
                    ScopedVtfMetadataFixer.Apply(args[1]); output.WriteLine(ScopedVtfMetadataFixer.LastReport);
                    foreach (string warning in ScopedVtfMetadataFixer.LastWarnings) output.WriteLine(warning);
                    output.WriteLine(ScopedVtfMetadataFixer.LastManifestJson);
                    break;
                case "props":
                    var audit = DecompiledPropAudit.Inspect(args[1], args[2]);
                    output.Write(DecompiledPropAudit.FrenchSummary(audit)); output.WriteLine(Json(audit));
                    break;
                case "fps":
                    // Five arguments mean optimize into args[4], otherwise analysis only. Progress
                    // lines go through output.WriteLine before the JSON report line.
                    var report = args.Length == 5 ? FpsVisibilityOptimizer.Optimize(args[1], args[4], args[2], args[3], output.WriteLine) : FpsVisibilityOptimizer.Analyze(args[1], args[2], args[3], output.WriteLine);
                    output.WriteLine(Json(report));
                    break;
                default:
                    // Validation against Counts leaves only composant for this branch.
                    OwnedHelperInstaller.Install(args[1], args[2]);
                    break;
            }
            return 0;
        }
        catch (Exception e)
        {
            // Only these exception types count as expected failures, giving the message and exit
            // 1. Any other exception is rethrown and ends the process.
            if (!(e is IOException || e is InvalidDataException || e is ArgumentException || e is UnauthorizedAccessException || e is KeyNotFoundException || e is InvalidCastException || e is FormatException)) throw;
            error.WriteLine(e.Message); return 1;
        }
    }
}
