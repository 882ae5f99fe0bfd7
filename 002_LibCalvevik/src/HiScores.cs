using Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace LibCalvevik
{
    /// <summary>
    /// A process-wide registry of loaded tables keyed by lower-case id, with a folder watcher that
    /// reloads tables when their files change.
    /// </summary>
    public static class HiScores
    {
        public delegate void StatusHandler(string msg);
        public delegate void RefreshedHandler();
        public delegate void BestLapTimeChangedHandler(FileChangedEventArgs args);
        public delegate void BestRaceTimeChangedHandler(FileChangedEventArgs args);
        public delegate void RankingsChangedHandler(FileChangedEventArgs args);
        /// <summary>
        /// An event handler for the hiscores status changed event
        /// </summary>
        public static event StatusHandler StatusChanged;
        /// <summary>
        /// An event handler for the hiscores refreshed event. Hiscores files are watched. This event is fired when one or more highscore files are modified.
        /// </summary>
        public static event RefreshedHandler HiScoresRefreshed;
        /// <summary>
        /// An event handler for the best lap time changed event
        /// </summary>
        public static event BestLapTimeChangedHandler BestLapTimeChanged;
        /// <summary>
        /// An event handler for the best race time changed event
        /// </summary>
        public static event BestRaceTimeChangedHandler BestRaceTimeChanged;
        /// <summary>
        /// An event handler for the rankings changed event
        /// </summary>
        public static event RankingsChangedHandler RankingsChanged;
        private static FileSystemWatcher fsWatcher = new FileSystemWatcher();
        private static void SetStatus(string status)
        {
            LoadingEventArgs args = new LoadingEventArgs(status);
            StatusChanged?.Invoke(args.Message);
        }
        public static Dictionary<string, HiScore> Index = new Dictionary<string, HiScore>();
        public static string WorkingFolder { get; set; }
        public static bool AutoConsolidate { get; set; }
        public static bool AutoUpload { get; set; }
        /// <summary>
        /// Load all high scores
        /// </summary>
        /// <returns></returns>
        public static int Load()
        {
            Index.Clear();
            return LoadFolder(Game.HiScoresFolder);
        }
        /// <summary>
        /// Load a folder
        /// </summary>
        /// <returns></returns>
        public static int LoadFolder(string path)
        {
            if (!Directory.Exists(path))
            {
                // A return of -1 means the folder is missing; otherwise the method returns the
                // total size of the index, not the number of files read.
                return -1;
            }
            try
            {
                var files = Directory.EnumerateFiles(path, "*.mhi");
                foreach (var fpath in files)
                {
                    LoadFile(fpath);
                }
            }
            catch (Exception ex)
            {
                Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
            }
            return Index.Count;
        }

        /// <summary>
        /// Load a *single* high score file
        /// </summary>
        /// <param name="path">Full path</param>
        /// <returns></returns>
        public static HiScore LoadFile(string path)
        {
            string id = Path.GetFileNameWithoutExtension(path).ToLower();
            var hiscore = new HiScore(path);
            // Loading an id that is already in the index from another file (an imported folder)
            // appends its rows to the existing entry; loading that entry's own file again (the
            // watcher's reload) replaces it.
            if (Index.ContainsKey(id) && !Path.GetFullPath(Index[id].FilePath).EqualsNoCase(Path.GetFullPath(path)))
            {
                foreach (var rank in hiscore.Rankings)
                {
                    Index[id].Rankings.Add(rank);
                }
            }
            else
            {
                Index[id] = hiscore;
            }
            return hiscore;
        }

        /// <summary>
        /// Consolidate hiscores files
        /// </summary>
        /// <returns></returns>
        public static void Consolidate()
        {
            foreach (var keyVal in Index)
            {
                keyVal.Value.Refresh();
                keyVal.Value.Consolidate();
            }
        }

        /// <summary>
        /// Save all high scores
        /// </summary>
        public static void Save()
        {
            // Watching stops before writing so that the saves do not trigger reloads. It is not
            // restarted here; callers must call Watch again.
            StopWatching();
            bool saved = true;
            foreach (KeyValuePair<string, HiScore> item in Index)
            {
                saved &= item.Value.Save() != null;
            }
            SetStatus(saved ? "Saving Complete!" : "Saving failed!");
        }

        public static void StopWatching()
        {
            HiScores.fsWatcher.EnableRaisingEvents = false;
        }
        public static void Watch()
        {
            WatchFolder(Game.HiScoresFolder);
        }
        /// <summary>
        /// Auto-refresh highscores when file.mhi, file.cr or file.cl are changed on disk
        /// </summary>
        public static void WatchFolder(string folder)
        {
            HiScores.fsWatcher.Path = folder;
            HiScores.fsWatcher.Filter = "*.*";
            HiScores.fsWatcher.IncludeSubdirectories = false;
            // Handlers are removed before being added, so calling this repeatedly never subscribes
            // twice.
            HiScores.fsWatcher.Changed -= new FileSystemEventHandler(HiScoreChanged);
            HiScores.fsWatcher.Created -= new FileSystemEventHandler(HiScoreChanged);
            HiScores.fsWatcher.Renamed -= new RenamedEventHandler(HiScoreChanged);
            HiScores.fsWatcher.Changed += new FileSystemEventHandler(HiScoreChanged);
            HiScores.fsWatcher.Created += new FileSystemEventHandler(HiScoreChanged);
            HiScores.fsWatcher.Renamed += new RenamedEventHandler(HiScoreChanged);
            HiScores.fsWatcher.EnableRaisingEvents = true;
        }
        static List<string> HiScoreFileChangesQueue = new List<string>();
        // Files currently mid-upload, so the watcher doesn't fire twice on the same local file.
        private static readonly HashSet<string> autoUploadsInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static void HiScoreChanged(object sender, FileSystemEventArgs e)
        {
            FileInfo info = new FileInfo(e.FullPath);
            // The queue blocks re-entry for the same file while its handler runs. Only files that
            // still exist, with the expected sizes (36 for .cl, 564 for .cr and .mhi), are processed.
            if (info.Exists && !HiScoreFileChangesQueue.Contains(e.Name))
            {
                if (e.Name.ToLower().EndsWith(".cl") && info.Length == 36)
                {
                    HiScoreFileChangesQueue.Add(e.Name);
                    BestLapTimeFileChanged(e);
                    HiScoreFileChangesQueue.Remove(e.Name);
                }
                else if (e.Name.ToLower().EndsWith(".cr") && info.Length == 564)
                {
                    HiScoreFileChangesQueue.Add(e.Name);
                    BestRaceTimeFileChanged(e);
                    HiScoreFileChangesQueue.Remove(e.Name);
                }
                else if (e.Name.ToLower().EndsWith(".mhi") && info.Length == 564)
                {
                    HiScoreFileChangesQueue.Add(e.Name);
                    try
                    {
                        LoadFile(e.FullPath);
                    }
                    catch (Exception ex)
                    {
                        // The game may still hold the file open; its next change loads it.
                        Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
                        return;
                    }
                    finally
                    {
                        HiScoreFileChangesQueue.Remove(e.Name);
                    }
                    // Auto-upload runs only for .mhi changes, only while the hub is on and once a hub address is set.
                    if (AutoUpload && Hub.IsOnline && Hub.urlBase != null)
                    {
                        AutoUploadFile(e.FullPath);
                    }
                }
                // refreshed event
                HiScoresRefreshed?.Invoke();
            }
        }
        /// <summary>
        /// The method is async void, so failures are logged here rather than seen by the caller.
        /// The in-flight set drops repeat events for a file already uploading.
        /// </summary>
        private static async void AutoUploadFile(string mhiFilePath)
        {
            var fileName = Path.GetFileName(mhiFilePath);
            var hiScoreID = Path.GetFileNameWithoutExtension(mhiFilePath);
            lock (autoUploadsInFlight)
            {
                if (autoUploadsInFlight.Contains(fileName)) return;
                autoUploadsInFlight.Add(fileName);
            }
            try
            {
                SetStatus("Uploading " + hiScoreID + "...");
                var result = await Leaderboard.UploadHiScore(mhiFilePath);
                SetStatus(result.Success ? "Uploaded " + hiScoreID + "!" : "Could not upload " + hiScoreID + ": " + result.Message);
            }
            catch (Exception ex)
            {
                Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
            }
            finally
            {
                lock (autoUploadsInFlight) autoUploadsInFlight.Remove(fileName);
            }
        }
        // handle updating the global rankings when the best race association/race lap .cr file changes
        private static void BestRaceTimeFileChanged(FileSystemEventArgs e)
        {
            if (BRTs.LoadFile(e.FullPath) != null)
            {
                BestRaceTimeChanged?.Invoke(new FileChangedEventArgs(e.FullPath));
            }
        }
        // handle updating the global time rankings when a best lap .cl file changes
        private static void BestLapTimeFileChanged(FileSystemEventArgs e)
        {
            if (BLTs.LoadFile(e.FullPath) != null)
            {
                BestLapTimeChanged?.Invoke(new FileChangedEventArgs(e.FullPath));
            }
        }

        public static async Task<bool> ImportFromHub(string playerName, string multiplayerHub)
        {
            // Asks the hub for every track, with laps 0 and the top 10 entries for this player.
            string target = multiplayerHub + "/gethiscores.php", query = "?t=all&l=0&p=" + Uri.EscapeDataString(playerName ?? "") + "&b=10";
            var result = await Hub.GetAsync(target + query);
            var serializer = new XmlSerializer(typeof(XmlHiScores));
            using (TextReader reader = new StringReader(result))
            {
                var hiScores = (XmlHiScores)serializer.Deserialize(reader);
                foreach (LeaderboardGroup group in hiScores.Groups)
                {
                    var track = group.Track;
                    var laps = int.Parse(group.Laps).ToString("D2");
                    // build the hiscore id
                    var hiscoreID = laps == "00" ? "blmm00" + track.Replace(" Reverse", "R").ToLower() : "brmm" + laps + track.Replace(" Reverse", "r").ToLower();
                    if (group.Rankings.Count > 0)
                    {
                        if (!Index.ContainsKey(hiscoreID))
                        {
                            Index.Add(hiscoreID, new HiScore(group.Rankings, hiscoreID));
                        }
                        else
                        {
                            foreach (var ranking in group.Rankings)
                            {
                                Index[hiscoreID].Rankings.Add(ranking);
                            }
                        }
                        Index[hiscoreID].Sort();
                    }
                }
            }
            return true;
        }

        public static async Task<HiScoreUploadResult> Upload(string hiScoresFolder)
        {
            if (Hub.urlBase == null)
            {
                SetStatus("No Multiplayer Hub has been configured.");
                return new HiScoreUploadResult { Message = "No Multiplayer Hub has been configured." };
            }
            if (!Directory.Exists(hiScoresFolder))
            {
                SetStatus("The highscores folder could not be found.");
                return new HiScoreUploadResult { Message = "The highscores folder could not be found." };
            }

            // This filter removes matches whose extension only begins with .mhi, which the
            // wildcard can let through.
            var hiScoreFileList = Directory.EnumerateFiles(hiScoresFolder, "*.mhi").Where(f => Path.GetExtension(f).EqualsNoCase(".mhi")).ToList();
            if (hiScoreFileList.Count == 0)
            {
                SetStatus("There were no highscore files to upload.");
                return new HiScoreUploadResult { Message = "There were no highscore files to upload." };
            }

            SetStatus($"Packing {hiScoreFileList.Count} highscore file{ (hiScoreFileList.Count == 1 ? "" : "s") }...");
            var result = await Leaderboard.UploadHiScores(hiScoreFileList);
            SetStatus(result.Success ? "Uploading Complete! " + result.Message : "Uploading Failed! " + result.Message);
            return result;
        }
    }
}
