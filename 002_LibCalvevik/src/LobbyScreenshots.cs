/*
 * Turns the game's lobby*.tga screenshots into PNG files beside them and deletes the originals.
 * StartWatching points a file watcher at Game.Folder, so Folder must be set first, and each
 * Changed event converts the changed file. ProcessExistingFiles does the same for files already on
 * disk, subfolders included, using the path that StartWatching set. Only files of one exact size
 * are converted; others are left untouched.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace LibCalvevik
{
    public static class LobbyScreenshots
    {
        private static readonly FileSystemWatcher fsWatcher = new FileSystemWatcher();
        private const string watchFilter = "lobby*.tga";
        public static bool AutoConvert = false;
        public static bool AutoCrop = false;

        public static void StartWatching()
        {
            fsWatcher.Path = Game.Folder;
            fsWatcher.Filter = watchFilter;
            // Each call adds another subscription, so calling this twice makes one change run the
            // conversion twice.
            fsWatcher.Changed += LobbyScreenshot_Changed;
            fsWatcher.EnableRaisingEvents = true;
        }

        public static void StopWatching()
        {
            fsWatcher.EnableRaisingEvents = false;
        }

        public static void ProcessExistingFiles()
        {
            var files = Directory.EnumerateFiles(fsWatcher.Path, watchFilter, SearchOption.AllDirectories);
            foreach (string file in files)
            {
                ConvertLobbyImageFile(file);
            }
        }

        /// <summary>
        /// With AutoCrop set, the PNG keeps only the part inside the screenshot's uniform border.
        /// </summary>
        public static void ConvertLobbyImageFile(string path)
        {
            FileInfo file = new FileInfo(path);
            // A file still being written has a different length and is skipped here; a later
            // Changed event at full size converts it.
            if (file.Length != 256786) return; // Not a lobby screenshot.

            SHA1Managed hashGen = new SHA1Managed();
            // Base64 can contain '/', which is a path separator; '+' and '=' are left as they are.
            string hash = Convert.ToBase64String(hashGen.ComputeHash(File.ReadAllBytes(path))).Replace('/', '_');

            string newFileName = "lobby_%creationTime%_%hash%";
            newFileName = newFileName.Replace("%creationTime%", file.CreationTime.ToString("yyyy.MM.dd_HH.mm.ss"));
            newFileName = newFileName.Replace("%hash%", hash);
            // The name combines the creation time and the content hash, so the same screenshot
            // always maps to the same PNG name.
            string newPath = file.Directory.FullName + @"\" + newFileName + ".png";

            TGA tga = new TGA(path);
            // An existing PNG with this name is not rewritten, but the TGA is still deleted below.
            if (!File.Exists(newPath))
                (AutoCrop ? tga.Image.Clone(ContentBounds(tga.Image), tga.Image.PixelFormat) : tga.Image).Save(newPath);

            try
            {
                // A failed delete is only logged; the PNG, if written, stays.
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }

        /// <summary>
        /// The smallest rectangle holding every pixel that differs from the top-left one; the
        /// whole image when all pixels are alike.
        /// </summary>
        private static Rectangle ContentBounds(Bitmap image)
        {
            int border = image.GetPixel(0, 0).ToArgb();
            // left and top start past any valid index and right at -1, so right still below 0
            // after the scan means no pixel differed.
            int left = image.Width, top = image.Height, right = -1, bottom = -1;
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    if (image.GetPixel(x, y).ToArgb() != border)
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x);
                        bottom = Math.Max(bottom, y);
                    }
            // FromLTRB treats right and bottom as exclusive, hence +1: content spanning x 2 to 5
            // and y 3 to 4 gives a 4 × 2 rectangle at (2, 3).
            return right < 0 ? new Rectangle(0, 0, image.Width, image.Height) : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        private static void LobbyScreenshot_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Exceptions are caught here because the watcher raises this event on a background
                // thread.
                ConvertLobbyImageFile(e.FullPath);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
            }
        }
    }
}
