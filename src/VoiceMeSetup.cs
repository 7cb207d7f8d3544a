/*
 * Installs and removes a per-user application from a zip payload that lies next to the running
 * executable, driven by a JSON package description embedded as a resource. Every path passes
 * through NativePath, Inside and Plain, which keep the work on local drives, below the chosen root
 * and away from reparse points. Every file is checked against its byte count and SHA-256 by
 * Verify. Install and Uninstall run under a mutex keyed by the root; installing extracts into a
 * staging folder, renames it to a versioned directory, then writes ownership manifests, the
 * shortcut, a setup copy and installation.json. Uninstall re-verifies that record and deletes only
 * the files it lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace VoiceMeSetup
{
    /// <summary>
    /// A relative path with its expected length and lowercase hex SHA-256, in the form Verify
    /// compares against.
    /// </summary>
    public sealed class FileRecord { public string path; public long bytes; public string sha256; }
    /// <summary>
    /// ReadPackage accepts this only with schema 1, a three-part numeric version, a build of 16
    /// lowercase hex characters, a non-empty file list and a payload record.
    /// </summary>
    public sealed class Package { public int schema; public string product; public string version; public string build; public FileRecord payload; public List<FileRecord> files; }
    /// <summary>
    /// The manifest record lets a later run verify the ownership manifest's own size and hash
    /// before trusting the file list inside it.
    /// </summary>
    public sealed class OwnedVersion { public string directory; public FileRecord manifest; }
    /// <summary>
    /// Shape of installation.json; versions may be null, in which case Install and Uninstall build
    /// the ownership entry from versionDirectory and files.
    /// </summary>
    public sealed class Installed { public string product; public string root; public string menu; public string versionDirectory; public string version; public List<FileRecord> files; public string shortcut; public string shortcutSha256; public FileRecord setup; public List<OwnedVersion> versions; }

    internal static class Setup
    {
        /// <summary>
        /// Install compares this location with the setup copy's path to decide whether it can copy
        /// or delete that file.
        /// </summary>
        static string Executable { get { return Assembly.GetExecutingAssembly().Location; } }

        /// <summary>
        /// Fully qualifies the path. A \\?\ path is kept only in drive-letter form such as
        /// \\?\C:\..., and any other \\ path is rejected. A path of 248 characters or more gets the
        /// \\?\ prefix, so a 250-character C:\ path becomes \\?\C:\..., while a 100-character path
        /// is returned unchanged.
        /// </summary>
        static string NativePath(string path)
        {
            var full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                if (full.Length < 7 || !char.IsLetter(full[4]) || full[5] != ':' || full[6] != '\\') throw new InvalidOperationException("Nur lokale Laufwerkspfade werden verwendet.");
                return full;
            }
            if (full.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidOperationException("Netzwerkpfade werden fuer die Installation nicht verwendet.");
            return full.Length >= 248 ? @"\\?\" + full : full;
        }
        /// <summary>
        /// Streams the file and returns 64 lowercase hex digits without dashes, the same form
        /// stored in FileRecord.sha256 and compared by the PowerShell cleanup command.
        /// </summary>
        static string Hash(string path)
        {
            using (var stream = File.OpenRead(NativePath(path))) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Walks from the path up to the drive root and throws if any existing directory on the way
        /// is a reparse point, then checks the path itself when it is a file. Levels that do not
        /// exist yet are skipped, so this can run before directories are created.
        /// </summary>
        static void Plain(string path)
        {
            for (var directory = new DirectoryInfo(NativePath(path)); directory != null; directory = directory.Parent)
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Verknuepfte Installationspfade werden nicht verwendet.");
            if (File.Exists(NativePath(path)) && (File.GetAttributes(NativePath(path)) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Verknuepfte Dateien werden nicht verwendet.");
        }
        /// <summary>
        /// A colon or any ".." segment, split on either slash, is refused before resolving. The
        /// result is the plain full path after the prefix and reparse checks, and callers wrap it
        /// in NativePath for file I/O.
        /// </summary>
        static string Inside(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Split('/', '\\').Any(p => p == "..")) throw new InvalidOperationException("Ungueltiger Paketpfad.");
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling such as "Voice.me2" from passing as a child
            // of "Voice.me".
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Paketpfad ausserhalb der Installation.");
            Plain(full);
            return full;
        }
        /// <summary>
        /// The one serializer used for the package, the manifests, installation.json and reports;
        /// its length limit applies to both reading and writing.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        static Package ReadPackage()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Voice.me.Package"))
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                var p = Json.Deserialize<Package>(reader.ReadToEnd());
                if (p == null || p.schema != 1 || p.product != "Voice.me" || !System.Text.RegularExpressions.Regex.IsMatch(p.version ?? "", @"^\d+\.\d+\.\d+$") || !System.Text.RegularExpressions.Regex.IsMatch(p.build ?? "", "^[a-f0-9]{16}$") || p.files == null || p.files.Count==0 || p.payload == null) throw new InvalidOperationException("Ungueltiges Installationspaket.");
                return p;
            }
        }
        /// <summary>
        /// Runs the reparse check, then existence, then length, and hashes only when the length
        /// matches; any mismatch throws with the package-relative path.
        /// </summary>
        static void Verify(string path, FileRecord file)
        {
            Plain(path);
            if (!File.Exists(NativePath(path)) || new FileInfo(NativePath(path)).Length != file.bytes || Hash(path) != file.sha256) throw new InvalidOperationException("Bytezahl oder SHA-256 stimmt nicht: " + file.path);
        }
        /// <summary>
        /// Writes the ownership manifest into a version directory, or confirms an existing one. An
        /// existing manifest must equal the serialized list character for character, otherwise the
        /// run stops. CreateNew makes a concurrent creation fail rather than overwrite. The
        /// returned record carries the measured length and hash for VersionFiles.
        /// </summary>
        static OwnedVersion RememberVersion(string root, string directory, List<FileRecord> files)
        {
            var dir = Inside(root, directory);
            var file = Inside(dir, ".voice-me-owned.json");
            var text = Json.Serialize(files);
            // A package entry with this name would be both a listed file and the manifest, so it
            // is refused before anything is written.
            if (files.Any(f => string.Equals(f.path, ".voice-me-owned.json", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Reservierter Paketpfad.");
            if (File.Exists(NativePath(file)))
            {
                if (File.ReadAllText(NativePath(file), System.Text.Encoding.UTF8) != text) throw new InvalidOperationException("Versionsnachweis wurde veraendert.");
            }
            else
            {
                using (var output = new FileStream(NativePath(file), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(output, System.Text.Encoding.UTF8)) writer.Write(text);
            }
            return new OwnedVersion { directory = directory, manifest = new FileRecord { path = ".voice-me-owned.json", bytes = new FileInfo(NativePath(file)).Length, sha256 = Hash(file) } };
        }
        /// <summary>
        /// Checks that the directory matches versions/x.y.z-&lt;16 hex&gt;, verifies the manifest
        /// against its record before parsing it, then verifies every listed file. The list is
        /// returned only when all of them match, so deletion can rely on it.
        /// </summary>
        static List<FileRecord> VersionFiles(string root, OwnedVersion owned)
        {
            if (owned == null || !System.Text.RegularExpressions.Regex.IsMatch(owned.directory ?? "", @"^versions/\d+\.\d+\.\d+-[a-f0-9]{16}$") || owned.manifest == null || owned.manifest.path != ".voice-me-owned.json") throw new InvalidOperationException("Ungueltiger Versionsnachweis.");
            var dir = Inside(root, owned.directory);
            var manifest = Inside(dir, owned.manifest.path);
            Verify(manifest, owned.manifest);
            var files = Json.Deserialize<List<FileRecord>>(File.ReadAllText(NativePath(manifest)));
            if (files == null || files.Count == 0) throw new InvalidOperationException("Leerer Versionsnachweis.");
            foreach (var file in files) Verify(Inside(dir, file.path), file);
            return files;
        }
        /// <summary>
        /// Without a test path the root is under the per-user local application data folder. A test
        /// path must be a directory whose name and parent name equal the two fixed names (ordinal,
        /// case-sensitive), and the root is nested beneath it in the same layout.
        /// </summary>
        static string Root(string test)
        {
            if (test == null) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Werkbank", "Voice.me");
            var directory = new DirectoryInfo(NativePath(test));
            if (directory.Name != "installer-check" || directory.Parent == null || directory.Parent.Name != "werkbank") throw new InvalidOperationException("Ungueltiger Installations-Testpfad.");
            Plain(directory.FullName);
            return Path.Combine(directory.FullName, "LocalAppData", "Werkbank", "Voice.me");
        }
        /// <summary>
        /// The test path is not validated here; callers run Root first, which throws on an
        /// unexpected test path.
        /// </summary>
        static string Menu(string test)
        {
            return test == null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Voice.me")
                : Path.Combine(test, "StartMenu", "Voice.me");
        }
        /// <summary>
        /// Returns null when no installation.json exists. Otherwise the record must name this same
        /// root, menu and shortcut, and the setup copy, every active file and every owned version
        /// are re-verified. Any failure throws, so callers stop before changing anything.
        /// </summary>
        static Installed Existing(string root, string menu)
        {
            var manifest = Path.Combine(root, "installation.json");
            Plain(manifest);
            if (!File.Exists(NativePath(manifest))) return null;
            var installed = Json.Deserialize<Installed>(File.ReadAllText(NativePath(manifest)));
            if (installed == null || installed.product != "Voice.me" || !string.Equals(installed.root, root, StringComparison.OrdinalIgnoreCase) || !string.Equals(installed.menu, menu, StringComparison.OrdinalIgnoreCase) || installed.files == null || installed.setup == null || !System.Text.RegularExpressions.Regex.IsMatch(installed.versionDirectory ?? "", @"^versions/\d+\.\d+\.\d+-[a-f0-9]{16}$") || !string.Equals(installed.shortcut, Path.Combine(menu, "Voice.me.lnk"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Vorhandene Installation ist nicht bestaetigt.");
            Verify(Path.Combine(root, "Voice.me-Setup.exe"), installed.setup);
            var activeRoot = Inside(root, installed.versionDirectory);
            foreach (var file in installed.files) Verify(Inside(activeRoot, file.path), file);
            // Duplicate version entries are rejected, and the active version must be one of them.
            if (installed.versions != null)
            {
                var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var owned in installed.versions)
                {
                    VersionFiles(root, owned);
                    if (!directories.Add(owned.directory)) throw new InvalidOperationException("Doppelter Versionsnachweis.");
                }
                if (!directories.Contains(installed.versionDirectory)) throw new InvalidOperationException("Aktive Version ist nicht im Besitznachweis enthalten.");
            }
            // The shortcut is compared only while it exists, so a shortcut deleted by the user
            // does not block a reinstall or removal.
            if (File.Exists(NativePath(installed.shortcut)) && Hash(installed.shortcut) != installed.shortcutSha256) throw new InvalidOperationException("Der vorhandene Startmenueeintrag wurde veraendert.");
            return installed;
        }
        /// <summary>
        /// Creates the .lnk through the WScript.Shell COM object with late-bound calls; the working
        /// directory is the target's folder. The finally block releases both COM objects even when
        /// a call throws.
        /// </summary>
        static void Shortcut(string path, string target)
        {
            Plain(path);
            object shell = null, link = null;
            try
            {
                shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
                link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                if (link != null && System.Runtime.InteropServices.Marshal.IsComObject(link)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
        /// <summary>
        /// The mutex name carries the SHA-256 of the lower-cased root as 64 uppercase hex digits.
        /// Runs on the same root in one session therefore serialize, while a different test root
        /// gets its own lock. It waits 5 seconds; an abandoned mutex, whose owner ended without
        /// releasing it, counts as acquired.
        /// </summary>
        static T Exclusive<T>(string test, Func<T> action)
        {
            string key;
            using (var sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Root(test).ToLowerInvariant()))).Replace("-", "");
            using (var mutex = new System.Threading.Mutex(false, @"Local\Werkbank.Voice.Install." + key))
            {
                var taken = false;
                try
                {
                    try { taken = mutex.WaitOne(5000); }
                    catch (System.Threading.AbandonedMutexException) { taken = true; }
                    if (!taken) throw new InvalidOperationException("Eine andere Voice.me-Einrichtung arbeitet noch.");
                    return action();
                }
                finally { if (taken) mutex.ReleaseMutex(); }
            }
        }
        static Installed Install(string test, Action<int, string> progress)
        {
            return Exclusive(test, () => InstallExclusive(test, progress));
        }
        /// <summary>
        /// Order matters: platform prerequisites are checked before any file is touched, then the
        /// existing install and the payload are verified, then files are extracted or re-verified.
        /// Ownership manifests, shortcut, setup copy, record and registry entry follow.
        /// </summary>
        static Installed InstallExclusive(string test, Action<int, string> progress)
        {
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("Voice.me benoetigt Windows x64.");
            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64; the
            // Sysnative alias reaches the real 64-bit System32.
            var runtimeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.Is64BitProcess ? "System32" : "Sysnative");
            if (!File.Exists(Path.Combine(runtimeDirectory, "msvcp140.dll"))) throw new InvalidOperationException("Microsoft Visual C++ 2015-2022 Redistributable x64 fehlt. Bitte diese Windows-Laufzeit beim Herausgeber Microsoft einrichten und Voice.me danach erneut installieren. Es wurden noch keine Paketdateien entpackt.");
            var package = ReadPackage();
            var root = Root(test);
            var menu = Menu(test);
            Plain(root); Plain(menu);
            var existing = Existing(root, menu);
            // The payload path is resolved against the running executable's directory and must
            // stay below it.
            var payloadPath = Inside(Path.GetDirectoryName(Executable), package.payload.path);
            progress(1, "Paketdatei messen");
            Verify(payloadPath, package.payload);
            Directory.CreateDirectory(NativePath(root));
            Directory.CreateDirectory(NativePath(menu));
            // Version 1.2.3 with build 0123456789abcdef gives versions/1.2.3-0123456789abcdef, the
            // form Existing and VersionFiles require.
            var versionRelative = "versions/" + package.version + "-" + package.build;
            var activeRoot = Inside(root, versionRelative);
            // An already present version directory is not re-extracted; every listed file must
            // verify instead.
            if (Directory.Exists(NativePath(activeRoot)))
            {
                foreach (var file in package.files) Verify(Inside(activeRoot, file.path), file);
            }
            else
            {
                // Staging sits under the root with a random name, on the same volume, so the final
                // Directory.Move is a rename and the version directory appears only once it is
                // complete.
                var staging = Inside(root, "staging-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(NativePath(staging));
                try
                {
                    using (var archive = ZipFile.OpenRead(NativePath(payloadPath)))
                    {
                        // Equal counts plus a lookup for each listed path leave no unlisted entry
                        // to extract. ToDictionary also throws when two entry names differ only by
                        // case.
                        if (archive.Entries.Count != package.files.Count) throw new InvalidOperationException("Die Paket-Dateiliste stimmt nicht.");
                        var entries = archive.Entries.ToDictionary(e => e.FullName, StringComparer.OrdinalIgnoreCase);
                        var installedFiles = 0;
                        foreach (var file in package.files)
                        {
                            ZipArchiveEntry entry;
                            // The uncompressed length is checked before writing; the hash is
                            // checked by Verify after writing.
                            if (!entries.TryGetValue(file.path, out entry) || entry.Length != file.bytes) throw new InvalidOperationException("Paketdatei fehlt: " + file.path);
                            var target = Inside(staging, file.path);
                            Directory.CreateDirectory(NativePath(Path.GetDirectoryName(target)));
                            using (var input = entry.Open()) using (var output = new FileStream(NativePath(target), FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                            Verify(target, file);
                            installedFiles++;
                            // Progress runs from 5 to 95; with 3 of 10 files done it is 5 +
                            // 90*3/10 = 32. The long multiplication keeps a large file count from
                            // overflowing.
                            progress(5 + (int)(90L * installedFiles / package.files.Count), "Einrichten: " + installedFiles + " / " + package.files.Count);
                        }
                    }
                    Directory.CreateDirectory(NativePath(Path.GetDirectoryName(activeRoot)));
                    Directory.Move(NativePath(staging), NativePath(activeRoot));
                }
                catch
                {
                    // A failed extraction or move removes the staging folder with everything written
                    // so far.
                    Directory.Delete(NativePath(staging), true);
                    throw;
                }
            }
            var shortcut = Path.Combine(menu, "Voice.me.lnk");
            // A fresh install does not take over a shortcut that no record accounts for.
            if (existing == null && File.Exists(NativePath(shortcut))) throw new InvalidOperationException("Ein vorhandener Startmenueeintrag wird nicht ueberschrieben.");
            // Runs the same checks again after extraction; any change since the first call throws
            // before ownership files, shortcut or record are written.
            if (existing != null) Existing(root, menu);
            // The owned list is copied. A record without versions first gets a manifest for its
            // previous active version. The new version is added only when it is not already
            // listed, so reinstalling the same build keeps one entry.
            var versions = existing != null && existing.versions != null ? new List<OwnedVersion>(existing.versions) : new List<OwnedVersion>();
            if (existing != null && existing.versions == null) versions.Add(RememberVersion(root, existing.versionDirectory, existing.files));
            if (!versions.Any(owned => string.Equals(owned.directory, versionRelative, StringComparison.OrdinalIgnoreCase))) versions.Add(RememberVersion(root, versionRelative, package.files));
            Shortcut(shortcut, Inside(activeRoot, "Voice.me.exe"));
            var setupPath = Path.Combine(root, "Voice.me-Setup.exe");
            Plain(setupPath);
            if (File.Exists(NativePath(setupPath)) && existing == null) throw new InvalidOperationException("Eine vorhandene Einrichtungsdatei wird nicht ueberschrieben.");
            // When the running file is already the setup copy it is not copied onto itself;
            // otherwise an existing copy is overwritten.
            if (!string.Equals(Executable, setupPath, StringComparison.OrdinalIgnoreCase)) File.Copy(NativePath(Executable), NativePath(setupPath), true);
            // The shortcut and setup hashes are taken after both files are written, so the next
            // Existing compares against what is actually on disk.
            var installed = new Installed
            {
                product = "Voice.me", root = root, menu = menu, versionDirectory = versionRelative, version = package.version, files = package.files,
                shortcut = shortcut, shortcutSha256 = Hash(shortcut),
                setup = new FileRecord { path = "Voice.me-Setup.exe", bytes = new FileInfo(NativePath(setupPath)).Length, sha256 = Hash(setupPath) },
                versions = versions
            };
            // The record is written after every file step has succeeded; if an earlier step
            // throws, any previous record stays as it was.
            File.WriteAllText(NativePath(Path.Combine(root, "installation.json")), Json.Serialize(installed), System.Text.Encoding.UTF8);
            // The uninstall registry entry is written only for real installs and points at the
            // setup copy with --uninstall.
            if (test == null)
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Werkbank.Voice.me"))
                {
                    key.SetValue("DisplayName", "Voice.me");
                    key.SetValue("DisplayVersion", package.version);
                    key.SetValue("Publisher", "Example Publisher");
                    key.SetValue("InstallLocation", root);
                    key.SetValue("UninstallString", "\"" + setupPath + "\" --uninstall");
                    key.SetValue("NoModify", 1);
                    key.SetValue("NoRepair", 1);
                }
            }
            progress(100, "Voice.me ist eingerichtet.");
            return installed;
        }
        static void Uninstall(string test)
        {
            Exclusive<object>(test, () => { UninstallExclusive(test); return null; });
        }
        static void UninstallExclusive(string test)
        {
            var root = Root(test);
            var menu = Menu(test);
            var installed = Existing(root, menu);
            if (installed == null) throw new InvalidOperationException("Keine bestaetigte Voice.me-Installation gefunden.");
            // A record without versions gets a manifest for its active version first, so it is
            // verified like any other owned version.
            var owned = installed.versions ?? new List<OwnedVersion> { RememberVersion(root, installed.versionDirectory, installed.files) };
            // ToList runs VersionFiles for every owned version before anything is deleted, so one
            // failed check leaves all versions in place.
            var removals = owned.Select(o => new { Owned = o, Files = VersionFiles(root, o) }).ToList();
            foreach (var removal in removals)
            {
                var directory = Inside(root, removal.Owned.directory);
                var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { directory };
                foreach (var file in removal.Files)
                {
                    // Each file is verified once more just before it is deleted.
                    var path = Inside(directory, file.path);
                    Verify(path, file);
                    File.Delete(NativePath(path));
                    // Records every folder between the file and the version directory; the prefix
                    // check stops the walk at the version directory, which is already in the set.
                    for (var parent = Path.GetDirectoryName(path); parent != null && parent.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent)) directories.Add(parent);
                }
                var manifest = Inside(directory, removal.Owned.manifest.path);
                Verify(manifest, removal.Owned.manifest);
                File.Delete(NativePath(manifest));
                // Longest paths come first, so children are removed before their parents. Only
                // empty folders are deleted, so anything not listed in the manifest keeps its
                // folder.
                foreach (var item in directories.OrderByDescending(x => x.Length))
                {
                    Plain(item);
                    if (Directory.Exists(NativePath(item)) && !Directory.EnumerateFileSystemEntries(NativePath(item)).Any()) Directory.Delete(NativePath(item));
                }
            }
            // The shortcut's hash was already checked by Existing.
            if (File.Exists(NativePath(installed.shortcut))) File.Delete(NativePath(installed.shortcut));
            File.Delete(NativePath(Path.Combine(root, "installation.json")));
            var setupPath = Path.Combine(root, "Voice.me-Setup.exe");
            if (!string.Equals(Executable, setupPath, StringComparison.OrdinalIgnoreCase) && File.Exists(NativePath(setupPath))) File.Delete(NativePath(setupPath));
            // A running executable cannot delete itself. A hidden PowerShell process waits for
            // this process to exit, then deletes the file only if its hash still equals the
            // recorded setup hash. The path is passed as base64 UTF-16 to avoid quoting, and
            // -EncodedCommand expects base64 UTF-16LE as well.
            if (string.Equals(Executable, setupPath, StringComparison.OrdinalIgnoreCase))
            {
                var encodedPath = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(setupPath));
                var command = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; $setupPath=[System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String('" + encodedPath + "')); if(Test-Path -LiteralPath $setupPath){$setupHash=(Get-FileHash -LiteralPath $setupPath -Algorithm SHA256).Hash.ToLowerInvariant(); if($setupHash -eq '" + installed.setup.sha256 + "'){Remove-Item -LiteralPath $setupPath -Force}}";
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                    Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command)),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            // The false argument makes a missing key not throw.
            if (test == null) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Werkbank.Voice.me", false);
        }
        [STAThread]
        static int Main(string[] args)
        {
            // These switches enable long-path handling in .NET Framework; AppContext values are
            // read once, so they are set before any path is used.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            string test = null, report = null;
            var uninstall = args.Contains("--uninstall");
            var quiet = args.Contains("--quiet");
            // The loop stops one short of the end so that args[i + 1] exists; a flag given last
            // without a value is ignored, and a repeated flag keeps its last value.
            for (var i = 0; i < args.Length - 1; i++) { if (args[i] == "--test-root") test = args[i + 1]; if (args[i] == "--report") report = args[i + 1]; }
            // Writes a JSON report when --report is given and returns 0 or 1; errors are also
            // shown in a message box unless --quiet is set.
            Func<int> run = () =>
            {
                try
                {
                    if (uninstall) { Uninstall(test); if (report != null) File.WriteAllText(report, Json.Serialize(new { passed = true, action = "uninstall" })); }
                    else
                    {
                        var installed = Install(test, (p, s) => { });
                        if (report != null) File.WriteAllText(report, Json.Serialize(new { passed = true, action = "install", root = installed.root, files = installed.files.Count, bytes = installed.files.Sum(f => f.bytes) }));
                    }
                    return 0;
                }
                catch (Exception error)
                {
                    if (report != null) File.WriteAllText(report, Json.Serialize(new { passed = false, error = error.Message }));
                    if (!quiet) System.Windows.Forms.MessageBox.Show(error.Message, "Voice.me Einrichtung", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return 1;
                }
            };
            // Quiet and test runs skip the form, and their progress callback does nothing.
            if (quiet || test != null) return run();
            System.Windows.Forms.Application.EnableVisualStyles();
            var form = new System.Windows.Forms.Form { Text = "Voice.me Einrichtung", Width = 500, Height = 230, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false };
            var label = new System.Windows.Forms.Label { Left = 24, Top = 22, Width = 440, Height = 60, Text = uninstall ? "Voice.me entfernen. Eigene Aufnahmen und Projekte bleiben erhalten." : "Voice.me mit lokaler Spracherzeugung einrichten. Die Payload-Datei muss neben diesem Installer liegen." };
            var bar = new System.Windows.Forms.ProgressBar { Left = 24, Top = 100, Width = 440, Height = 20 };
            var button = new System.Windows.Forms.Button { Left = 305, Top = 140, Width = 160, Text = uninstall ? "Entfernen" : "Einrichten" };
            form.Controls.Add(label); form.Controls.Add(bar); form.Controls.Add(button);
            var finished = false;
            // A click after success closes the form. The work runs on a background thread, UI
            // updates go through BeginInvoke, and on failure the button is re-enabled so the user
            // can try again.
            button.Click += (sender, eventArgs) =>
            {
                if (finished) { form.Close(); return; }
                button.Enabled = false;
                var worker = new System.Threading.Thread(() =>
                {
                    try
                    {
                        if (uninstall) Uninstall(test); else Install(test, (p, s) => form.BeginInvoke(new Action(() => { bar.Value = p; label.Text = s; })));
                        form.BeginInvoke(new Action(() => { label.Text = uninstall ? "Voice.me wurde entfernt." : "Voice.me ist eingerichtet."; button.Text = "Schliessen"; button.Enabled = true; finished = true; }));
                    }
                    catch (Exception error) { form.BeginInvoke(new Action(() => { label.Text = error.Message; button.Enabled = true; })); }
                }) { IsBackground = true };
                worker.Start();
            };
            System.Windows.Forms.Application.Run(form);
            // The form path returns 0 whatever the outcome; only the direct run reports failure
            // through the exit code.
            return 0;
        }
    }
}
