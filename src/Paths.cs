/*
 * Works out where the app keeps its data and gives the full paths of the files stored there, plus
 * a small append-only log. Every path property goes through Dir, so reading any of them creates
 * the data folder if it is missing. When the folder is first created, state from the older
 * USExitSwitch folder is copied in once. Log and the migration both ignore their own I/O failures,
 * so neither can throw to callers.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace USExitSwitch
{
    public static class Paths
    {
        /// <summary>A portable.txt next to the exe keeps all data beside it.</summary>
        public static bool Portable
        {
            get { return File.Exists(Path.Combine(AppDir, "portable.txt")); }
        }

        public static string AppDir
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        /// <summary>Data folder. On first creation, state from the old USExitSwitch folder is copied over.</summary>
        public static string Dir
        {
            get
            {
                // Portable is checked again on every access, so adding or removing portable.txt
                // while the app runs changes the folder that the next access returns.
                string dir = Portable
                    ? Path.Combine(AppDir, "data")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MellaVel");
                // Migration runs only when this folder did not exist yet. Once it exists, later
                // accesses never copy again, even if the old folder changes.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "USExitSwitch");
                    if (Directory.Exists(old))
                    {
                        foreach (string name in new string[] { "state.dat", "state.json", "route.pac" })
                        {
                            // Each file has its own try, so one failed copy does not stop the
                            // others. Copy failures are ignored without logging.
                            try
                            {
                                string src = Path.Combine(old, name);
                                if (File.Exists(src)) File.Copy(src, Path.Combine(dir, name), true);
                            }
                            catch { }
                        }
                    }
                }
                return dir;
            }
        }

        public static string StateFile { get { return Path.Combine(Dir, "state.dat"); } }
        public static string LegacyState { get { return Path.Combine(Dir, "state.json"); } }
        public static string PacFile { get { return Path.Combine(Dir, "route.pac"); } }
        public static string LogFile { get { return Path.Combine(Dir, "app.log"); } }
        public static string ProfilesDir { get { return Path.Combine(Dir, "profiles"); } }

        public static void Log(string msg)
        {
            try
            {
                // Timestamps use local time on a 24-hour clock. A failed write is swallowed, so
                // logging never breaks the caller.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
            }
            catch { }
        }
    }
}
