/*
 * Manages a portable install of the game under a root folder: it validates and imports STFS game
 * and DLC packages, adopts assets from an older layout, moves the save folder, applies config
 * extras and starts the runtime. Every operation that changes files first takes an exclusive lock
 * file in the resources folder and runs journal recovery. It then builds new content in a randomly
 * named staging folder and hands Commit a map from resource-relative targets to staged paths.
 * Commit writes a journal before swapping anything into place, so the next RecoverLocked call
 * rolls back an interrupted swap or clears its leftovers. Readiness depends on the import
 * manifest, the pinned executable hash and the required asset list, and Prepare runs recovery,
 * legacy adoption and asset re-patching at startup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Bbr.Setup
{
    sealed class PortableGame
    {
        /// <summary>
        /// Stored in the manifest. When the stored value differs, Prepare reruns label patching
        /// over the installed assets through AdoptUpgrade, so raising this number re-patches
        /// existing installs.
        /// </summary>
        internal const int AssetPatchVersion = 1;
        /// <summary>
        /// Called with flags 1 | 8 (MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH) to
        /// replace a file by rename. SetLastError lets callers read the Win32 error when the call
        /// fails.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string source, string target, uint flags);

        /// <summary>
        /// Used only by CpuSupported, with the two feature codes below.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool IsProcessorFeaturePresent(uint feature);

        // Processor Feature flags reported by IsProcessorFeaturePresent.
        const uint PfAvx = 39;
        const uint PfAvx2 = 40;

        /// <summary>
        /// Shown before launch when CpuSupported fails, and after launch when the game exits early
        /// with an illegal-instruction status.
        /// </summary>
        internal const string UnsupportedCpuMessage =
            "This PC's processor is not supported. Boom Boom Rocket needs a CPU with AVX2 " +
            "(Intel Core 4th generation \"Haswell\" or newer, or AMD Ryzen / Excavator or newer).";

        /// <summary>
        /// Root is a full path without a trailing separator. Resources and Assets are derived from
        /// it once in the constructor.
        /// </summary>
        internal readonly string Root, Resources, Assets;
        /// <summary>
        /// One serializer shared by every journal and manifest read and write.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer();

        internal PortableGame(string root)
        {
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            // The check runs on the trimmed path, so any drive root fails it: D:\ becomes D:
            // (length 2) and is refused, while D:\Game (length 7) passes.
            if (Root.Length < 4)
                throw new IOException("Extract the launcher into its own portable folder, not a drive root.");
            Resources = Path.Combine(Root, "resources");
            Assets = Path.Combine(Resources, "assets");
            Paths.CheckParents(Resources);
        }

        /// <summary>
        /// Fixed names inside Resources. The manifest and journal decide readiness and recovery,
        /// userdata is the portable save folder, and the location text file holds a custom save
        /// folder path.
        /// </summary>
        string ManifestPath { get { return Path.Combine(Resources, "import-manifest.json"); } }
        string JournalPath { get { return Path.Combine(Resources, ".import-journal.json"); } }
        internal string DefaultUserData { get { return Path.Combine(Resources, "userdata"); } }
        string LocationPath { get { return Path.Combine(Resources, "userdata-location.txt"); } }

        // The folder a valid user-data location file points at (null means the portable default).
        // Never throws: a missing, empty, or invalid location file falls back to the portable default.
        internal string CustomUserData()
        {
            try
            {
                if (!File.Exists(LocationPath)) return null;
                // Trims whitespace, then a leading byte-order mark, then whitespace again, so a
                // file saved with a BOM and a trailing newline still yields a bare path.
                string text = File.ReadAllText(LocationPath, Encoding.UTF8).Trim().TrimStart('\uFEFF').Trim();
                // A relative path counts as no setting; it is never resolved against the current
                // directory.
                if (text.Length == 0 || !Path.IsPathRooted(text)) return null;
                text = Path.GetFullPath(text).TrimEnd(Path.DirectorySeparatorChar);
                // A file that points at the default folder also reports null, so callers see a
                // single value for the portable default.
                return SamePath(text, DefaultUserData) ? null : text;
            }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        // The folder the game actually reads and writes.
        internal string UserData { get { return CustomUserData() ?? DefaultUserData; } }

        // True when the configured save folder exists (always true for the portable default).
        internal bool UserDataAvailable()
        {
            // The location file is read again on every call, so a drive reconnected after startup
            // is seen on the next check.
            string folder = CustomUserData();
            return folder == null || Directory.Exists(folder);
        }

        static bool SamePath(string a, string b)
        {
            // Normalizes both paths, strips trailing backslashes and ignores case, so C:\Saves\
            // and c:\saves compare equal.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a backslash after the folder prefix, so C:\Game\resources2 is not inside
        /// C:\Game\resources. A path equal to the folder is not inside it either, so callers test
        /// equality separately with SamePath.
        /// </summary>
        static bool Inside(string path, string folder)
        {
            string p = Path.GetFullPath(path).TrimEnd('\\');
            return p.StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A folder holds saves when either of these two fixed subfolders exists. ResolveUserData
        /// and SetUserData use this to decide whether a folder is taken as it is.
        /// </summary>
        internal static bool HasSaveData(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "5841086A")) ||
                   Directory.Exists(Path.Combine(folder, "0000000000000000"));
        }

        // Validates a chosen save folder and returns the normalized path to use. Empty new-looking
        // folders get a dedicated subfolder so an existing folder (a user's Documents, a synced
        // cloud folder) is never adopted implicitly.
        internal string ResolveUserData(string chosen)
        {
            // Blank or relative input is refused before any normalization.
            if (string.IsNullOrWhiteSpace(chosen) || !Path.IsPathRooted(chosen))
                throw new IOException("Choose a full folder path for your saves.");
            string folder = Path.GetFullPath(chosen).TrimEnd(Path.DirectorySeparatorChar);
            // Choosing the portable folder returns its canonical path and skips the containment
            // checks below.
            if (SamePath(folder, DefaultUserData)) return DefaultUserData;
            // Example: an existing D:\Docs with files but neither save subfolder becomes
            // D:\Docs\Boom Boom Rocket Saves. A missing or empty folder, or one that already has
            // saves, is used directly.
            if (Directory.Exists(folder) && !HasSaveData(folder) &&
                Directory.EnumerateFileSystemEntries(folder).Any())
                folder = Path.Combine(folder, "Boom Boom Rocket Saves");
            // Runs after the subfolder may have been appended, so the final path is what gets
            // tested.
            if (SamePath(folder, Resources) || Inside(folder, Resources))
                throw new IOException("Choose a folder outside the game's resources folder, " +
                    "or use the default save folder.");
            // Both directions are refused, a new folder under the current saves and one that
            // contains them, so the old and new trees never overlap.
            if (Inside(folder, UserData) || Inside(UserData, folder))
                throw new IOException("Choose a folder that is not inside the current save folder.");
            Paths.CheckParents(folder);
            return folder;
        }

        // Moves the save folder. Holds the import lock for the whole operation so no
        // concurrent import or launcher change can interleave.
        internal string SetUserData(string chosen, Action<int, string> report, CancellationToken cancel)
        {
            // Lock first, then the running check, then recovery. Every mutating operation uses
            // this order, so any leftover journal is replayed before a new change starts.
            using (Lock())
            {
                CheckNotRunning();
                RecoverLocked();
                // Resolved under the lock, so the UserData compared here is the one this call
                // replaces.
                string folder = ResolveUserData(chosen);
                string old = UserData;

                // Returns without touching the location file when nothing changes. This also
                // happens when the subfolder rule maps the choice back onto the current folder.
                if (SamePath(folder, old)) return folder;

                // Data is copied only when the target has no saves of its own and the old folder
                // is non-empty. A target that already holds saves is used as it is, and the old
                // folder's contents are not merged into it.
                if (!HasSaveData(folder) && Directory.Exists(old) &&
                    Directory.EnumerateFileSystemEntries(old).Any())
                {
                    report(10, "Copying saves and user data to the new folder...");
                    // The copy goes to a sibling folder with a random eight-hex-digit suffix and
                    // is renamed into place only when complete, so a failed or cancelled copy
                    // never leaves a half-filled save folder.
                    string copy = folder + ".copy-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    Paths.CheckParents(copy);
                    try
                    {
                        Directory.CreateDirectory(copy);
                        foreach (string file in Directory.EnumerateFiles(old))
                        {
                            cancel.ThrowIfCancellationRequested();
                            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)), false);
                        }
                        foreach (string directory in Directory.EnumerateDirectories(old))
                        {
                            // Only a top-level folder named cache is skipped; CopyTree still
                            // copies nested cache folders.
                            if (Path.GetFileName(directory).Equals("cache", StringComparison.OrdinalIgnoreCase))
                                continue;
                            CopyTree(directory, Path.Combine(copy, Path.GetFileName(directory)), cancel);
                        }
                        cancel.ThrowIfCancellationRequested();
                        // If the target folder already exists it is empty.
                        if (Directory.Exists(folder)) Directory.Delete(folder, false);
                        // Directory.Move is a rename, which needs source and target on the same
                        // volume; the sibling copy always is.
                        Move(copy, folder);
                    }
                    catch
                    {
                        // The partial copy is deleted and the error rethrown. The old folder and
                        // the location file have not been touched at this point.
                        if (Directory.Exists(copy)) Remove(copy);
                        throw;
                    }
                }
                else
                {
                    Directory.CreateDirectory(folder);
                }

                // Point the launcher at the folder only after the copy committed.
                if (SamePath(folder, DefaultUserData))
                {
                    if (File.Exists(LocationPath)) File.Delete(LocationPath);
                }
                else
                {
                    // The path is written to a temporary file and swapped in with replace and
                    // write-through, so the location file is replaced by one rename instead of
                    // being rewritten in place.
                    string temp = LocationPath + ".tmp";
                    File.WriteAllText(temp, folder + "\r\n", new UTF8Encoding(false));
                    if (!MoveFileEx(temp, LocationPath, 1 | 8))
                        throw new IOException("Could not save the save folder setting.",
                            new Win32Exception(Marshal.GetLastWin32Error()));
                }
                // The old save folder is left where it was; nothing here deletes it.
                report(100, "Save folder set.");
                return folder;
            }
        }

        // Installs a directory or file outside the package staging area atomically on the same
        // drive. If the replacement cannot be installed, any existing file is restored.
        static void InstallOutside(string root, string relative, string source, CancellationToken cancel)
        {
            string target = Path.Combine(root, relative);
            Paths.CheckParents(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // One random suffix names both the staged copy (.new-) and the displaced original
            // (.old-). Both sit next to the target on its volume.
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 8),
                stage = target + ".new-" + nonce, backup = null;
            try
            {
                if (Directory.Exists(source)) CopyTree(source, stage, cancel);
                else File.Copy(source, stage);
                cancel.ThrowIfCancellationRequested();
                // The existing target is moved aside only after the full copy has succeeded, so
                // cancellation during copying leaves it untouched.
                if (Exists(target)) { backup = target + ".old-" + nonce; Move(target, backup); }
                Move(stage, target);
            }
            catch
            {
                // Restores the original only when the swap had moved it away and the new item is
                // not in its place yet.
                if (backup != null && !Exists(target) && Exists(backup)) Move(backup, target);
                if (Exists(stage)) Remove(stage);
                throw;
            }
            // If this removal throws, the new item stays installed and the exception still reaches
            // the caller.
            if (backup != null) Remove(backup);
        }

        static bool Exists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        static void Move(string source, string target)
        {
            // Creates the target's parent first, so nested targets such as backup\3 inside a stage
            // need no separate setup.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (Directory.Exists(source)) Directory.Move(source, target);
            else File.Move(source, target);
        }

        static void Remove(string path)
        {
            Paths.CheckParents(path);
            // Folders are deleted recursively. A path that exists as neither file nor folder is
            // ignored.
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }

        void WriteJson(string path, object value)
        {
            // Writes path.tmp, flushes it through to disk, then replaces the real file by rename,
            // so this method never leaves the target truncated or half-written.
            string temp = path + ".tmp";
            Paths.CheckParents(temp);
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value));
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            // Retries only sharing (32) and lock (33) violations, which another process briefly
            // holding the file can cause. Attempts 0 to 4 give five tries with four 20 ms pauses,
            // about 80 ms of waiting in all.
            for (int attempt = 0; ; attempt++)
            {
                if (MoveFileEx(temp, path, 1 | 8)) break;
                int error = Marshal.GetLastWin32Error();
                if (attempt >= 4 || (error != 32 && error != 33)) throw new IOException(
                    "Could not save import journal/manifest.",
                    new Win32Exception(error));
                Thread.Sleep(20);
            }
        }

        // Holds the non-shareable import lock for the rest of the scope.
        FileStream Lock()
        {
            Directory.CreateDirectory(Resources);
            Paths.CheckParents(Resources);
            // With FileShare.None, a second opener in this or another process fails with an
            // IOException instead of waiting. DeleteOnClose removes the lock file when the stream
            // is disposed at the end of the caller's using block.
            return new FileStream(Path.Combine(Resources, ".import.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }

        internal bool Ready()
        {
            // A journal still on disk means a commit was interrupted and not yet recovered, so the
            // install stays not ready until RecoverLocked deletes it. Otherwise readiness needs a
            // schema-1 manifest with the pinned executable hash and every required asset file
            // present; any read or parse error counts as not ready.
            if (File.Exists(JournalPath)) return false;
            try
            {
                var m = json.Deserialize<ImportManifest>(File.ReadAllText(ManifestPath));
                return m != null && m.schema == 1 &&
                    m.xexSha256 == InstallEngine.SupportedXexSha256 &&
                    InstallEngine.RequiredAssets.All(p => File.Exists(Path.Combine(Assets, p)));
            }
            catch (IOException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        // Validates the package without copying it. The disc base game must match the pinned
        // default.xex; DLC only needs a valid package.
        internal static void ValidatePackage(string path, bool dlc)
        {
            using (var package = new StfsPackage(path, dlc))
            {
                // For DLC, opening the package is the whole check. For the base game, default.xex
                // is also hashed.
                if (!dlc)
                {
                    var data = package.ReadFile("default.xex");
                    using (var sha = SHA256.Create())
                    {
                        // BitConverter gives uppercase hex pairs joined by dashes. Removing the
                        // dashes leaves 64 hex digits, and the comparison below is exact and
                        // case-sensitive.
                        string hash = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
                        if (hash != InstallEngine.SupportedXexSha256)
                            throw new InvalidDataException(
                                "Unsupported Boom Boom Rocket executable revision. Your installed game has not been changed.");
                    }
                }
            }
        }

        /// <summary>
        /// Breadth-first scan that returns the sorted full paths of valid packages of the requested
        /// kind. Without nested, only the starting folder is scanned; with it, subfolders are
        /// followed down to depth 4. More than 2048 files in the whole scan, or more than 256
        /// queued folders at once, raises IOException.
        /// </summary>
        internal static List<string> FindPackages(string folder, bool dlc, bool nested,
            CancellationToken cancel = default(CancellationToken))
        {
            var packages = new List<string>();
            int count = 0;
            var pending = new Queue<Tuple<string, int> >();
            // Each queue entry pairs a folder with its depth, starting at 0.
            pending.Enqueue(Tuple.Create(Path.GetFullPath(folder), 0));
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                var current = pending.Dequeue();
                Paths.CheckParents(current.Item1);
                foreach (var file in Directory.EnumerateFiles(current.Item1))
                {
                    cancel.ThrowIfCancellationRequested();
                    // Every file counts toward the limit before its header is read, non-packages
                    // included.
                    if (++count > 2048) throw new IOException("Too many files. Choose a smaller package folder.");
                    try
                    {
                        using (var input = File.OpenRead(file))
                        {
                            var header = new byte[4];
                            // A file shorter than four bytes, or without one of the three STFS
                            // magic strings, is skipped without being opened as a package.
                            if (input.Read(header, 0, 4) != 4) continue;
                            string magic = Encoding.ASCII.GetString(header);
                            if (magic != "LIVE" && magic != "PIRS" && magic != "CON ") continue;
                        }
                        // ValidatePackage throws InvalidDataException for a wrong executable hash.
                        // That error and read or access errors are caught below, so such files are
                        // simply left out.
                        ValidatePackage(file, dlc);
                        packages.Add(file);
                    }
                    catch (InvalidDataException) { }
                    catch (EndOfStreamException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                }
                // The depth is checked on the parent: a folder at depth 3 still queues its
                // children at depth 4, but their own children are not scanned.
                if (nested && current.Item2 < 4)
                {
                    foreach (var child in Directory.EnumerateDirectories(current.Item1))
                    {
                        // Skips reparse points such as junctions and symbolic links, so a link
                        // cannot loop the scan. Any folder named resources is skipped too.
                        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0 ||
                            Path.GetFileName(child).Equals("resources", StringComparison.OrdinalIgnoreCase)) continue;
                        pending.Enqueue(Tuple.Create(child, current.Item2 + 1));
                        if (pending.Count > 256)
                            throw new IOException("Too many folders. Choose the package folder directly.");
                    }
                }
            }
            // Sorted case-insensitively, so the result does not depend on enumeration order.
            return packages.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        string NewStage()
        {
            // The name is .import- plus 32 hex digits, 40 characters in all, which is the exact
            // shape RecoverLocked and Recover accept.
            string path = Path.Combine(Resources, ".import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        ImportManifest CurrentManifest()
        {
            // Falls back to a fresh manifest when the stored one is unreadable, has another schema
            // or records another executable hash. In that case any previously recorded DLC list is
            // not carried over.
            if (File.Exists(ManifestPath))
                try
                {
                    var manifest = json.Deserialize<ImportManifest>(File.ReadAllText(ManifestPath));
                    if (manifest != null && manifest.schema == 1 &&
                        manifest.xexSha256 == InstallEngine.SupportedXexSha256) return manifest;
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            return NewManifest();
        }

        static ImportManifest NewManifest()
        {
            return new ImportManifest
            {
                schema = 1,
                xexSha256 = InstallEngine.SupportedXexSha256,
                assetPatchVersion = AssetPatchVersion
            };
        }

        internal static void CopyTree(string source, string target, CancellationToken cancel)
        {
            // Recursive copy with overwrite disabled, so a file already present in target raises
            // IOException. Cancellation is checked before each file and each subfolder.
            Paths.CheckParents(source); Paths.CheckParents(target);
            Directory.CreateDirectory(target);
            foreach (var file in Directory.EnumerateFiles(source))
            {
                cancel.ThrowIfCancellationRequested();
                Paths.CheckParents(file);
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), false);
            }
            foreach (var child in Directory.EnumerateDirectories(source))
            {
                cancel.ThrowIfCancellationRequested();
                CopyTree(child, Path.Combine(target, Path.GetFileName(child)), cancel);
            }
        }

        void Commit(string stage, Dictionary<string, string> replacements, CancellationToken cancel)
        {
            // Swaps staged items into Resources under a write-ahead journal. Each key is a path
            // relative to Resources and each value a path under stage. The journal stores both
            // relative to their roots, plus a numbered backup slot under stage and whether the
            // target already existed.
            var journal = new ImportJournal { stage = Path.GetFileName(stage) };
            int backup = 0;
            foreach (var replacement in replacements)
            {
                string existing = Paths.Child(Resources, replacement.Key);
                // The source drops the stage prefix and its separator, so stage\data is stored as
                // data. Backups are numbered backup\0, backup\1 and so on, in dictionary order.
                journal.moves.Add(new ImportMove
                {
                    source = replacement.Value.Substring(stage.Length + 1),
                    target = replacement.Key,
                    backup = "backup\\" + (backup++),
                    existed = Exists(existing)
                });
            }
            // This is the last cancellation point. Once the journal is written, the swap either
            // runs to the end or is rolled back.
            cancel.ThrowIfCancellationRequested();
            WriteJson(JournalPath, journal);
            try
            {
                foreach (var move in journal.moves)
                {
                    string target = Paths.Child(Resources, move.target);
                    string source = Paths.Child(stage, move.source);
                    string saved = Paths.Child(stage, move.backup);
                    // The old item is parked inside the stage before the new one takes its place,
                    // so each step is a rename within Resources.
                    if (move.existed) Move(target, saved);
                    Move(source, target);
                }
                // Marking the journal committed tells RecoverLocked to keep the new items and only
                // delete the stage, which now holds the displaced originals.
                journal.committed = true;
                WriteJson(JournalPath, journal);
            }
            catch
            {
                // A failure partway through the swap undoes every move through the journal before
                // the error is rethrown.
                RecoverLocked();
                throw;
            }
            // On success, this call deletes the backups and the journal.
            RecoverLocked();
        }

        void RecoverLocked()
        {
            // Callers must hold the lock. With no journal there is nothing to do. An uncommitted
            // journal is undone in reverse order, while a committed one only needs its stage and
            // the journal removed.
            if (!File.Exists(JournalPath)) return;
            var journal = json.Deserialize<ImportJournal>(File.ReadAllText(JournalPath));
            // The stage name must have the NewStage shape, an 8-character prefix plus 32 hex
            // digits, so a corrupted journal cannot aim the cleanup at another folder.
            if (journal == null || journal.stage == null ||
                !journal.stage.StartsWith(".import-") || journal.stage.Length != 40)
                throw new IOException("Invalid import journal; keep resources intact and report this error.");
            string stage = Paths.Child(Resources, journal.stage);
            // Every path is resolved through Paths.Child before any file moves, so an exception
            // from it for one entry stops recovery with nothing changed.
            foreach (var move in journal.moves)
            {
                Paths.Child(Resources, move.target);
                Paths.Child(stage, move.source);
                Paths.Child(stage, move.backup);
            }
            if (!journal.committed)
            {
                foreach (var move in journal.moves.AsEnumerable().Reverse())
                {
                    string target = Paths.Child(Resources, move.target);
                    string source = Paths.Child(stage, move.source);
                    string saved = Paths.Child(stage, move.backup);
                    // A parked backup means the original was moved aside, so any new item is
                    // removed and the original is put back. Without a backup, a target that did
                    // not exist before is removed only when its staged source is gone, since then
                    // the move had happened. If the source is still staged, the move never ran and
                    // the target is left alone.
                    if (Exists(saved))
                    {
                        if (Exists(target)) Remove(target);
                        Move(saved, target);
                    }
                    else if (!move.existed && !Exists(source) && Exists(target)) Remove(target);
                }
            }
            // The stage is removed only after rollback because it holds the backups being
            // restored. The journal is deleted last, so a crash during recovery leaves it to be
            // replayed.
            if (Directory.Exists(stage)) Remove(stage);
            File.Delete(JournalPath);
        }

        internal void Recover()
        {
            // Takes the lock and replays any journal. It then deletes leftover staging folders
            // that no journal refers to, when their names match the NewStage shape exactly.
            using (Lock())
            {
                RecoverLocked();
                foreach (string path in Directory.GetDirectories(Resources, ".import-*"))
                {
                    string name = Path.GetFileName(path);
                    Guid id;
                    // Example: .import- followed by 32 hex digits parses and is removed, while
                    // .import-backup is left alone because its length is not 40.
                    if (name.Length == 40 && Guid.TryParseExact(name.Substring(8), "N", out id)) Remove(path);
                }
            }
        }

        internal void CheckNotRunning()
        {
            // Refuses only when a process named boom_boom_rocket runs from this Resources folder;
            // a copy started from another folder does not block. If a process's module path cannot
            // be read, the Win32Exception becomes an IOException instead of counting as not
            // running.
            foreach (var process in Process.GetProcessesByName("boom_boom_rocket"))
                using (process)
                try
                {
                    if (string.Equals(Path.GetDirectoryName(process.MainModule.FileName), Resources,
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Close Boom Boom Rocket before managing game files.");
                }
                catch (Win32Exception) { throw new IOException("Could not check the running game. Close it before importing."); }
        }

        void FreshConfig(string stage, Dictionary<string, string> replacements)
        {
            // Adds a config only when none exists yet. defaults.toml is copied into the stage,
            // given player names by PlayerNames.AssignFreshConfig, and queued to become
            // boom_boom_rocket.toml in the same commit.
            if (File.Exists(Path.Combine(Resources, "boom_boom_rocket.toml"))) return;
            string target = Path.Combine(stage, "config.toml");
            File.Copy(Path.Combine(Resources, "defaults.toml"), target);
            PlayerNames.AssignFreshConfig(target);
            replacements.Add("boom_boom_rocket.toml", target);
        }

        void AddManifest(string stage, Dictionary<string, string> replacements, ImportManifest manifest)
        {
            // Stamps the current patch version before writing, so a committed manifest always
            // carries AssetPatchVersion and Prepare treats it as current.
            manifest.assetPatchVersion = AssetPatchVersion;
            string target = Path.Combine(stage, "manifest.json");
            WriteJson(target, manifest);
            replacements.Add("import-manifest.json", target);
        }

        internal void Import(string packagePath, bool dlc, Action<int, string> report, CancellationToken cancel)
        {
            // Imports one package under the lock. A base game is extracted, checked, label-patched
            // and staged to replace assets; DLC needs a ready install and goes into the save
            // folder. Extraction progress is scaled to 0 to 90 percent, so 50 becomes 45.
            using (Lock())
            {
                CheckNotRunning();
                RecoverLocked();
                // DLC is refused until a base game import has made the install ready.
                if (dlc && !Ready()) throw new IOException("Import the base game before DLC.");
                // Validated before any stage exists, so a wrong package leaves no staging folder
                // behind.
                ValidatePackage(packagePath, dlc);
                cancel.ThrowIfCancellationRequested();
                string stage = NewStage();
                try
                {
                    var replacements = new Dictionary<string, string>();
                    var manifest = CurrentManifest();
                    using (var package = new StfsPackage(packagePath, dlc))
                    {
                        string data = Path.Combine(stage, "data");
                        package.Extract(data, (p, name) =>
                            report(p * 90 / 100, "Importing " + name), cancel);
                        if (!dlc)
                        {
                            // The required list and the executable are checked again on the
                            // extracted copy, which is what gets committed.
                            if (!InstallEngine.RequiredAssets.All(p => File.Exists(Path.Combine(data, p))))
                                throw new InvalidDataException("The package is missing required game files.");
                            InstallEngine.ValidateSupportedXex(Path.Combine(data, "default.xex"));
                            InstallEngine.PatchLabels(data);
                            replacements.Add("assets", data);
                        }
                        else
                        {
                            string custom = CustomUserData();
                            if (custom != null && !Directory.Exists(custom))
                                throw new IOException("Your save folder is not available: " + custom +
                                    ". Reconnect its drive, or choose another save folder in setup.");
                            // This profile path is the same for the portable and custom save
                            // folders; only the root above it differs.
                            string profile = "0000000000000000\\5841086A\\";
                            string existing = Path.Combine(UserData, profile, "00000002");
                            if (Directory.Exists(existing))
                            {
                                // Reuses an installed folder whose name starts with the package's
                                // ContentId and is 40 or 42 characters long, so a reimport
                                // replaces that folder instead of adding a second one.
                                string name = Directory.GetDirectories(existing).Select(Path.GetFileName)
                                    .FirstOrDefault(n => n.StartsWith(package.ContentId,
                                        StringComparison.OrdinalIgnoreCase) && (n.Length == 40 || n.Length == 42));
                                if (name != null) package.ContentName = name;
                            }
                            string header = Path.Combine(stage, "dlc.header");
                            package.WriteDlcHeader(header);
                            // With the portable save folder, the DLC data and header become part
                            // of the journaled commit under userdata.
                            if (custom == null)
                            {
                                replacements.Add("userdata\\" + profile + "00000002\\" + package.ContentName, data);
                                replacements.Add("userdata\\" + profile + "Headers\\00000002\\" +
                                    package.ContentName + ".header", header);
                            }
                            else
                            {
                                // The save folder lives outside the resources folder, so the
                                // DLC is installed there in its own swap.
                                report(92, "Copying DLC to your save folder...");
                                // These two installs happen before Commit and outside the journal,
                                // so they are not rolled back if the commit later fails. The
                                // header install gets CancellationToken.None, so cancellation
                                // cannot stop it between the data and header installs.
                                InstallOutside(custom, profile + "00000002\\" + package.ContentName, data, cancel);
                                InstallOutside(custom, profile + "Headers\\00000002\\" +
                                    package.ContentName + ".header", header, CancellationToken.None);
                            }
                            // Appends the ContentId; Distinct keeps a reimport from recording it
                            // twice.
                            manifest.dlc = (manifest.dlc ?? new string[0]).Concat(new[] { package.ContentId })
                                .Distinct().ToArray();
                        }
                    }
                    // Runs for both kinds of package, so a DLC import also creates a missing
                    // config.
                    FreshConfig(stage, replacements);
                    AddManifest(stage, replacements, manifest);
                    report(95, "Finishing import...");
                    Commit(stage, replacements, cancel);
                    report(100, "Ready to play.");
                }
                finally
                {
                    // If the journal survives, recovery itself failed and the stage still holds
                    // backups. It is then kept for the next recovery instead of being deleted.
                    if (!File.Exists(JournalPath) && Directory.Exists(stage))
                        Remove(stage);
                }
            }
        }

        internal string LegacyResources(string selectedRoot)
        {
            // Tries four candidates in order and returns the first whose assets subfolder holds
            // every required asset, or null if none does. For D:\Old the order is
            // D:\Old\resources, D:\Old\Game\resources, D:\Old\Game, then D:\Old.
            string[] candidates = { Path.Combine(selectedRoot, "resources"),
                Path.Combine(selectedRoot, "Game", "resources"), Path.Combine(selectedRoot, "Game"), selectedRoot };
            foreach (string candidate in candidates)
            {
                if (InstallEngine.RequiredAssets.All(p => File.Exists(Path.Combine(candidate, "assets", p))))
                    return Path.GetFullPath(candidate);
            }
            return null;
        }

        // Copies legacy assets/configuration/user-data into a newly extracted portable layout.
        internal bool Adopt(string sourceResources, Action<int, string> report, CancellationToken cancel)
        {
            using (Lock())
            {
                CheckNotRunning();
                RecoverLocked();
                // An install that is already ready counts as success. A null source means no
                // legacy layout was found.
                if (Ready()) return true;
                if (sourceResources == null) return false;
                Paths.CheckParents(sourceResources);
                // The pinned executable is checked in place before anything is copied.
                InstallEngine.ValidateSupportedXex(Path.Combine(sourceResources, "assets", "default.xex"));
                string stage = NewStage();
                try
                {
                    var replacements = new Dictionary<string, string>();
                    string assets = Path.Combine(stage, "assets");
                    report(10, "Reusing existing game assets...");
                    CopyTree(Path.Combine(sourceResources, "assets"), assets, cancel);
                    InstallEngine.PatchLabels(assets);
                    replacements.Add("assets", assets);
                    // When the source is this launcher's own resources folder, only the assets are
                    // rebuilt; user data and config stay where they are.
                    if (!string.Equals(Resources, sourceResources, StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (string name in new[] { "userdata", "boom_boom_rocket.toml", "userdata-location.txt" })
                        {
                            string source = Path.Combine(sourceResources, name);
                            string target = Path.Combine(Resources, name);
                            string staged = Path.Combine(stage, name);
                            // An item is carried over only when this folder lacks it. When both
                            // locations have it, adoption stops instead of overwriting either
                            // copy.
                            if (Exists(source) && !Exists(target))
                            {
                                if (Directory.Exists(source)) CopyTree(source, staged, cancel);
                                else File.Copy(source, staged);
                                replacements.Add(name, staged);
                            }
                            else if (Exists(source) && Exists(target))
                                throw new IOException("Both locations contain " + name +
                                    ". Choose a fresh launcher folder to migrate without overwriting data.");
                        }
                    }
                    // A config carried over from the source takes the place of the fresh default.
                    if (!replacements.ContainsKey("boom_boom_rocket.toml")) FreshConfig(stage, replacements);
                    var manifest = NewManifest();
                    string dlcRoot = Path.Combine(sourceResources, "userdata", "0000000000000000", "5841086A", "00000002");
                    // The DLC list is rebuilt from the source's folder names cut to 40 characters:
                    // a 42-character name keeps its first 40, and shorter names are kept whole.
                    if (Directory.Exists(dlcRoot))
                        manifest.dlc = Directory.GetDirectories(dlcRoot).Select(Path.GetFileName)
                            .Select(n => n.Length >= 40 ? n.Substring(0, 40) : n).ToArray();
                    AddManifest(stage, replacements, manifest);
                    Commit(stage, replacements, cancel);
                    report(100, "Ready to play.");
                    return true;
                }
                finally
                {
                    if (!File.Exists(JournalPath) && Directory.Exists(stage)) Remove(stage);
                }
            }
        }

        internal void Prepare(Action<int, string> report, CancellationToken cancel)
        {
            // Startup sequence: recover first, then adopt a legacy layout found under Root when
            // the install is not ready, otherwise re-patch assets if the manifest's patch version
            // differs. The Ready and CurrentManifest calls here read without the lock; only
            // Recover and the operations it calls take it.
            Recover();
            if (!Ready())
            {
                string root = LegacyResources(Root);
                if (root != null) Adopt(root, report, cancel);
                return;
            }

            var manifest = CurrentManifest();
            if (manifest.assetPatchVersion != AssetPatchVersion)
                AdoptUpgrade(report, cancel);
        }

        void AdoptUpgrade(Action<int, string> report, CancellationToken cancel)
        {
            // Rebuilds the assets from the installed copy. It copies Assets into a stage, patches
            // the labels again and commits with the current manifest, which keeps the DLC list and
            // gets the new patch version.
            using (Lock())
            {
                CheckNotRunning();
                RecoverLocked();
                string stage = NewStage();
                try
                {
                    var replacements = new Dictionary<string, string>();
                    string assets = Path.Combine(stage, "assets");
                    report(10, "Updating imported text patches...");
                    CopyTree(Assets, assets, cancel);
                    InstallEngine.PatchLabels(assets);
                    replacements.Add("assets", assets);
                    AddManifest(stage, replacements, CurrentManifest());
                    Commit(stage, replacements, cancel);
                    report(100, "Ready to play.");
                }
                finally
                {
                    if (!File.Exists(JournalPath) && Directory.Exists(stage)) Remove(stage);
                }
            }
        }

        // Enables fullscreen in the game's configuration and/or creates a desktop shortcut.
        // The shortcut directory defaults to the desktop.
        internal void ApplyExtras(bool fullscreen, bool shortcut, string shortcutDirectory = null)
        {
            // Nothing is locked or checked when neither extra is requested.
            if (!fullscreen && !shortcut) return;
            using (Lock())
            {
                CheckNotRunning();
                RecoverLocked();
                if (!Ready())
                    throw new IOException("Import your game package before applying extras.");
                if (fullscreen)
                {
                    string config = Path.Combine(Resources, "boom_boom_rocket.toml");
                    string text = File.ReadAllText(config);
                    // Matches whole lines that set fullscreen to true or false, including anything
                    // after the value such as a trailing comment, and replaces every such line.
                    // With no match, the setting is added as the first line.
                    var fs = new Regex(@"(?m)^[ \t]*fullscreen[ \t]*=[ \t]*(true|false)[^\r\n]*");
                    text = fs.IsMatch(text) ? fs.Replace(text, "fullscreen = true")
                        : "fullscreen = true\r\n" + text;
                    string stage = NewStage();
                    try
                    {
                        string target = Path.Combine(stage, "config.toml");
                        File.WriteAllText(target, text, new UTF8Encoding(false));
                        // The edited config goes through the same journaled commit.
                        // CancellationToken.None means the swap cannot be cancelled.
                        Commit(stage, new Dictionary<string, string> { { "boom_boom_rocket.toml", target } }, CancellationToken.None);
                    }
                    finally
                    {
                        if (!File.Exists(JournalPath) && Directory.Exists(stage)) Remove(stage);
                    }
                }
                // The shortcut is made after the config commit, so a shortcut failure does not
                // undo the fullscreen change.
                if (shortcut)
                    CreateShortcut(shortcutDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            }
        }

        void CreateShortcut(string directory)
        {
            // Creates Boom Boom Rocket.lnk through the WScript.Shell COM object by late binding:
            // CreateShortcut returns an object whose properties are set by name and which is then
            // saved. An existing link is never overwritten.
            string link = Path.Combine(directory, "Boom Boom Rocket.lnk");
            Paths.CheckParents(link);
            if (File.Exists(link))
                throw new IOException("A Boom Boom Rocket desktop shortcut already exists and was not overwritten. " +
                    "Uncheck Create desktop shortcut to play.");
            Directory.CreateDirectory(directory);
            object shell = null, shortcut = null;
            try
            {
                Type type = Type.GetTypeFromProgID("WScript.Shell");
                if (type == null)
                    throw new IOException("Windows shortcut creation is unavailable. " +
                        "Uncheck Create desktop shortcut to play.");
                shell = Activator.CreateInstance(type);
                shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                Type item = shortcut.GetType();
                string executable = Path.Combine(Root, "Boom Boom Rocket.exe");
                // The shortcut starts the launcher in Root, with the first icon of the launcher
                // executable, not the runtime in Resources.
                var values = new Dictionary<string, string>
                {
                    { "TargetPath", executable }, { "WorkingDirectory", Root },
                    { "IconLocation", executable + ",0" }, { "Description", "Boom Boom Rocket" }
                };
                foreach (var value in values)
                    item.InvokeMember(value.Key, BindingFlags.SetProperty, null, shortcut, new object[] { value.Value });
                item.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
            finally
            {
                // Both COM objects are released even when a step fails.
                if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        // Starts the installed game.
        internal void Launch()
        {
            using (Lock())
            {
                RecoverLocked();
                // The checks run in this order: ready install, runtime present, save folder
                // reachable, CPU supported. The first one to fail is reported.
                if (!Ready())
                    throw new IOException("Select your original game package first.");
                string exe = Path.Combine(Resources, "boom_boom_rocket.exe");
                if (!File.Exists(exe)) throw new IOException("Runtime is missing. Extract the complete download, including resources.");
                if (!UserDataAvailable())
                    throw new IOException(MissingUserDataMessage(CustomUserData()));
                if (!CpuSupported())
                    throw new IOException(UnsupportedCpuMessage);
                // The lock stays held while waiting up to three seconds for an early exit. A game
                // still running after that keeps running; only the process handle is disposed.
                using (var process = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Resources,
                    UseShellExecute = false }))
                {
                    // An early illegal-instruction exit (0xC000001D) means the CPU lacks AVX2
                    // and slipped past the pre-launch check above.
                    if (process != null && process.WaitForExit(3000) && process.ExitCode == unchecked((int)0xC000001D))
                        throw new IOException(UnsupportedCpuMessage);
                }
            }
        }

        // Installer-style message for a save folder that cannot be reached.
        internal static string MissingUserDataMessage(string folder)
        {
            return "Your save folder is not available:\n" + folder +
                "\n\nReconnect the drive it is on, or choose another save folder (or the default) in setup.";
        }

        // Pre-launch guard against CPUs that report AVX but not AVX2.
        internal static bool CpuSupported()
        {
            // Returns false only when AVX is reported without AVX2. When neither is reported the
            // check passes, and the exit-code check after launch is then the only guard.
            return IsProcessorFeaturePresent(PfAvx2) || !IsProcessorFeaturePresent(PfAvx);
        }
    }
}
