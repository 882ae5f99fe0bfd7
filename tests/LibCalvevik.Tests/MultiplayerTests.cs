/*
 * Runs ServerConnection against a LobbyServer started on a free local port in each test, and waits
 * on events or polls with a fixed timeout instead of sleeping. Helpers start the server, join a
 * player and wait for the ID the server assigns, and arm a wait for one exact chat line before the
 * action that should produce it. The tests cover lobby queries with and without a listener,
 * pinging through a bookmark, chat and leave notices between two players, and closing every
 * registered connection.
 */
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LibCalvevik;
using Stubs;
using Xunit;

namespace LibCalvevik.Tests
{
    /// <summary>
    /// Jobs 12-14 against the stand-in lobby server on 127.0.0.1.
    /// </summary>
    public class MultiplayerTests
    {
        /// <summary>
        /// Upper bound for each wait, so a broken exchange fails the test instead of hanging it.
        /// </summary>
        private const int TIMEOUT_MS = 5000;

        private static LobbyServer Serve(int port)
        {
            var server = new LobbyServer();
            server.Start(port);
            return server;
        }

        private static ServerConnection Join(int port, string nickname)
        {
            var conn = new ServerConnection("Local", "127.0.0.1", port, nickname);
            var joined = new ManualResetEventSlim();
            // Subscribed before EnterLobby so an ID assigned at once is not missed.
            conn.PlayerIDAssigned += (s, e) => joined.Set();
            conn.EnterLobby();
            Assert.True(joined.Wait(TIMEOUT_MS));
            Assert.True(conn.Established);
            return conn;
        }

        private static ManualResetEventSlim Hears(ServerConnection conn, string text, Color color)
        {
            var heard = new ManualResetEventSlim();
            // Both text and colour must match, so other lines arriving meanwhile do not set the
            // event.
            conn.ChatMessageReceived += (s, e) => { if (e.MessageText == text && e.MessageColor == color) heard.Set(); };
            return heard;
        }

        [Fact]
        public void TestConnectionGetsALobbyOnlyWhereAServerListens()
        {
            int port = TestGame.FreePort();
            // With nothing listening on the port, the one-off query returns null instead of a
            // lobby.
            Assert.Null(new ServerConnection("Local", "127.0.0.1", port, "").GetLobbyInfoOnce());
            using (Serve(port))
                Assert.Equal("Ruhrstadt", new ServerConnection("Local", "127.0.0.1", port, "").GetLobbyInfoOnce().PlayerList.TrackName);
        }

        [Fact]
        public void PingingABookmarkedServerShowsWhoIsOnline()
        {
            int port = TestGame.FreePort();
            using (var game = new TestGame())
            using (Serve(port))
            {
                new ServerBookmark("Local", "127.0.0.1", port).Save(game.PathOf(@"AddressBook\local.npc"));
                ServerBookmarks.Load(Game.AddressbookFolder);
                ServerBookmark bookmark = ServerBookmarks.Index.Single();
                ServerConnection bob = Join(port, "@_Bob");

                var ping = new ServerConnection(bookmark.Name, bookmark.Address, bookmark.PortNumber, "@_Me");
                var replied = new ManualResetEventSlim();
                OnlineSession lobby = null;
                ping.ServerLobbyReplied += (s, e) => { lobby = e.LobbyInfo; replied.Set(); };
                // Background, so the loop cannot keep the process alive on its own.
                ping.PingThread = new Thread(ping.RequestLobbyInfoLoop) { IsBackground = true };
                ping.PingThread.Start();
                Assert.True(replied.Wait(TIMEOUT_MS));
                ping.PingThread.Abort();
                ping.Dispose();
                bob.Dispose();

                // Only Bob counts: the pinging connection asked for lobby info without entering
                // the lobby.
                Assert.Equal(1, lobby.PlayerList.CountOnlinePlayers());
                Assert.Equal("@_Bob", lobby.PlayerList.GetOnlinePlayerNames());
            }
        }

        [Fact]
        public void TwoPlayersInOneLobbyChatAndSeeALeave()
        {
            int port = TestGame.FreePort();
            using (new TestGame())
            using (Serve(port))
            {
                Profiles.activeProfile = Profile.FromScratch();
                Profiles.activeProfile.PlayerColor = Color.FromArgb(10, 20, 30);
                ServerConnection bob = Join(port, "@_Bob");
                var bothIn = new ManualResetEventSlim();
                // Bob listens before Alice joins, so the update listing both players is caught.
                bob.LobbyInfoUpdated += (s, e) => { if (e.LobbyInfo.PlayerList.CountOnlinePlayers() == 2) bothIn.Set(); };
                ServerConnection alice = Join(port, "@_Alice");
                Assert.True(bothIn.Wait(TIMEOUT_MS));
                // Player slots can be null, hence p?. in the search.
                OnlinePlayer seen = bob.LobbyInfo.PlayerList.Players.Single(p => p?.PlayerName == "@_Alice");
                Assert.Equal("TEAM", seen.TeamName);
                // The colour comes from the active profile packed as 0xRRGGBB: 10, 20, 30 give
                // 0x0A141E.
                Assert.Equal(0x0A141E, seen.PlayerColor);

                ManualResetEventSlim chat = Hears(bob, "@_Alice: hello", Color.FromArgb(10, 20, 30));
                alice.SendChat("hello");
                Assert.True(chat.Wait(TIMEOUT_MS));
                // ChatHistory is locked while read, since it is filled as messages arrive.
                lock (bob.ChatHistory)
                    Assert.Contains(bob.ChatHistory, m => m.MessageText == "@_Alice: hello");

                ManualResetEventSlim left = Hears(bob, "@_Alice left the lobby.", Color.FromArgb(224, 104, 32));
                alice.Leave();
                Assert.True(left.Wait(TIMEOUT_MS));
                Assert.False(alice.Established);
                // A fresh legacy lobby request shows Bob alone after Alice left.
                bob.RequestLobbyInfo_Legacy();
                Assert.Equal("@_Bob", bob.LobbyInfo.PlayerList.GetOnlinePlayerNames());
                bob.Dispose();
            }
        }

        [Fact]
        public void ClosingLeavesEveryConnectionAlsoOnesThatNeverJoined()
        {
            int port = TestGame.FreePort();
            using (new TestGame())
            using (Serve(port))
            {
                Join(port, "@_Bob");
                var ping = new ServerConnection("Local", "127.0.0.1", port, "@_Me");
                ping.PingThread = new Thread(ping.RequestLobbyInfoLoop) { IsBackground = true };
                ping.PingThread.Start();
                new ServerConnection("Local", "127.0.0.1", port, "");

                // The loop walks ServerConnections.Connections, which the test expects to hold the
                // joined, the pinging and the never-connected connection alike.
                foreach (ServerConnection conn in ServerConnections.Connections.Values)
                {
                    conn.PingThread?.Abort();
                    conn.Leave();
                    conn.Dispose();
                }
                ServerConnections.Connections.Clear();

                var test = new ServerConnection("Local", "127.0.0.1", port, "");
                // The server may take a moment to drop players, so the query is repeated until no
                // one is online or the timeout passes.
                Assert.True(SpinWait.SpinUntil(() => test.GetLobbyInfoOnce().PlayerList.CountOnlinePlayers() == 0, TIMEOUT_MS));
            }
        }
    }
}
