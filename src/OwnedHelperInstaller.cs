/*
 * Installs a helper executable from a source file to a destination path, replacing an existing
 * copy only when its SHA-256 hash is in the Published set. Install first checks the destination's
 * file name with CheckDestination, then takes a per-destination named mutex so two updates of the
 * same path cannot overlap. Inside the lock it hashes the source, returns early if the destination
 * already matches, and keeps a hash-named backup through Preserve. It then writes a temporary copy
 * beside the destination, verifies it by hash, swaps it in, and checks the installed file again. A
 * Refusal reaches the caller unchanged, and other I/O or access errors are rethrown as an
 * IOException that names the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class OwnedHelperInstaller
{
    /// <summary>
    /// Derives from IOException, so callers that catch IOException still see refusals. Install's
    /// catch clauses rely on it being caught first so it is rethrown without the wrapping message.
    /// </summary>
    private sealed class Refusal : IOException {
        public Refusal(string message) : base(message) { }
    }

    /// <summary>
    /// Lowercase hex SHA-256 values of installed copies that may be overwritten. A destination
    /// whose hash is not listed here and differs from the source is refused rather than replaced.
    /// Lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> Published = new HashSet<string>(new string[] {
        "f812b63f54592e91a9fc02e907af00b9806b8403563fa08950c141d245fef74b",
        "5e27256912f847034f6cd493f5c1d420f2cab21ef4d69d88b90498823e339d0b",
        "49e8af619fed1993a5d4311eaa390c9cfd18ce99ed5d4cb40abaeae3ff497ddc",
        "53fdc28b0ee08db136d48f8185d2d32968598d3be6dcb1d8e148beb70ae6ee28",
        "0cad40dff196c454f40fe4102d438179770b05f90c9b948507df20ebcc55fd64",
        "0b728c07c389d84707ac58fba0aaada8c1734d01cf900aba9830e7d13c43cf7f",
        "01f537399b2522f3bf22dc2f098b6c1f8c69d2c2f877faca1c2877529e2bd599",
        "883b73677b9dabfe57dfcbdab210ea3852667ad30883e41b8fd3606bd6cf7b74",
        "b553b321b5ce8682e073909c75341eb67a136ddd71bba9f556fc3d9623d7e3d0",
        "36f182d165969a9528dcd3118673172dbb4b5fa10f9ffa9b453bad32bd8f385b"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The only destination file names Install accepts, compared without regard to case. No
    /// directory part is checked here.
    /// </summary>
    private static readonly HashSet<string> Names = new HashSet<string>(new string[] {
        "m23zip.exe", "m1p.exe", "cmd.exe", "hpcfix.exe"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rewinds to position 0 before hashing, so the result always covers the whole stream whatever
    /// was read before. It leaves the stream at its end, which is why Install resets Position
    /// before copying. The result is lowercase hex with no dashes, so plain == comparisons between
    /// results are valid.
    /// </summary>
    private static string Hash(Stream stream)
    {
        stream.Position = 0;
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static string HashFile(string path)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(stream);
    }

    /// <summary>
    /// Expects path to already be a full path. Appending the separator to root stops sibling
    /// folders from matching: with root C:\Windows\System32, C:\Windows\System32x\a is rejected and
    /// C:\Windows\System32\a is accepted.
    /// </summary>
    private static bool Under(string path, string directory)
    {
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects any file name outside Names. For cmd.exe it also refuses destinations inside the
    /// Windows system folders, and it refuses when the Windows folder cannot be resolved, since
    /// those folders could then not be excluded.
    /// </summary>
    private static void CheckDestination(string destination)
    {
        if (!Names.Contains(Path.GetFileName(destination)))
            throw new Refusal("Ce nom n'est pas un composant privé MapAtelier : " + destination);
        if (!Path.GetFileName(destination).Equals("cmd.exe", StringComparison.OrdinalIgnoreCase)) return;
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrEmpty(windows)) throw new Refusal("Le dossier Windows ne peut pas être qualifié ; aucun lanceur système n'est modifié.");
        foreach (string system in new string[] { "System32", "SysWOW64", "Sysnative" })
            if (Under(destination, Path.Combine(windows, system)))
                throw new Refusal("Le lanceur cmd.exe de Windows ne doit jamais être remplacé.");
    }

    /// <summary>
    /// Upper-casing before hashing makes paths that differ only in letter case share one mutex. The
    /// Local\ prefix scopes the mutex to the current session. The hash keeps the name a fixed
    /// length and free of path separators.
    /// </summary>
    private static string MutexName(string destination)
    {
        byte[] fold = Encoding.UTF8.GetBytes(destination.ToUpperInvariant());
        using (SHA256 hash = SHA256.Create()) return "Local\\MapAtelier.HelperUpdate." + BitConverter.ToString(hash.ComputeHash(fold)).Replace("-", "");
    }

    /// <summary>
    /// Copies the current destination into a backups folder beside it and returns the backup path.
    /// The caller supplies installedHash, and this method re-checks the copy against it. The backup
    /// name carries that hash, for example cmd.exe.&lt;hash&gt;.bak, so each distinct installed
    /// version gets its own file.
    /// </summary>
    private static string Preserve(string destination, string installedHash)
    {
        string directory = Path.Combine(Path.GetDirectoryName(destination), ".mapatelier-backups");
        // A backups folder that is a reparse point such as a junction or symbolic link is refused,
        // so the backup cannot be redirected elsewhere.
        if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new Refusal("Le dossier de sauvegarde est un lien non qualifié : " + directory);
        Directory.CreateDirectory(directory);
        string backup = Path.Combine(directory, Path.GetFileName(destination) + "." + installedHash + ".bak");
        // An existing backup for this hash is reused only if its content really has that hash.
        // Otherwise the update stops, so a different file is never overwritten.
        if (File.Exists(backup)) {
            if (!HashFile(backup).Equals(installedHash, StringComparison.OrdinalIgnoreCase))
                throw new Refusal("Une sauvegarde différente existe déjà : " + backup + ". Aucun remplacement effectué.");
            return backup;
        }
        string temporary = Path.Combine(directory, ".backup-" + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // The source stays open with FileShare.Read during the hash check and the copy, so no
            // other writer can change it in between. A hash mismatch means it changed after
            // Install hashed it.
            using (FileStream input = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (Hash(input) != installedHash) throw new Refusal("Le composant a changé pendant sa sauvegarde. Réessayez après les opérations en cours.");
                input.Position = 0;
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            }
            // The temporary copy is re-hashed after the flush, and only then moved to the final
            // backup name. temporary is cleared so the finally block does not delete the completed
            // backup.
            if (HashFile(temporary) != installedHash) throw new Refusal("La sauvegarde du composant n'a pas pu être vérifiée.");
            File.Move(temporary, backup); temporary = null;
            return backup;
        } finally {
            // Removes a leftover temporary copy after any failure. Delete errors are swallowed so
            // they do not hide the original exception.
            if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }

    public static void Install(string source, string destination)
    {
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        CheckDestination(destination);
        string temporary = null;
        bool owned = false;
        // The mutex is created unowned. It is released in the finally block only when this call
        // actually acquired it.
        using (Mutex gate = new Mutex(false, MutexName(destination))) {
            try {
                // WaitOne(0) does not wait, so a concurrent update of the same destination fails
                // at once. AbandonedMutexException means a previous holder ended without
                // releasing, and ownership is still granted to this call.
                try { owned = gate.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new Refusal("Une mise à jour de ce composant est déjà en cours. Réessayez dans quelques instants.");
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    string expectedHash = Hash(input);
                    string installedHash = null;
                    string backupPath = null;
                    // If the destination already has the source's hash, nothing is written. The
                    // finally block still releases the mutex.
                    bool existed = File.Exists(destination);
                    if (existed) {
                        installedHash = HashFile(destination);
                        if (installedHash == expectedHash) return;
                        // Only a listed published version may be overwritten, and only after a
                        // verified backup of it exists.
                        if (!Published.Contains(installedHash))
                            throw new Refusal("Un fichier différent non reconnu existe déjà : " + destination + ". Aucun remplacement effectué.");
                        backupPath = Preserve(destination, installedHash);
                    }
                    string target = Path.GetDirectoryName(destination);
                    if (!Directory.Exists(target)) throw new Refusal("Le dossier du composant n'existe pas : " + target);
                    // The temporary file sits in the destination's own directory, so File.Replace
                    // and File.Move work within one volume. The random name keeps concurrent
                    // writers from colliding on it.
                    temporary = Path.Combine(target, ".mapatelier-update-" + Guid.NewGuid().ToString("N") + ".tmp");
                    // Hash left the source stream at its end, so it must be rewound before
                    // copying.
                    input.Position = 0;
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
                    if (HashFile(temporary) != expectedHash) throw new Refusal("La nouvelle copie du composant n'a pas pu être vérifiée.");
                    if (existed) {
                        // Both the destination and its backup are re-hashed just before the swap.
                        // Either one changing since the backup was made stops the update.
                        // File.Replace is given no backup path because Preserve already made one.
                        if (HashFile(destination) != installedHash || HashFile(backupPath) != installedHash)
                            throw new Refusal("Le composant ou sa sauvegarde a changé pendant la mise à jour. Aucun remplacement effectué.");
                        File.Replace(temporary, destination, null);
                    } else {
                        // Covers a file created at the destination by someone else after the
                        // existence check made at the start.
                        if (File.Exists(destination)) throw new Refusal("Un fichier est apparu pendant la préparation du composant. Aucun remplacement effectué.");
                        File.Move(temporary, destination);
                    }
                    // From here the temporary file is the installed file, so the finally block
                    // must not delete it.
                    temporary = null;
                    // A final check rehashes both the installed file and the still-open source
                    // against the hash taken at the start.
                    if (HashFile(destination) != expectedHash || Hash(input) != expectedHash) throw new Refusal("L'intégrité du composant installé n'a pas pu être confirmée.");
                    Console.WriteLine("MapAtelier : composant privé " + (existed ? "mis à jour automatiquement" : "installé") + " : " + Path.GetFileName(destination) + ".");
                }
            } catch (Refusal) {
                // Rethrown as is, so the IOException handler below does not wrap refusal messages.
                throw;
            } catch (IOException e) {
                // Adds the destination path and a retry hint while keeping the original exception
                // as InnerException.
                throw new IOException("Le composant MapAtelier n'a pas pu être mis à jour : " + destination + ". Fermez les compilations en cours puis réessayez. " + e.Message, e);
            } catch (UnauthorizedAccessException e) {
                // Access errors are turned into IOException, so callers only need to handle one
                // exception type for failed installs.
                throw new IOException("L'accès au composant MapAtelier est refusé : " + destination + ". Le fichier est peut-être utilisé ou le dossier n'autorise pas son écriture. Réessayez après les opérations en cours.", e);
            } finally {
                // Runs on every exit path, including the early return. It removes an unused
                // temporary copy, then releases the mutex if this call holds it.
                if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                if (owned) gate.ReleaseMutex();
            }
        }
    }
}
