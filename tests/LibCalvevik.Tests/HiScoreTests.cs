/*
 * Tests for the hi-score boards (.mhi), best-lap files (.cl) and best-race files (.cr). A board
 * saved from a HiScore is written encrypted under the HiScores folder with its id as the file
 * name, and is read back through HiScores.Index, whose keys are the lowercased id. Boards saved
 * elsewhere can be pulled in with LoadFolder and merged by Consolidate. The best-lap and best-race
 * files are read by BLTs and BRTs, with the race file's name built from the track and its default
 * lap count.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class HiScoreTests
    {
        [Fact]
        public void SavedHiScoreIsEncryptedAndLoadsBack()
        {
            using (var game = new TestGame())
            {
                HiScores.Load();
                // One ranking: player, car, lap time, race time. Save with no path writes
                // HiScores\BRMM05Goldbridge.mhi, the path checked below.
                new HiScore(new List<Ranking> { new Ranking("Ace", "Titan", 61.25m, 310.5m) }, "BRMM05Goldbridge").Save();

                HiScores.Load();
                // The watcher reloads a changed file by its path.
                HiScores.LoadFile(game.PathOf(@"HiScores\BRMM05Goldbridge.mhi"));

                string path = game.PathOf(@"HiScores\BRMM05Goldbridge.mhi");
                Assert.Equal(564, new FileInfo(path).Length);
                Assert.True(TBL.IsEncrypted(path));
                // The saved id was mixed case, but the Index key is its lowercase form.
                List<Ranking> rankings = HiScores.Index["brmm05goldbridge"].Rankings;
                Assert.Equal(10, rankings.Count);
                Assert.Equal("Ace", rankings[0].PlayerName);
                Assert.Equal("Titan", rankings[0].CarName);
                Assert.Equal(61.25m, rankings[0].LapTime);
                Assert.Equal(310.5m, rankings[0].RaceTime);
                // Saving into a folder that does not exist returns null instead of throwing.
                Assert.Null(HiScores.Index["brmm05goldbridge"].Save(game.PathOf(@"Missing\BRMM05Goldbridge.mhi")));
            }
        }

        [Fact]
        public void ImportedRaceTimesConsolidateIntoBestLapsAndSave()
        {
            using (var game = new TestGame())
            {
                HiScores.Load();
                // An empty board for BLMM00Goldbridge is saved and loaded so Consolidate has a
                // board to fill.
                new HiScore(new List<Ranking>(), "BLMM00Goldbridge").Save();
                HiScores.Load();
                Directory.CreateDirectory(game.PathOf("Imported"));
                // The imported board is saved outside HiScores, so only LoadFolder brings it into
                // the Index.
                new HiScore(new List<Ranking> { new Ranking("Ace", "Titan", 61.25m, 310.5m) }, "SRHM05Goldbridge")
                    .Save(game.PathOf(@"Imported\SRHM05Goldbridge.mhi"));

                HiScores.LoadFolder(game.PathOf("Imported"));
                // Refresh runs on every loaded board before Consolidate. The keys are copied with
                // ToList before the loop.
                foreach (string id in HiScores.Index.Keys.ToList()) HiScores.Index[id].Refresh();
                HiScores.Consolidate();
                // Save and the reload after it make the assertions check what was written to disk.
                HiScores.Save();
                HiScores.Load();

                // After consolidation, Ace's lap from the SRHM05 board is the top entry of the
                // BLMM00 board.
                Ranking best = HiScores.Index["blmm00goldbridge"].Rankings[0];
                Assert.Equal("Ace", best.PlayerName);
                Assert.Equal(61.25m, best.LapTime);
            }
        }

        [Fact]
        public void BestLapAndRaceTimesLoadPerTrack()
        {
            using (var game = new TestGame())
            {
                game.Write(@"Game\goldbridge.trk", "ID 4\nTrackName Goldbridge\nLaps 3\n");
                Tracks.Load(Game.TracksFolder);
                new BLT { Time = 61.25m, Checkpoints = { 20.5m, 40.75m } }.Save(game.PathOf(@"HiScores\GoldbridgeR.cl"));
                // Best-race layout: an int 0, the total race time in ms, then per lap an int lap
                // time and 16 bytes. Three laps are written, followed by 23 zeroed 20-byte lap
                // slots.
                using (var writer = new BinaryWriter(File.Create(game.PathOf(@"HiScores\Goldbridge03.cr"))))
                {
                    writer.Write(0);
                    // 190500 ms reads back as 190.5 seconds.
                    writer.Write(190500);
                    foreach (int lap in new[] { 64000, 63000, 63500 })
                    {
                        writer.Write(lap);
                        writer.Write(new byte[16]);
                    }
                    writer.Write(new byte[23 * 20]);
                }

                BLTs.Load(Game.HiScoresFolder);
                BRTs.Load(Game.HiScoresFolder);

                BLT bestLap = BLTs.GetBLT("GoldbridgeR");
                Assert.Equal(61.25m, bestLap.Time);
                Assert.Equal(new[] { 20.5m, 40.75m }, bestLap.Checkpoints);
                // The track's Laps 3 makes the default lap count 3, which selects Goldbridge03.cr.
                BRT bestRace = BRTs.GetBRT("Goldbridge", Tracks.GetTSLDefaultLaps("Goldbridge"));
                Assert.Equal(190.5m, bestRace.Time);
                // Only the three laps written before the zero padding are counted.
                Assert.Equal(3, bestRace.laps.Count);
            }
        }
    }
}
