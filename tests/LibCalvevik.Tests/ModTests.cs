/*
 * Builds mod packs in a TestGame folder, saves them under Mods, loads them back through
 * ModPackages.Load, then installs and uninstalls them. The first test checks placed files, their
 * timestamps and the removal of folders the install created. The second installs two packs that
 * touch the same file and texture, and checks that removing one leaves what the other still needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class ModTests
    {
        static ModPack NewPack(string name)
        {
            // Date is the timestamp installed files are given, as the extra.txt assertion shows.
            return new ModPack { Name = name, Author = "Me", Description = "", Type = ModPack.ModType.Other, Date = new DateTime(2020, 5, 1) };
        }

        [Fact]
        public void ModPackSavedListedInstalledAndUninstalled()
        {
            using (var game = new TestGame())
            {
                Directory.CreateDirectory(game.PathOf("Mods"));
                File.WriteAllText(Path.Combine(game.Folder, "readme.txt"), "hello");
                ModPack made = NewPack("Readme");
                made.Actions.AddFilePlacementAction(Path.Combine(game.Folder, "readme.txt"), @"\Docs\readme.txt");
                made.SaveAs(game.PathOf(@"Mods\readme.mhpk"));

                ModPackages.Load(Game.Folder + "\\Mods");
                ModPack pack = ModPackages.Index.Single();
                File.WriteAllText(Path.Combine(game.Folder, "extra.txt"), "more");
                // The loaded pack gains an action that was never saved, so Install has to handle
                // actions read from the file and added in memory alike.
                pack.Actions.AddFilePlacementAction(Path.Combine(game.Folder, "extra.txt"), @"\Docs\extra.txt");
                Assert.True(pack.IsCompatible());
                pack.Install();
                // Installed is filled in from IsInstalled after Install; the assertion below reads
                // that field.
                pack.Installed = pack.IsInstalled();

                Assert.True(pack.Installed);
                Assert.Equal("hello", File.ReadAllText(game.PathOf(@"Docs\readme.txt")));
                Assert.Equal(new DateTime(2020, 5, 1), File.GetLastWriteTime(game.PathOf(@"Docs\extra.txt")));
                pack.Uninstall();
                Assert.False(pack.IsInstalled());
                // Docs existed only because Install created it, so Uninstall is expected to remove
                // the emptied folder too.
                Assert.False(Directory.Exists(game.PathOf("Docs")));
            }
        }

        [Fact]
        public void UninstallKeepsFilesAndTexturesAnotherInstalledPackNeeds()
        {
            using (var game = new TestGame())
            {
                // The track's Tex1Path names Data\tex1.pdi, the texture pack the last assertion
                // opens.
                game.Write(@"Game\goldbridge.trk", "ID 4\nTrackName Goldbridge\nTex1Path Data\\tex1.pdi\n");
                Tracks.Load(Game.TracksFolder);
                Directory.CreateDirectory(game.PathOf("Mods"));
                File.WriteAllBytes(Path.Combine(game.Folder, "road.iff"), new byte[] { 1, 2, 3, 4 });
                game.Write(@"Data\sky.txt", "original");
                foreach (string name in new[] { "first", "second" })
                {
                    File.WriteAllText(Path.Combine(game.Folder, name + ".txt"), name);
                    ModPack made = NewPack(name);
                    made.Actions.AddHighColorPackTextureInjectionAction(new List<string> { Path.Combine(game.Folder, "road.iff") });
                    // Each pack replaces the same file with its own version.
                    made.Actions.AddFilePlacementAction(Path.Combine(game.Folder, name + ".txt"), @"\Data\sky.txt").Type = ModPack.ModAction.ActionType.ReplaceFile;
                    made.SaveAs(game.PathOf($@"Mods\{name}.mhpk"));
                }
                ModPackages.Load(Game.Folder + "\\Mods");
                // Packs install in index order, so Index[1] writes sky.txt last, and its text,
                // equal to its name, is what the file must still hold after Index[0] is
                // uninstalled.
                foreach (ModPack pack in ModPackages.Index)
                {
                    pack.Install();
                    pack.Installed = pack.IsInstalled();
                }

                ModPackages.Index[0].Uninstall();

                Assert.True(ModPackages.Index[1].IsInstalled());
                Assert.Equal(ModPackages.Index[1].Name, File.ReadAllText(game.PathOf(@"Data\sky.txt")));
                Assert.True(new TexturePack(game.PathOf(@"Data\tex1.pdi")).Contains("ROAD.IFF", new byte[] { 1, 2, 3, 4 }));
            }
        }
    }
}
