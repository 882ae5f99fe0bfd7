/*
 * Keeps a static index of ghosts loaded from a folder and watches that folder for ghost files as
 * they are written. Change events only store the latest path and restart a five-second timer. When
 * the timer fires, a locked file is skipped; otherwise the file is optionally renamed from its own
 * header data, optionally uploaded, and then announced through NewGhostFound. StatusChanged
 * carries progress text for renames and uploads. The watcher, timer and pending path are static,
 * so they are shared by the whole process.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System;
using System.Threading.Tasks;
using System.Timers;
using Extensions;

namespace LibCalvevik
{
    public static class Ghosts
    {
        public static List<Ghost> Index = new List<Ghost>();
        public static int Load()
        {
            // Clears before loading, unlike LoadFromFolder, which adds to whatever is already
            // indexed.
            Index.Clear();

            return LoadFromFolder(Game.GhostsFolder);
        }

        public static int LoadFromFolder(string ghostsFolderPath)
        {
            if (Directory.Exists(ghostsFolderPath))
            {
                // Parses checkpoints but not the packet stream. A file that fails to parse is
                // logged and skipped.
                foreach (var f in Directory.EnumerateFiles(ghostsFolderPath, "*.mde"))
                {
                    try
                    {
                        var newGhost = new Ghost(f, true);
                        Index.Add(newGhost);
                    }
                    catch (Exception ex)
                    {
                        Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
                    }
                }
            }

            // Returns the total size of the index, not how many files this call added.
            return Index.Count;
        }


        #region File System Watching

        public delegate void NewGhostFoundHandler(NewGhostFoundEventArgs args);

        public static event NewGhostFoundHandler NewGhostFound;

        private static void FlagNewGhostFound(string filePath)
        {
            var args = new NewGhostFoundEventArgs(filePath);
            NewGhostFound?.Invoke(args);
        }

        public static void StopWatching()
        {
            fsWatcher.EnableRaisingEvents = false;
        }

        public static void Watch()
        {
            WatchFolder(Game.GhostsFolder);
        }

        public static void WatchFolder(string folder)
        {
            // Each call subscribes the handlers again; the timer is stopped so that nothing
            // pending fires before a new change arrives.
            fsWatcher.Path = folder;
            fsWatcher.Changed += GhostChanged;
            fsWatcher.EnableRaisingEvents = true;

            fileSettleDownTimer.Stop();
            fileSettleDownTimer.Elapsed += TimerElapsed;
        }

        private static string ghostPathModified;
        private static readonly FileSystemWatcher fsWatcher = new FileSystemWatcher();
        private static readonly Timer fileSettleDownTimer = new System.Timers.Timer();

        private static void GhostChanged(object sender, FileSystemEventArgs e)
        {
            // Exists reads the file's details once, so Length does not throw for a directory or
            // for a file deleted after the event fired.
            FileInfo info = new FileInfo(e.FullPath);
            // Only non-empty files ending in .mde or .tmp, in any case, are noted.
            bool hasContent = info.Exists && info.Length > 0;
            bool isMde = e.FullPath.EndsWithCaseIns(".mde");
            bool isTmp = e.FullPath.EndsWithCaseIns(".tmp");
            if ((isMde || isTmp) && hasContent)
            {
                ghostPathModified = e.FullPath;

                // For some reason, file system watchers often
                // notify of modified events before the file is fully written.
                fileSettleDownTimer.Stop();
                // Every qualifying event restarts the countdown, so processing happens 5 seconds
                // after the last change, for the last path seen.
                fileSettleDownTimer.Interval = 5000;
                fileSettleDownTimer.Start();
            }
        }

        private static async void TimerElapsed(object sender, EventArgs e)
        {
            // Reset after each pass, so a tick with nothing pending returns at once.
            if (string.IsNullOrEmpty(ghostPathModified)) return;

            fileSettleDownTimer.Stop();

            string spottedFileName = ghostPathModified;
            // Cleared before processing, so a locked file that is skipped here is not retried
            // until another change event arrives.
            ghostPathModified = "";
            try
            {
                // skip if file is locked by another process
                if (IsFileLocked(new FileInfo(spottedFileName))) return;

                if (AutoRename)
                {
                    spottedFileName = RenameGhost(spottedFileName);

                    // This can get null because RenameGhost tries to open the file itself
                    // if it's *still* being read, and will throw an exception
                    if (string.IsNullOrEmpty(spottedFileName)) return;
                }

                if (AutoUpload && Hub.IsOnline)
                {
                    await Upload(spottedFileName);
                }

                FlagNewGhostFound(spottedFileName);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), spottedFileName + ": " + ex.Message);
            }
        }

        private static bool IsFileLocked(FileInfo file)
        {
            try
            {
                // An exclusive open fails with IOException while another process holds the file.
                // Other exceptions are not caught here and reach the caller's handler.
                file.Open(FileMode.Open, FileAccess.Read, FileShare.None).Close();
            }
            catch (IOException)
            { return true; }

            return false;
        }

        public static bool AutoUpload { get; set; }

        public static bool AutoRename { get; set; }

        private static string RenameGhost(string inputPath)
        {
            // Returns an empty path for zero-length files, which the caller treats as "skip".
            if (new FileInfo(inputPath).Length == 0) return "";
            var newGhost = new Ghost(inputPath, false, false);

            // The new name is built from the ghost's header data. If a file with that name already
            // exists, File.Move throws, and TimerElapsed logs the error.
            var outputName = GhostVariables.ReplaceGhostVariables("{DateRecordedFull}_{TrackNameLower}{Laps}_{RecordingPlayerName}", newGhost);
            var outputFilename = $"{outputName}.mde";
            var outputPath = Directory.GetParent(inputPath) + "\\" + outputFilename;

            // Events are paused so the rename itself does not trigger another pass, and turned
            // back on even if Move throws.
            fsWatcher.EnableRaisingEvents = false;
            try
            {
                File.Move(inputPath, outputPath);
            }
            finally
            {
                fsWatcher.EnableRaisingEvents = true;
            }

            StatusChanged?.Invoke(null, new LoadingEventArgs("Renamed " + outputName + "!"));

            return outputPath;
        }

        /// <summary>
        /// Uploads a ghost to the hub, telling StatusChanged before and after.
        /// </summary>
        public static async Task Upload(string ghostPath)
        {
            // Progress messages go out through StatusChanged before and after the await, and the
            // failure message includes the message returned by the upload.
            var ghostName = Path.GetFileNameWithoutExtension(ghostPath);

            RaiseStatusUpdate("Uploading " + ghostName + "...");
            var uploadResult = await OnlineGhosts.UploadGhost(ghostPath);

            if (uploadResult.Success)
            {
                RaiseStatusUpdate("Uploaded " + ghostName + "!");
            }
            else
            {
                RaiseStatusUpdate(ghostName + " was not uploaded. " + uploadResult.Message);
            }
        }

        public static event EventHandler StatusChanged;
        private static void RaiseStatusUpdate(string message)
        {
            // Static event, so the sender is null.
            StatusChanged?.Invoke(null, new LoadingEventArgs(message));
        }
        #endregion File System Watching
    }
}
