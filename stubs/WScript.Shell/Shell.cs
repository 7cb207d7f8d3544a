// Stand-in for the WScript.Shell COM object of Windows Script Host, a host program this machine
// lacks. Voice.me-Setup creates it by its ProgId; a shortcut is saved as a small text file that
// names its target and working folder.
using System.IO;
using System.Runtime.InteropServices;

namespace WScript
{
    [ProgId("WScript.Shell")]
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { path = path }; }
    }
    public class Shortcut
    {
        internal string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public void Save() { File.WriteAllText(path, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\n"); }
    }
}
