/*
 * Tests two save paths: a track's raw config saved unencrypted over an encrypted file, and a mod
 * pack whose file placement becomes a replacement that backs up and restores the target. Each test
 * works in its own TestGame folder and reloads the static indexes after every save, so the
 * assertions read what is on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    /// <summary>
    /// The workspaces' save paths through the enum names joined to the library's members.
    /// </summary>
    public class WorkspaceSaveTests
    {
        [Fact]
        public void TrackRawConfigSavedUnencryptedReplacesEncryptedFileWithPlainText()
        {
            using (var game = new TestGame())
            {
                // The track is stored encrypted, with its file name passed to TBL.EncryptTBL, so
                // the first Load has to decrypt it.
                File.WriteAllBytes(game.PathOf(@"Game\goldbridge.trk"),
                    TBL.EncryptTBL(Encoding.ASCII.GetBytes("ID 4\r\nTrackName Goldbridge\r\nLaps 3\r\n"), "goldbridge.trk"));
                Tracks.Load(Game.TracksFolder);

                // TrackWorkspace's "Save Unencrypted"
                Track track = Tracks.Index.Single();
                track.RawConfig = track.RawConfig.Replace("Laps 3", "Laps 5");
                track.SaveRaw(track.FilePath, ConfigFile.OutputType.Unencrypted);
                Tracks.Load(Game.TracksFolder);

                // Plain ASCII text on disk shows the save wrote no encryption, and Laps 5 shows
                // the reload parsed the edit.
                Assert.Equal("ID 4\r\nTrackName Goldbridge\r\nLaps 5\r\n", File.ReadAllText(track.FilePath));
                Assert.Equal(5, Tracks.Index.Single().Laps);
            }
        }

        [Fact]
        public void FileMarkedAsReplacementBacksUpTheOriginalWhichUninstallRestores()
        {
            using (var game = new TestGame())
            {
                string target = game.Write(@"Data\sky.tga", "original");
                string source = Path.Combine(game.Folder, "sky.tga");
                File.WriteAllText(source, "modded");
                Directory.CreateDirectory(game.PathOf("Mods"));
                var made = new ModPack { Name = "Sky", Author = "Me", Description = "", Type = ModPack.ModType.Other, Date = new DateTime(2020, 5, 1) };
                ModPack.ModAction action = made.Actions.AddFilePlacementAction(source, @"Data\sky.tga");
                made.SaveAs(game.PathOf(@"Mods\sky.mhpk"));
                // The target already holds "original", which differs from the pack's "modded"
                // file, so this placement is reported as incompatible.
                ModPackages.Load(Game.Folder + "\\Mods");

                // A plain placement does not overwrite a different file.
                Assert.False(ModPackages.Index.Single().IsCompatible());

                // ModWorkspace's "mark as replacement" toggle
                action.Type = ModPack.ModAction.ActionType.ReplaceFile;
                // The same pack object is saved over its earlier file, and the reload is needed so
                // Index holds the replacement version.
                made.SaveAs(game.PathOf(@"Mods\sky.mhpk"));
                ModPackages.Load(Game.Folder + "\\Mods");
                ModPack pack = ModPackages.Index.Single();
                Assert.True(pack.IsCompatible());
                pack.Install();

                Assert.Equal("modded", File.ReadAllText(target));
                // Install keeps the old content beside the target with a ".original" suffix, and
                // Uninstall brings it back.
                Assert.Equal("original", File.ReadAllText(target + ".original"));
                pack.Uninstall();
                Assert.Equal("original", File.ReadAllText(target));
            }
        }
    }
}
