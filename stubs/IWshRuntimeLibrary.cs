// Stand-in for the Windows Script Host Object Model (the COM library IWshRuntimeLibrary), which
// only Windows has. It holds just the members that Program.CreateShortcut calls; Save() writes
// the shortcut file as plain text lines instead of a Windows .lnk.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new IWshShortcut(PathLink);
        }
    }

    // A COM interface on Windows; a plain class here.
    public class IWshShortcut
    {
        private readonly string pathLink;

        internal IWshShortcut(string pathLink)
        {
            this.pathLink = pathLink;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(pathLink, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "Description=" + Description
            });
        }
    }
}
