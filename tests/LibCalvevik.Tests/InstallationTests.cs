/*
 * Checks installation detection and data loading end to end against TestGame folders. Both tests
 * point Installation at a folder, by current directory or by Use, copy Installation.Path into
 * Game.Folder and only then call LoadData. That order matters because the loaders read folders
 * derived from Game.Folder. The assertions then check what the shared static indexes and wrapper
 * configs hold after the last load.
 */
using System;
using System.IO;
using System.Linq;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class InstallationTests
    {
        /// <summary>
        /// The library calls of the app's LoadData, in its order.
        /// </summary>
        static void LoadData()
        {
            ControlSchemes.Load(Game.ProfilesFolder);
            // The active profile is taken from the default one right after Profiles.Load, so a
            // folder with no profile leaves it null, which the folder-switching test relies on.
            Profiles.Load(Game.ProfilesFolder); Profiles.activeProfile = Profiles.defaultProfile;
            Materials.Load();
            Tracks.Load(Game.TracksFolder);
            Cars.Load(Game.CarsFolder);
            BLTs.Load(Game.HiScoresFolder);
            BRTs.Load(Game.HiScoresFolder);
            HiScores.Load();
            ServerBookmarks.Load(Game.AddressbookFolder);
            Horns.Load(Game.HornsFolder);
            Ghosts.Load();
            AIOpponents.Load(Game.AIOpponentsFolder);
            Leagues.Load(Game.LeaguesFolder);
            ModPackages.Load(Game.Folder + "\\Mods");
            DgVoodooConfig.Detect();
        }

        [Fact]
        public void StartFindsTheGameInTheCurrentFolderAndLoadsIt()
        {
            string currentDirectory = Environment.CurrentDirectory;
            using (var game = new TestGame())
            {
                File.WriteAllText(game.PathOf("motor.exe"), "MZ....u3.5....MenuSnapShot....");
                game.Write(@"Game\calvevik.cfg", "PlayerName Ace\nControlName Pad\n");
                game.Write(@"Game\pad.clo", "LayoutName Pad\n");
                // Cleared first so the path the assertions see comes from Detect alone.
                Game.Folder = null;
                // The current directory is process-wide, so it is put back in finally even when
                // Detect throws.
                try
                {
                    Environment.CurrentDirectory = game.Folder;
                    Installation.Detect();
                }
                finally
                {
                    Environment.CurrentDirectory = currentDirectory;
                }
                Game.Folder = Installation.Path;
                LoadData();

                Assert.Equal(game.Folder, Installation.Path);
                // The release version is expected from the marker text written into motor.exe
                // above.
                Assert.Equal("US Retail u3.5", Installation.ReleaseVersion);
                Assert.Equal("Ace", Profiles.activeProfile.PlayerName);
                Assert.Equal("Pad", Profiles.activeProfile.Control.LayoutName);
            }
        }

        [Fact]
        public void ChoosingAnotherFolderShowsOnlyThatFoldersData()
        {
            using (var first = new TestGame())
            using (var second = new TestGame())
            {
                first.Write(@"Data\Material.mat", "MaterialName Asphalt\nBumpy 1\n");
                first.Write(@"Game\calvevik.cfg", "PlayerName Ace\n");
                first.Write("dgvoodoo.conf", "[General]\nFullScreenMode = true\n");
                first.Write("seagull.cfg", "[DISPLAY]\nBitsPerPixel=16\n");
                second.Write(@"Data\Material.mat", "MaterialName Asphalt\nBumpy 2\n");

                foreach (TestGame game in new[] { first, second })
                {
                    Assert.True(Installation.Use(game.Folder));
                    Game.Folder = Installation.Path;
                    LoadData();
                    SeagullConfig.Detect();
                }

                // Both folders hold a material, but after the second load only its Bumpy 2
                // remains, and the first folder's profile and wrapper configs are gone too.
                Assert.Equal(2f, Materials.Index.Single().Value.Bumpy);
                Assert.Null(Profiles.activeProfile);
                Assert.Null(DgVoodooConfig.ConfigFilePath);
                Assert.Null(SeagullConfig.ConfigFilePath);
                Assert.False(Installation.Use(second.PathOf("Game")));
            }
        }
    }
}
