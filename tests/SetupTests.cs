/*
 * Runs the built setup program under mono as a child process inside an isolated temporary folder
 * and judges it only by its exit code and the JSON report it writes. The constructor builds that
 * folder: a copy of the program files, a working folder with a System32 runtime DLL and a linked
 * WindowsPowerShell folder, a HOME, and the check root; Dispose deletes it all. The package
 * manifest in the source tree supplies the expected version, build, files, sizes and hashes. Run
 * always adds --quiet and --report, Check also adds --test-root, and Passed or Refused assert the
 * outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace VoiceMeSetup.Tests
{
    /// <summary>
    /// Each test gets its own folder: a copy of the built program folder, a working folder with the
    /// stubs' System32 and WindowsPowerShell, a HOME and a test root werkbank/installer-check.
    /// </summary>
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// Single throws unless the test assembly carries exactly one AssemblyMetadata attribute
        /// with this key, so the build must embed Root and Program once each.
        /// </summary>
        static string Metadata(string key) => typeof(SetupTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        static readonly string Root = Path.GetFullPath(Metadata("Root"));
        /// <summary>
        /// Parsed once, when the class is first used; every test compares installed results against
        /// its version, build, files and payload entries.
        /// </summary>
        static readonly JsonElement Package = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "src", "Voice.me.Package.json"))).RootElement;

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own unique folder and
        /// shares no files with other tests.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("voice-me-setup-").FullName;
        string Program => Path.Combine(folder, "program");
        string Work => Path.Combine(folder, "work");
        string Home => Path.Combine(folder, "home");
        /// <summary>
        /// The program accepts only a test root ending in werkbank/installer-check, as
        /// TestRootMustBeWerkbankInstallerCheck shows.
        /// </summary>
        string TestRoot => Path.Combine(folder, "werkbank", "installer-check");
        string Installation(string root) => Path.Combine(root, "LocalAppData", "Werkbank", "Voice.me");
        /// <summary>
        /// The version folder is named version-build; for example, version "1.0.0" and build "42"
        /// give versions/1.0.0-42.
        /// </summary>
        string Version(string installation) => Path.Combine(installation, "versions", Package.GetProperty("version").GetString() + "-" + Package.GetProperty("build").GetString());

        public SetupTests()
        {
            Directory.CreateDirectory(Program);
            // Only top-level files are copied; subfolders of the built program folder are not.
            foreach (var file in Directory.GetFiles(Path.GetFullPath(Metadata("Program")))) File.Copy(file, Path.Combine(Program, Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(Work, "System32"));
            // The setup's runtime check finds this DLL under the working folder;
            // MissingVisualCppRuntimeIsRefusedBeforeExtracting deletes it to provoke the refusal.
            File.Copy(Path.Combine(Root, "stubs", "System32", "msvcp140.dll"), Path.Combine(Work, "System32", "msvcp140.dll"));
            // Linked, not copied: the PowerShell tool beside the stand-in is large.
            Directory.CreateSymbolicLink(Path.Combine(Work, "WindowsPowerShell"), Path.Combine(Root, "stubs", "WindowsPowerShell"));
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(TestRoot);
        }
        public void Dispose() { Directory.Delete(folder, true); }

        (int code, JsonElement report) Run(string executable, params string[] args)
        {
            var report = Path.Combine(folder, "report.json");
            // Deleting any earlier report means a run that writes none makes ReadAllText throw,
            // instead of a stale report being read.
            File.Delete(report);
            var start = new ProcessStartInfo("mono") { WorkingDirectory = Work, UseShellExecute = false };
            foreach (var arg in new[] { executable, "--quiet", "--report", report }.Concat(args)) start.ArgumentList.Add(arg);
            // Redirecting HOME keeps per-user data, shortcuts and mono's registry files inside the
            // test folder.
            start.Environment["HOME"] = Home;
            // Without XDG_DATA_HOME, mono places local application data under HOME/.local/share,
            // which the per-user install test expects.
            start.Environment.Remove("XDG_DATA_HOME");
            using (var process = Process.Start(start))
            {
                // There is no timeout, so a hanging setup also hangs the test.
                process.WaitForExit();
                return (process.ExitCode, JsonDocument.Parse(File.ReadAllText(report)).RootElement);
            }
        }
        (int code, JsonElement report) Setup(params string[] args) => Run(Path.Combine(Program, "Voice.me-Setup.exe"), args);
        (int code, JsonElement report) Check(params string[] args) => Setup(new[] { "--test-root", TestRoot }.Concat(args).ToArray());

        static void Passed((int code, JsonElement report) result)
        {
            // The whole report is the failure message, so a failing run shows the program's own
            // error.
            Assert.True(result.report.GetProperty("passed").GetBoolean(), result.report.ToString());
            Assert.Equal(0, result.code);
        }
        static void Refused((int code, JsonElement report) result, string message)
        {
            // A refusal must exit with exactly 1, report passed as false, and give exactly the
            // expected error text.
            Assert.Equal(1, result.code);
            Assert.False(result.report.GetProperty("passed").GetBoolean());
            Assert.Equal(message, result.report.GetProperty("error").GetString());
        }
        /// <summary>
        /// Lowercase hex matches the form of the sha256 values in the package manifest.
        /// </summary>
        static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

        [Fact]
        public void InstallsInCheckFolderAndAgainOverIt()
        {
            var installation = Installation(TestRoot);
            var version = Version(installation);
            var result = Check();
            Passed(result);
            var files = Package.GetProperty("files").EnumerateArray().ToList();
            // The report's file count and byte total must equal the manifest's entry count and the
            // sum of its bytes fields.
            Assert.Equal(files.Count, result.report.GetProperty("files").GetInt32());
            Assert.Equal(files.Sum(f => f.GetProperty("bytes").GetInt64()), result.report.GetProperty("bytes").GetInt64());
            foreach (var file in files)
            {
                var path = Path.Combine(version, file.GetProperty("path").GetString());
                Assert.Equal(file.GetProperty("bytes").GetInt64(), new FileInfo(path).Length);
                Assert.Equal(file.GetProperty("sha256").GetString(), Sha256(path));
            }
            Assert.True(File.Exists(Path.Combine(version, ".voice-me-owned.json")));
            Assert.True(File.Exists(Path.Combine(installation, "installation.json")));
            // The setup places a byte-identical copy of itself in the installation folder.
            Assert.Equal(Sha256(Path.Combine(Program, "Voice.me-Setup.exe")), Sha256(Path.Combine(installation, "Voice.me-Setup.exe")));
            // In check mode the shortcut file is read as text and must contain the full path of
            // the installed Voice.me.exe.
            Assert.Contains(Path.Combine(version, "Voice.me.exe"), File.ReadAllText(Path.Combine(TestRoot, "StartMenu", "Voice.me", "Voice.me.lnk")));

            // A second install over an existing one must also pass.
            Passed(Check());
        }

        [Fact]
        public void UpdateKeepsOwnershipOfTheEarlierVersion()
        {
            var installation = Installation(TestRoot);
            var version = Version(installation);
            Passed(Check());
            // Makes this an installation of an earlier version: its folder and the records naming it.
            var earlier = Path.Combine(installation, "versions", "0.9.0-" + Package.GetProperty("build").GetString());
            Directory.Move(version, earlier);
            var manifest = Path.Combine(installation, "installation.json");
            // The manifest refers to version folders with forward slashes, so a plain text replace
            // moves its record to the renamed folder.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("versions/" + Path.GetFileName(version), "versions/" + Path.GetFileName(earlier)));

            Passed(Check());
            var versions = JsonDocument.Parse(File.ReadAllText(manifest)).RootElement.GetProperty("versions").EnumerateArray().Select(v => v.GetProperty("directory").GetString());
            // After the update, the manifest lists the earlier folder first and the new one
            // second.
            Assert.Equal(new[] { earlier, version }.Select(v => "versions/" + Path.GetFileName(v)), versions);
            // The earlier version's ownership marker must still be there after the update.
            Assert.True(File.Exists(Path.Combine(earlier, ".voice-me-owned.json")));
            Assert.True(File.Exists(Path.Combine(version, "Voice.me.exe")));

            Passed(Check("--uninstall"));
            // Uninstall removes both version folders, because both are recorded as owned.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(installation, "versions")));
        }

        [Fact]
        public void UninstallsFromCheckFolderOnlyWhatItOwns()
        {
            var installation = Installation(TestRoot);
            var version = Version(installation);
            Passed(Check());
            // This file is not part of the package, so uninstall must leave it alone.
            File.WriteAllText(Path.Combine(version, "notes.txt"), "eigene Notizen");

            Passed(Check("--uninstall"));

            // Only the foreign file remains; the version folder stays because it is not empty.
            Assert.Equal(new[] { Path.Combine(version, "notes.txt") }, Directory.GetFileSystemEntries(version));
            // The installation record and the setup copy are removed; only the versions folder
            // remains.
            Assert.Equal(new[] { Path.Combine(installation, "versions") }, Directory.GetFileSystemEntries(installation));
            Assert.False(File.Exists(Path.Combine(TestRoot, "StartMenu", "Voice.me", "Voice.me.lnk")));
        }

        [Fact]
        public void InstallsAndUninstallsAsUserWithUninstallEntry()
        {
            // Without --test-root, the install goes to the real per-user data folder, here under
            // the redirected HOME.
            var installation = Path.Combine(Home, ".local", "share", "Werkbank", "Voice.me");
            // Mono keeps CurrentUser registry keys as values.xml files under HOME/.mono, so the
            // uninstall entry can be checked as a file.
            var entry = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "werkbank.voice.me", "values.xml");
            Passed(Setup());
            Assert.True(File.Exists(Path.Combine(Version(installation), "Voice.me.exe")));
            var values = File.ReadAllText(entry);
            Assert.Contains(">Voice.me<", values);
            // The entry's uninstall command ends with --uninstall.
            Assert.Contains("--uninstall<", values);

            var setup = Path.Combine(installation, "Voice.me-Setup.exe");
            // Uninstalls by running the installed copy of the setup, which then has to remove its
            // own file.
            Passed(Run(setup, "--uninstall"));
            Assert.False(File.Exists(entry));
            Assert.False(File.Exists(Path.Combine(installation, "installation.json")));
            // PowerShell removes the running setup copy once its process has ended.
            for (var waited = 0; File.Exists(setup) && waited < 60; waited++) Thread.Sleep(500);
            Assert.False(File.Exists(setup));
        }

        // Refusals: each leaves exit code 1, passed:false and the program's message.

        [Fact]
        public void ChangedPayloadIsRefusedBeforeAnythingIsCreated()
        {
            // Appending one byte changes both the payload's size and its hash.
            File.AppendAllText(Path.Combine(Program, Package.GetProperty("payload").GetProperty("path").GetString()), "x");
            Refused(Check(), "Bytezahl oder SHA-256 stimmt nicht: Voice.me-Payload.zip");
            // The check root stays empty, so the refusal comes before any folder is created.
            Assert.Empty(Directory.GetFileSystemEntries(TestRoot));
        }

        [Fact]
        public void ChangedInstalledFileIsRefusedByUninstallWithNothingRemoved()
        {
            var installation = Installation(TestRoot);
            var version = Version(installation);
            Passed(Check());
            // A sorted snapshot of every path, so the comparison after the refused uninstall
            // ignores enumeration order.
            var before = Directory.GetFileSystemEntries(TestRoot, "*", SearchOption.AllDirectories).Order().ToList();
            File.AppendAllText(Path.Combine(version, "Voice.me.exe"), "x");

            Refused(Check("--uninstall"), "Bytezahl oder SHA-256 stimmt nicht: Voice.me.exe");
            // An identical tree shows that the refused uninstall removed nothing, not even files
            // that still matched.
            Assert.Equal(before, Directory.GetFileSystemEntries(TestRoot, "*", SearchOption.AllDirectories).Order().ToList());
        }

        [Fact]
        public void ForeignStartMenuEntryIsNotOverwritten()
        {
            var shortcut = Path.Combine(TestRoot, "StartMenu", "Voice.me", "Voice.me.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            File.WriteAllText(shortcut, "fremd");
            Refused(Check(), "Ein vorhandener Startmenueeintrag wird nicht ueberschrieben.");
            // The existing shortcut keeps its content.
            Assert.Equal("fremd", File.ReadAllText(shortcut));
        }

        [Fact]
        public void TestRootMustBeWerkbankInstallerCheck()
        {
            var other = Path.Combine(folder, "werkbank", "other-check");
            Refused(Setup("--test-root", other), "Ungueltiger Installations-Testpfad.");
            // The rejected root is not even created.
            Assert.False(Directory.Exists(other));
        }

        [Fact]
        public void MissingVisualCppRuntimeIsRefusedBeforeExtracting()
        {
            File.Delete(Path.Combine(Work, "System32", "msvcp140.dll"));
            Refused(Check(), "Microsoft Visual C++ 2015-2022 Redistributable x64 fehlt. Bitte diese Windows-Laufzeit beim Herausgeber Microsoft einrichten und Voice.me danach erneut installieren. Es wurden noch keine Paketdateien entpackt.");
            // Nothing is created in the check root when the runtime is missing.
            Assert.Empty(Directory.GetFileSystemEntries(TestRoot));
        }
    }
}
