/*
 * Loads a ten-row high score table from a decrypted .mhi file, merges in rows from related modes
 * held in HiScores.Index, pads it with ten filler rows, then sorts and dedupes it. It writes the
 * first ten rows back as a 560-byte image, optionally encrypted. Save runs Refresh, then
 * Consolidate when HiScores.AutoConsolidate is set, then FormMHIData, and that order keeps at
 * least ten rows in the list. The export methods write the current rows as delimited text, and
 * Upload sends the file on disk through Leaderboard. Progress goes out through the static
 * StatusChanged event, which every instance shares.
 */
using Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LibCalvevik
{
    /// <summary>
    /// The ID is the file name without extension. For BRMM02pb, characters 4 and 5 give Laps "02"
    /// and everything from index 6 gives Track "pb", so IDs shorter than six characters make those
    /// properties throw.
    /// </summary>
    public class HiScore
    {
        /// <summary>
        /// An event handler for the status changed event
        /// </summary>
        public static event EventHandler StatusChanged;
        /// <summary>
        /// Raises StatusChanged with the HiScores type as sender rather than this instance, so the
        /// table's ID reaches handlers only inside the message text.
        /// </summary>
        private static void SetStatus(string status)
        {
            LoadingEventArgs args = new LoadingEventArgs(status);
            StatusChanged?.Invoke(typeof(HiScores), args);
        }

        /// <summary>
        /// The full path to this high score's file
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// This high score's id, derived from the filename (e.g BLMM00pb, to represent Pacific Bay, BLMM00)
        /// </summary>
        public string HiscoreID { get { return Path.GetFileNameWithoutExtension(FilePath); } }
        /// <summary>
        /// The track this high score applies to
        /// </summary>
        public string Track { get { return HiscoreID.Substring(6, HiscoreID.Length - 6); } }
        /// <summary>
        /// The mode/difficulty of this high score (i.e laps)
        /// BLMM00 = best lap (all laps) time
        /// For race high score files, the first two chars in HiscoreID represent the # laps for race times (e.g BRMM02 for 2 laps)
        /// </summary>
        public string Laps { get { return HiscoreID.Substring(4, 2); } }
        /// <summary>
        /// The time rankings for this high score
        /// </summary>
        public List<Ranking> Rankings { get; set; } = new List<Ranking>();
        /// <summary>
        /// FilePath stays null here, so HiscoreID, Track and Laps throw until it is set.
        /// </summary>
        public HiScore() { }
        /// <summary>
        /// Parses at once, so the rankings are loaded when the constructor returns.
        /// </summary>
        public HiScore(string filePath)
        {
            FilePath = filePath;
            Parse();
        }
        /// <summary>
        /// Does not read any file, and the list passed in is used directly rather than copied. The
        /// path is built from Game.HiScoresFolder and the ID so that Save and the ID-derived
        /// properties work.
        /// </summary>
        public HiScore(List<Ranking> rankings, string hiscoreID)
        {
            Rankings = rankings;
            FilePath = Game.HiScoresFolder + "\\" + hiscoreID + ".mhi";
        }

        /// <summary>
        /// Reads ten fixed 56-byte records. Each starts at i*56, with a 24-byte player name at +4,
        /// a 16-byte car name at +28, the lap time at +48 and the race time at +52. A missing file
        /// leaves Rankings empty but still reports Loaded.
        /// </summary>
        private void Parse()
        {
            SetStatus("Loading " + HiscoreID + "...");
            if (File.Exists(FilePath))
            {
                byte[] data = TBL.DecryptMHI(FilePath);
                for (int i = 0; i < 10; i++)
                {
                    Ranking item = new Ranking();
                    // Record 3 starts at 168, so its car name is bytes 196 to 211.
                    int recordOffset = (i * 56);
                    item.PlayerName = data.Skip(4 + recordOffset).Take(24).ToArray().TrimToNull();
                    item.CarName = data.Skip(28 + recordOffset).Take(16).ToArray().TrimToNull();
                    // Stored integers are divided by 1000, so 83456 becomes 83.456.
                    item.LapTime = ((decimal)data.Skip(48 + recordOffset).Take(4).ToArray().ToInt()) / 1000;
                    item.RaceTime = ((decimal)data.Skip(52 + recordOffset).Take(4).ToArray().ToInt()) / 1000;
                    // tidy up
                    if (item.PlayerName.Contains('\0')) { item.PlayerName = item.PlayerName.Substring(0, item.PlayerName.IndexOf('\0')); }
                    if (item.CarName.Contains('\0')) { item.CarName = item.CarName.Substring(0, item.CarName.IndexOf('\0')); }
                    Rankings.Add(item);
                }
            }
            SetStatus("Loaded " + HiscoreID + ".");
        }

        /// <summary>
        /// Appends rows from other loaded tables for the same track, and other prefixes collect
        /// nothing. A best-lap ID collects the BRMM, SREM, SRMM and SRHM IDs for 1 to 25 laps,
        /// which is 100 candidate IDs. A best-race ID collects the three SR IDs with its own lap
        /// count. IDs not present in the index are skipped.
        /// </summary>
        public void AggregateFromAllModes()
        {
            List<string> modes = new List<string>();
            // importing from best lap (any laps)? aggregation of all other modes
            if (HiscoreID.ToUpper().StartsWith("BLMM"))
            {
                for (int i = 1; i <= 25; i++)
                {
                    // For i = 3 and track pb this adds BRMM03pb, which is looked up below as
                    // brmm03pb.
                    modes.Add($"BRMM{i:D2}{Track}");
                    modes.Add($"SREM{i:D2}{Track}");
                    modes.Add($"SRMM{i:D2}{Track}");
                    modes.Add($"SRHM{i:D2}{Track}");
                }
            }
            // importing from best race? aggregate scavenger/mixed/halo
            else if (HiscoreID.ToUpper().StartsWith("BRMM"))
            {
                modes.Add("SREM" + Laps + Track);
                modes.Add("SRMM" + Laps + Track);
                modes.Add("SRHM" + Laps + Track);
            }
            // The index keys are lower case.
            foreach (string mode in modes.Select(m => m.ToLower()))
            {
                if (HiScores.Index.ContainsKey(mode))
                {
                    foreach (Ranking rank in HiScores.Index[mode].Rankings)
                    {
                        // The same Ranking objects are added, not copies, so a change to a row
                        // shows in both tables.
                        Rankings.Add(rank);
                    }
                }
            }
        }

        /// <summary>
        /// Adds ten filler rows with lap times 240 to 249 and race time equal to lap time times the
        /// lap count parsed from Laps; if that gives 2, the second row's race time is 482. These
        /// rows guarantee FormMHIData has ten rows to read.
        /// </summary>
        public void AddDummies()
        {
            int lapCount = Laps.ToInt();
            Rankings.Add(new Ranking() { PlayerName = "DI dude 1", CarName = "Serpent", LapTime = 240, RaceTime = 240 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 2", CarName = "Titan", LapTime = 241, RaceTime = 241 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 3", CarName = "Avalanche", LapTime = 242, RaceTime = 242 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 4", CarName = "Kobra X3", LapTime = 243, RaceTime = 243 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 5", CarName = "R-Build 2", LapTime = 244, RaceTime = 244 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 6", CarName = "ASC II", LapTime = 245, RaceTime = 245 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 7", CarName = "Python V12", LapTime = 246, RaceTime = 246 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 8", CarName = "Resonic", LapTime = 247, RaceTime = 247 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 9", CarName = "Asc", LapTime = 248, RaceTime = 248 * lapCount });
            Rankings.Add(new Ranking() { PlayerName = "DI dude 10", CarName = "Adder MK2", LapTime = 249, RaceTime = 249 * lapCount });
        }

        /// <summary>
        /// BLMM00 tables are ordered by lap time and all others by race time, fastest first.
        /// List.Sort is unstable, so rows with equal times may swap.
        /// </summary>
        public void Sort()
        {
            if (HiscoreID.StartsWithCaseIns("BLMM00"))
            {
                Rankings.Sort(delegate (Ranking x, Ranking y) { return x.LapTime.CompareTo(y.LapTime); });
            }
            else
            {
                Rankings.Sort(delegate (Ranking x, Ranking y) { return x.RaceTime.CompareTo(y.RaceTime); });
            }
        }

        /// <summary>
        /// Walks from the end so RemoveAt never shifts a row still to be visited. The key joins
        /// player, car and both times, so among identical rows the one with the highest index
        /// stays.
        /// </summary>
        public void RemoveDuplicates()
        {
            List<string> rankHashes = new List<string>();
            for (int i = Rankings.Count - 1; i >= 0; i--)
            {
                string rankHash = Rankings[i].PlayerName + Rankings[i].CarName + Rankings[i].LapTime.ToString() + Rankings[i].RaceTime.ToString();
                if (rankHashes.Contains(rankHash))
                {
                    // remove dupes
                    Rankings.RemoveAt(i);
                }
                else
                {
                    rankHashes.Add(rankHash);
                }
            }
        }

        /// <summary>
        /// Refresh the timings list - this methods can be called if hiscores need to be refreshed/reconstructed
        /// </summary>
        public void Refresh()
        {
            // Each call appends aggregated rows and dummies again. Those repeats match rows
            // already present, so RemoveDuplicates, run last, drops them.
            AggregateFromAllModes();
            AddDummies();
            Sort();
            RemoveDuplicates();
        }
        /// <summary>
        /// Removes duplicate records for the same player. Only fastest timing is persisted.
        /// </summary>
        public void Consolidate()
        {
            // Keeps the first row for each player and car pair, so after Sort the fastest
            // survives, but the same player in two cars keeps two rows. The ten dummies all have
            // different pairs, so at least ten rows remain.
            List<Ranking> rankings = new List<Ranking>();
            List<string> playersCars = new List<string>();
            foreach (Ranking ranking in Rankings)
            {
                if (!playersCars.Contains(ranking.PlayerName + ranking.CarName))
                {
                    playersCars.Add(ranking.PlayerName + ranking.CarName);
                    rankings.Add(ranking);
                }
            }
            Rankings = rankings;
        }
        /// <summary>
        /// Save this high score back to it's original location
        /// </summary>
        public byte[] Save()
        {
            // Overwrites the source file with encrypted data.
            return Save(FilePath, true);
        }
        /// <summary>
        /// Save this high score to a new location
        /// </summary>
        /// <param name="outputPath"></param>
        public byte[] Save(string outputPath, bool encrypt = true)
        {
            // Refresh, Consolidate and FormMHIData change or read Rankings outside the try, so
            // their exceptions reach the caller instead of producing null.
            Refresh();
            if (HiScores.AutoConsolidate) { Consolidate(); }
            byte[] mhiData = FormMHIData();
            byte[] data = new byte[0];
            try
            {
                if (encrypt)
                {
                    // The encryptor receives FilePath, not outputPath, even when saving elsewhere.
                    data = TBL.EncryptMHI(mhiData, FilePath);
                }
                SetStatus("Saving " + HiscoreID + "...");
                using (BinaryWriter writer = new BinaryWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write)))
                {
                    // Writes the encrypted bytes or the plain 560-byte image, depending on
                    // encrypt.
                    writer.Write(encrypt ? data : mhiData);
                    writer.Close();
                }
                SetStatus("Saved " + HiscoreID + ".");
            }
            catch (Exception ex)
            {
                Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
                return null;
            }

            // The plain, unencrypted bytes are returned; null means the write failed.
            return mhiData;
        }

        /// <summary>
        /// Builds ten 56-byte records mirroring the layout Parse reads: a zero int at +0, the name
        /// at +4, the car at +28, the constant 13 at +44, and lap and race times in thousandths at
        /// +48 and +52. Only the first ten rows are written, and names are copied by string length,
        /// so they must fit their 24- and 16-byte fields.
        /// </summary>
        private byte[] FormMHIData()
        {
            byte[] mhiFile = new byte[560];
            for (int i = 0; i < 10; i++)
            {
                // hackneyed
                Array.Copy(0.ToByteArray(), 0, mhiFile, 56 * i, 4);
                Array.Copy(Rankings[i].PlayerName.ToByteArray(), 0, mhiFile, 56 * i + 4, Rankings[i].PlayerName.Length);
                Array.Copy(Rankings[i].CarName.ToByteArray(), 0, mhiFile, 56 * i + 4 + 24, Rankings[i].CarName.Length);
                Array.Copy(13.ToByteArray(), 0, mhiFile, 56 * i + 4 + 24 + 16, 4);
                // The int cast truncates, so 83.4567 × 1000 = 83456.7 is stored as 83456.
                Array.Copy(((int)(Rankings[i].LapTime * 1000)).ToByteArray(), 0, mhiFile, 56 * i + 4 + 24 + 16 + 4, 4);
                Array.Copy(((int)(Rankings[i].RaceTime * 1000)).ToByteArray(), 0, mhiFile, 56 * i + 4 + 24 + 16 + 4 + 4, 4);
            }
            return mhiFile;
        }
        public string ExportCSVFile(string outputPath)
        {
            return ExportTextFile(outputPath, ",");
        }
        public string ExportTabSeparatedFile(string outputPath)
        {
            return ExportTextFile(outputPath);
        }
        public string ExportPipeSeparatedFile(string outputPath)
        {
            return ExportTextFile(outputPath, "|");
        }
        /// <summary>
        /// Writes a header and one line per row while building the same text in memory. On an error
        /// it logs and returns whatever lines were built, which may be none.
        /// </summary>
        public string ExportTextFile(string outputPath, string delimiter = "\t")
        {
            string fileContents = "";
            try
            {
                SetStatus("Exporting " + HiscoreID + "...");
                using (StreamWriter writer = new StreamWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write)))
                {
                    Action<string> lineWriter = text =>
                    {
                        fileContents += text + Environment.NewLine;
                        writer.WriteLine(text);
                    };
                    var headers = "Player Name" + delimiter + "Car" + delimiter + "Lap Time" + delimiter + "Race Time";
                    lineWriter(headers);
                    foreach (Ranking ranking in Rankings)
                    {
                        // Times use decimal's default ToString, so their format follows the
                        // current culture.
                        lineWriter(ranking.PlayerName + delimiter + ranking.CarName + delimiter + ranking.LapTime + delimiter + ranking.RaceTime);
                    }
                    writer.Close();
                }
                SetStatus("Exported " + HiscoreID + ".");
            }
            catch (Exception ex)
            {
                Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
            }
            return fileContents;
        }

        /// <summary>
        /// Uploads the file at FilePath as it is on disk, so in-memory changes to Rankings are not
        /// sent until saved.
        /// </summary>
        public async Task<HiScoreUploadResult> Upload()
        {
            SetStatus("Uploading " + HiscoreID + "...");
            var result = await Leaderboard.UploadHiScore(FilePath);
            SetStatus(result.Success ? "Uploaded " + HiscoreID + "." : "Could not upload " + HiscoreID + ": " + result.Message);
            return result;
        }
    }
}
