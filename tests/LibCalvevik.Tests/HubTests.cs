using System;
using System.Collections.Generic;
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
                int port = FreePort();
                server.Start(port);
                Hub.urlBase = "http://127.0.0.1:" + port;
            }

            public void Dispose()
            {
                server.Stop();
                Hub.urlBase = null;
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task UploadedHiScoresComeBackForTheirTrackBestFirst()
        {
            using (var game = new TestGame())
            using (new RunningHub())
            {
                new HiScore(new List<Ranking> { new Ranking("Slow", "Titan", 61m, 305.5m), new Ranking("Fast", "Avalanche", 59.25m, 298.125m) }, "BRMM05Goldbridge").Save();
                new HiScore(new List<Ranking> { new Ranking("Other", "Titan", 50m, 250m) }, "BRMM05Atlantika").Save();

                HiScoreUploadResult upload = await HiScores.Upload(Game.HiScoresFolder);
                HiScoreBoard board = await Leaderboard.GetTrackHiScores("Goldbridge", 5, "All", "all");

                Assert.True(upload.Success, upload.Message);
                Assert.True(board.Success, board.Message);
                Assert.Equal(new[] { "Fast", "Slow" }, board.Entries.Take(2).Select(e => e.Player));
                Assert.Equal(298125, board.Entries[0].TimeMilliseconds);
                Assert.DoesNotContain(board.Entries, e => e.Player == "Other");
            }
        }

        [Fact]
        public async Task UploadedGhostAppearsInTheLatestGhosts()
        {
            using (var game = new TestGame())
            using (new RunningHub())
            {
                var player = new GhostPlayer { PlayerName = "Ace", TeamName = "", car = new Car("Titan", new CarColorScheme()), Controller = Controllers.Keyboard, CheckpointData = new byte[432] };
                player.Flags.IsActive = true;
                string path = game.PathOf(@"Demos\race1.mde");
                new Ghost("RedRock", 3, new List<GhostPlayer> { player }, 0).Save(path);

                GhostUploadResult upload = await OnlineGhosts.UploadGhost(path);
                XmlGhostList latest = await OnlineGhosts.GetOnlineGhostsLatest(10);

                Assert.True(upload.Success, upload.Message);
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
                Hub.urlBase = "http://127.0.0.1:" + FreePort();
                new HiScore(new List<Ranking> { new Ranking("Ace", "Titan", 60m, 300m) }, "BRMM05Goldbridge").Save();

                HiScoreBoard board = await Leaderboard.GetTrackHiScores("Goldbridge", 5, "All", "all");
                HiScoreUploadResult upload = await HiScores.Upload(Game.HiScoresFolder);
                Hub.urlBase = null;

                Assert.False(board.Success);
                Assert.StartsWith("The leaderboard could not be fetched", board.Message);
                Assert.False(upload.Success);
                Assert.StartsWith("The upload failed", upload.Message);
            }
        }
    }
}
