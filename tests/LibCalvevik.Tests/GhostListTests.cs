using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class GhostListTests
    {
        static void SaveGhost(TestGame game, string file, string playerName)
        {
            var player = new GhostPlayer
            {
                PlayerName = playerName,
                TeamName = "TEAM",
                Controller = Controllers.Keyboard,
                car = new Car("Titan", new CarColorScheme(Color.Red, Color.Green, Color.Blue)),
                CheckpointData = new byte[432]
            };
            player.Flags.IsActive = true;
            new Ghost("Goldbridge", 2, new List<GhostPlayer> { player }, 0).Save(game.PathOf(@"Demos\" + file));
        }

        /// <summary>
        /// The main window's local ghost list starts with a fresh GhostFilter, then keeps only the
        /// ghosts of the player typed into its name box (FilterGhosts).
        /// </summary>
        [Fact]
        public void LocalGhostListShowsEveryGhostThenTheTypedPlayers()
        {
            using (var game = new TestGame())
            {
                SaveGhost(game, "ace.mde", "Ace");
                SaveGhost(game, "bob.mde", "Bob");
                Ghosts.Load();
                var filter = new GhostFilter();

                Assert.Equal(2, Ghosts.Index.Count(g => g.MatchesFilter(filter)));
                filter.Player = "bo";
                Assert.Equal("bob.mde", Path.GetFileName(Ghosts.Index.Single(g => g.MatchesFilter(filter)).FilePath));
            }
        }
    }
}
