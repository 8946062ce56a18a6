// Stand-in for the Windows Script Host's WScript.Shell COM class, which Mono does not have.
// Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") takes this class under Mono when
// WScript.dll lies in the program's folder. Only what SaveInstallerShortcut calls is here; the
// .lnk it saves is a text file naming the target and the description.
using System.IO;
using System.Runtime.InteropServices;

namespace WScript
{
    [ProgId("WScript.Shell")]
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        private readonly string path;

        public Shortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllText(path, "TargetPath=" + TargetPath + "\nDescription=" + Description + "\n");
        }
    }
}
