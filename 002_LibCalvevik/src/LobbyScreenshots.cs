using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace LibCalvevik
{
    /// <summary>
    /// Watches the game folder for lobby screenshots and turns each one into a PNG named by
    /// creation time and content hash, then deletes the source file.
    /// </summary>
    public static class LobbyScreenshots
    {
        private static readonly FileSystemWatcher fsWatcher = new FileSystemWatcher();
        private const string watchFilter = "lobby*.tga";
        public static bool AutoConvert = false;
        public static bool AutoCrop = false;

        public static void StartWatching()
        {
            // Game.Folder must be set before this; the watcher cannot start without a valid path.
            fsWatcher.Path = Game.Folder;
            fsWatcher.Filter = watchFilter;
            // Each call adds another handler, so calling StartWatching twice converts every change
            // twice.
            fsWatcher.Changed += LobbyScreenshot_Changed;
            fsWatcher.EnableRaisingEvents = true;
        }

        public static void StopWatching()
        {
            fsWatcher.EnableRaisingEvents = false;
        }

        public static void ProcessExistingFiles()
        {
            // Uses the watcher's path, so StartWatching must have run first; subfolders are
            // searched too.
            var files = Directory.EnumerateFiles(fsWatcher.Path, watchFilter, SearchOption.AllDirectories);
            foreach (string file in files)
            {
                ConvertLobbyImageFile(file);
            }
        }

        private static void ConvertLobbyImageFile(string path)
        {
            FileInfo file = new FileInfo(path);
            // Any other size is taken as not being a lobby screenshot and is left untouched.
            if (file.Length != 256786) return; // Not a lobby screenshot.

            SHA1Managed hashGen = new SHA1Managed();
            // Base64 can contain '/', which is not allowed in a file name, so it becomes '_'.
            string hash = Convert.ToBase64String(hashGen.ComputeHash(File.ReadAllBytes(path))).Replace('/', '_');

            string newFileName = "lobby_%creationTime%_%hash%";
            newFileName = newFileName.Replace("%creationTime%", file.CreationTime.ToString("yyyy.MM.dd_HH.mm.ss"));
            newFileName = newFileName.Replace("%hash%", hash);
            string newPath = file.Directory.FullName + @"\" + newFileName + ".png";

            TGA tga = new TGA(path);
            // The same creation time and hash give the same name, so a duplicate is not written
            // again but its source is still deleted.
            if (!File.Exists(newPath))
                tga.Image.Save(newPath);

            // A delete failure is only logged, because the PNG already exists at this point.
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// Changed can fire while the game is still writing the file; any failure is logged instead
        /// of escaping the watcher thread.
        /// </summary>
        private static void LobbyScreenshot_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                ConvertLobbyImageFile(e.FullPath);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }
    }
}
