// Stand-in for the host's API (Autodesk.AutoCAD.DatabaseServices.HostApplicationServices), written for this project.
using System.IO;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class HostApplicationServices
    {
        // An installed host has its per-user product key, with the Applications key where plug-ins register to be
        // loaded; the stand-in makes them in the user's registry (under Mono a file store) when it starts.
        private sealed class DefaultServices : HostApplicationServices
        {
            public DefaultServices()
            {
                Registry.CurrentUser.CreateSubKey(UserRegistryProductRootKey + @"\Applications")?.Close();
            }
        }

        public static HostApplicationServices Current { get; set; } = new DefaultServices();

        // The drawing that commands work on; the application layer sets it when a document becomes current.
        public static Database WorkingDatabase { get; set; }

        public virtual string UserRegistryProductRootKey => @"Software\Autodesk\AutoCAD\R25.0\ACAD-8101:409";

        // Looks beside the drawing, then as given.
        public virtual string FindFile(string fileName, Database database, FindFileHint hint)
        {
            if (string.IsNullOrEmpty(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound);
            string dir = database == null || string.IsNullOrEmpty(database.Filename) ? null : Path.GetDirectoryName(database.Filename);
            if (dir != null)
            {
                string beside = Path.Combine(dir, Path.GetFileName(fileName));
                if (File.Exists(beside)) return beside;
                string relative = Path.Combine(dir, fileName);
                if (File.Exists(relative)) return Path.GetFullPath(relative);
            }
            if (File.Exists(fileName)) return Path.GetFullPath(fileName);
            throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "File not found: " + fileName);
        }
    }
}
