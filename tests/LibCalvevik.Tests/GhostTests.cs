/*
 * Tests for recorded race ghosts (.mde files). They cover saving a ghost built from GhostPlayer
 * objects, listing it through the static Ghosts.Index, working out results from each player's
 * checkpoint block, round-tripping ghosts through a backup zip, and reading packet data from a
 * file that ends part-way through an entry. The Player helper builds the binary checkpoint block,
 * so lap and race times in the assertions follow from the lap times passed to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class GhostTests
    {
        /// <summary>
        /// A player whose 432-byte checkpoint block holds laps of the given milliseconds each.
        /// </summary>
        static GhostPlayer Player(string name, Controller controller, params int[] lapTimes)
        {
            // Block layout: 24 zero bytes, then 25 lap records of four ints (4 + 25 × 16 + 8 = 432
            // bytes counting the 8-byte tail). The four ints are two intermediate times, the
            // cumulative race time at the lap's end, and the lap time.
            var checkpoints = new BinaryWriter(new MemoryStream());
            checkpoints.Write(new byte[24]);
            int raceTime = 0;
            for (int lap = 0; lap < 25; lap++)
            {
                int previous = raceTime;
                raceTime += lap < lapTimes.Length ? lapTimes[lap] : 0;
                // Trace for laps 60000 and 61000: lap 0 writes 1000, 2000, 60000, 60000 and lap 1
                // writes 61000, 62000, 121000, 61000. Laps beyond the given times are all zeros.
                int[] sectors = lap < lapTimes.Length ? new[] { previous + 1000, previous + 2000, raceTime, lapTimes[lap] } : new int[4];
                foreach (int sector in sectors) checkpoints.Write(sector);
            }
            checkpoints.Write(new byte[8]);

            var player = new GhostPlayer
            {
                PlayerName = name,
                TeamName = "TEAM",
                Controller = controller,
                car = new Car("Titan", new CarColorScheme(Color.Red, Color.Green, Color.Blue)),
                CheckpointData = ((MemoryStream)checkpoints.BaseStream).ToArray()
            };
            player.Flags.IsActive = true;
            return player;
        }

        [Fact]
        public void SavedGhostIsListedWithItsResults()
        {
            using (var game = new TestGame())
            {
                var players = new List<GhostPlayer> { Player("Bob", Controllers.CPU, 65000, 65000), Player("Ace", Controllers.Keyboard, 60000, 61000) };
                new Ghost("Goldbridge", 2, players, 1).Save(game.PathOf(@"Demos\race.mde"));

                Ghosts.Load();

                Ghost ghost = Ghosts.Index.Single();
                Assert.Equal("Goldbridge", ghost.TrackName);
                // PlayerNames joins the names with ", " in list order.
                Assert.Equal("Bob, Ace", ghost.PlayerNames);
                Assert.Equal("Ace", ghost.RecordingPlayer.PlayerName);
                Assert.Equal("Single Race", ghost.RaceType);
                Assert.Equal("Ace", ghost.Winner.PlayerName);
                // 121000 ms gives 121 seconds, and the best lap of 60000 ms gives 60.
                Assert.Equal(121m, ghost.WinnerRaceTime);
                Assert.Equal(60m, ghost.BestLapTime);
                Assert.Equal(12, ghost.Winner.RaceResult.Points);
                // "ace" in lowercase still matches Ace, and Laps is given as a string. Cid is not
                // among the players, so the second filter fails.
                Assert.True(ghost.MatchesFilter(new GhostFilter { Player = "ace", Laps = "2" }));
                Assert.False(ghost.MatchesFilter(new GhostFilter { Player = "Cid" }));
            }
        }

        [Fact]
        public void BackupTakesTheProfilesGhostsAndRestoreBringsThemBack()
        {
            using (var game = new TestGame())
            using (var restored = new TestGame())
            {
                string backup = Path.Combine(restored.Folder, "backup.mhbak");
                Game.Folder = game.Folder;
                game.Write(@"Game\calvevik.cfg", "PlayerName Ace\n");
                new Ghost("Goldbridge", 1, new List<GhostPlayer> { Player("Ace", Controllers.Keyboard, 60000) }, 0).Save(game.PathOf(@"Demos\ace.mde"));
                new Ghost("Goldbridge", 1, new List<GhostPlayer> { Player("Bob", Controllers.Keyboard, 60000) }, 0).Save(game.PathOf(@"Demos\bob.mde"));
                Profiles.Load(Game.ProfilesFolder);
                string staging = Path.Combine(game.Folder, "staging");
                Directory.CreateDirectory(Path.Combine(staging, "Demos"));
                // Copies a ghost only when one of its player names contains a profile's
                // PlayerName. Only Ace has a profile, so ace.mde is staged and bob.mde is not.
                foreach (string filePath in Directory.EnumerateFiles(Game.GhostsFolder, "*.mde"))
                    if (Profiles.Index.Any(p => new Ghost(filePath).PlayerNames.Contains(p.PlayerName)))
                        File.Copy(filePath, Path.Combine(staging, "Demos", Path.GetFileName(filePath)));
                // Entries are stored relative to staging, as Demos/ace.mde, so extracting under
                // the restore folder puts them in its Demos folder.
                ZipFile.CreateFromDirectory(staging, backup);

                Game.Folder = restored.Folder;
                using (ZipArchive zip = ZipFile.OpenRead(backup))
                    foreach (ZipArchiveEntry entry in zip.Entries)
                        entry.ExtractToFile(Path.Combine(restored.Folder, entry.FullName), true);
                // Reads from the restore folder, so the single ghost found must be the one that
                // came out of the zip.
                Ghosts.Load();

                Assert.Equal("Ace", Ghosts.Index.Single().RecordingPlayer.PlayerName);
            }
        }

        [Fact]
        public void GhostDataStreamKeepsPacketTimestamps()
        {
            using (var game = new TestGame())
            {
                GhostPlayer ace = Player("Ace", Controllers.Keyboard, 60000);
                // Two packets stamped 1500 ms and 3000 ms as 4-byte ints, each with a 30-byte
                // payload of 0x60.
                foreach (int ms in new[] { 1500, 3000 })
                    ace.PacketData.Add(new GhostDataPacket(new byte[4], BitConverter.GetBytes(ms), Enumerable.Repeat((byte)0x60, 30).ToArray()));
                new Ghost("Goldbridge", 1, new List<GhostPlayer> { ace }, 0).Save(game.PathOf(@"Demos\ace.mde"));
                // A part of the next entry, as in a ghost the game is still writing.
                using (var stream = new FileStream(game.PathOf(@"Demos\ace.mde"), FileMode.Append))
                    stream.Write(new byte[10], 0, 10);

                // Loading on a worker with a 5-second wait makes a loader that stalls on the
                // trailing partial entry fail the test instead of hanging the run.
                Task<Ghost> load = Task.Run(() => new Ghost(game.PathOf(@"Demos\ace.mde"), true, true));
                Assert.True(load.Wait(5000));
                Ghost ghost = load.Result;

                // Packet stamps read back in seconds: 1500 ms gives 1.5 and 3000 ms gives 3.
                Assert.Equal(new[] { 1.5m, 3m }, ghost.Players[0].PacketData.Select(p => p.RaceTimestamp));
                Assert.Equal(3, ghost.Players[0].PacketData[0].Gear);
            }
        }
    }
}
