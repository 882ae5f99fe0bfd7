using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace LibCalvevik.Tests
{
    public class HubTests
    {
        /// <summary>
        /// The hub stand-in on a free port, with Hub.urlBase pointing at it.
        /// </summary>
        private sealed class RunningHub : IDisposable
        {
            private readonly HubServer server = new HubServer();

            public RunningHub()
            {
                int port = TestGame.FreePort();
                server.Start(port);
                Hub.urlBase = "http://127.0.0.1:" + port;
            }

            public void Dispose()
            {
                server.Stop();
                // urlBase is static and shared, so it is cleared for the tests that run next.
                Hub.urlBase = null;
            }
        }

        /// <summary>
        /// A 3-lap RedRock ghost recorded by Ace.
        /// </summary>
        private static string SaveGhost(string path)
        {
            // A zeroed checkpoint block of the 432-byte size the ghost format uses.
            var player = new GhostPlayer { PlayerName = "Ace", TeamName = "", car = new Car("Titan", new CarColorScheme()), Controller = Controllers.Keyboard, CheckpointData = new byte[432] };
            player.Flags.IsActive = true;
            new Ghost("RedRock", 3, new List<GhostPlayer> { player }, 0).Save(path);
            return path;
        }

        /// <summary>
        /// Writes the command to a temporary script, runs it with sh and waits for it to end, so
        /// the test needs an sh on the PATH.
        /// </summary>
        private static void Sh(string command)
        {
            string script = Path.GetTempFileName();
            File.WriteAllText(script, command);
            Process.Start("sh", script).WaitForExit();
            File.Delete(script);
        }

        [Fact]
        public async Task UploadedHiScoresComeBackOnTheirTracksBoard()
        {
            using (var game = new TestGame())
            using (new RunningHub())
            {
                // Goldbridge gets two rankings and Atlantika one. The Goldbridge board must
                // include Fast, matched on race time 298.125 rather than lap time 59.25.
                new HiScore(new List<Ranking> { new Ranking("Slow", "Titan", 61m, 305.5m), new Ranking("Fast", "Avalanche", 59.25m, 298.125m) }, "BRMM05Goldbridge").Save();
                new HiScore(new List<Ranking> { new Ranking("Other", "Titan", 50m, 250m) }, "BRMM05Atlantika").Save();

                HiScoreUploadResult upload = await HiScores.Upload(Game.HiScoresFolder);
                HiScoreBoard board = await Leaderboard.GetTrackHiScores("Goldbridge", 5, "All", "all");

                Assert.True(upload.Success, upload.Message);
                Assert.True(board.Success, board.Message);
                Assert.Contains(board.Entries, e => e.Player == "Fast" && e.Car == "Avalanche" && e.Time == 298.125m);
            }
        }

        [Fact]
        public async Task UploadedGhostAppearsInTheLatestGhosts()
        {
            using (var game = new TestGame())
            using (new RunningHub())
            {
                string path = SaveGhost(game.PathOf(@"Demos\race1.mde"));

                GhostUploadResult upload = await OnlineGhosts.UploadGhost(path);
                XmlGhostList latest = await OnlineGhosts.GetOnlineGhostsLatest(10);

                Assert.True(upload.Success, upload.Message);
                // Single passes because each RunningHub starts a new, empty HubServer.
                XmlGhost ghost = Assert.Single(latest.Items);
                Assert.Equal("RedRock", ghost.trackName);
                Assert.Equal("Ace", ghost.recordingPlayer);
            }
        }

        [Fact]
        public async Task UnreachableHubIsReportedInsteadOfThrown()
        {
            using (var game = new TestGame())
            {
                // FreePort finds a port but nothing is started on it, so every request fails to
                // connect.
                Hub.urlBase = "http://127.0.0.1:" + TestGame.FreePort();
                new HiScore(new List<Ranking> { new Ranking("Ace", "Titan", 60m, 300m) }, "BRMM05Goldbridge").Save();

                HiScoreBoard board = await Leaderboard.GetTrackHiScores("Goldbridge", 5, "All", "all");
                HiScoreUploadResult upload = await HiScores.Upload(Game.HiScoresFolder);
                // Cleared before the assertions so a failing assertion cannot leave urlBase
                // pointing at the dead port.
                Hub.urlBase = null;

                Assert.False(board.Success);
                Assert.StartsWith("The leaderboard could not be fetched", board.Message);
                Assert.False(upload.Success);
                Assert.StartsWith("The upload failed", upload.Message);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task WatcherRenamesANewGhostAndUploadsItOnlyWithTheHubOn(bool hubOn)
        {
            using (var game = new TestGame())
            using (new RunningHub())
            {
                // Mono's watcher takes the library's "<folder>\Demos" literally: that becomes the real folder, Demos a link to it.
                Sh($"mv '{game.Folder}/Demos' '{game.Folder}\\Demos' && ln -s '{game.Folder}\\Demos' '{game.Folder}/Demos'");
                // TrySetResult keeps the first path reported and ignores later calls instead of
                // throwing.
                var found = new TaskCompletionSource<string>();
                Ghosts.NewGhostFoundHandler handler = args => found.TrySetResult(args.FilePath);
                Ghosts.AutoRename = Ghosts.AutoUpload = true;
                Hub.IsOnline = hubOn;
                Ghosts.NewGhostFound += handler;
                Ghosts.Watch();
                // A ghost whose new name is taken fails to be renamed; the watcher goes on.
                File.WriteAllText(game.PathOf(@"Demos\20010101000000_redrock3_Ace.mde"), "");
                File.SetLastWriteTime(SaveGhost(game.PathOf(@"Demos\taken.mde")), new DateTime(2001, 1, 1));
                await Task.Delay(7000);

                string path = SaveGhost(game.PathOf(@"Demos\race1.mde"));
                // Builds the expected name the same way: the last write time as yyyyMMddHHmmss,
                // then the lowercase track name with its lap count, then the recording player.
                string name = File.GetLastWriteTime(path).ToString("yyyyMMddHHmmss") + "_redrock3_Ace.mde";
                // Waits up to 15 seconds. WhenAny returns whichever task finishes first, so raised
                // is false on timeout.
                bool raised = await Task.WhenAny(found.Task, Task.Delay(15000)) == found.Task;
                Ghosts.StopWatching();
                Ghosts.NewGhostFound -= handler;
                // Resets the shared static flags before any assertion can fail.
                Ghosts.AutoRename = Ghosts.AutoUpload = Hub.IsOnline = false;

                Assert.True(raised);
                Assert.EndsWith(name, found.Task.Result);
                Assert.True(File.Exists(game.PathOf(@"Demos\" + name)));
                Assert.False(File.Exists(path));
                // With the hub on, the renamed ghost has been uploaded. With it off, the hub lists
                // nothing.
                Assert.Equal(hubOn ? new[] { "RedRock" } : new string[0], (await OnlineGhosts.GetOnlineGhostsLatest(10)).Items.Select(g => g.trackName));
                // Removes the real folder that the Demos link points to.
                Sh($"rm -r '{game.Folder}\\Demos'");
            }
        }

        [Fact]
        public async Task WithTheHubOffTheUploadsSaySo()
        {
            using (var game = new TestGame())
            {
                // With no hub configured, both uploads return the same message.
                Hub.urlBase = null;
                string path = SaveGhost(game.PathOf(@"Demos\race1.mde"));

                Assert.Equal("No Multiplayer Hub has been configured.", (await OnlineGhosts.UploadGhost(path)).Message);
                Assert.Equal("No Multiplayer Hub has been configured.", (await HiScores.Upload(Game.HiScoresFolder)).Message);
            }
        }
    }
}
