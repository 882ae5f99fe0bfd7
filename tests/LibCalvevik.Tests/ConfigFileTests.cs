/*
 * Tests that each game settings file type reads its values from disk, writes them back, and reads
 * them again unchanged. Each test writes a plain-text file into a throwaway TestGame folder, or
 * builds an object with FromScratch. It then calls the type's static Load on a folder from Game
 * and reads the static Index that Load fills. Index is shared and is not updated by saving, so
 * every check that reads back a saved file reloads first. Some tests also check copies made with
 * CopyOf, whether a save is encrypted, and a save made while the thread uses a comma decimal
 * culture.
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using Extensions;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class ConfigFileTests
    {
        /// <summary>
        /// One setting per line, name then value. TopColour gives three colour components, and Laps
        /// 7 is the value the lap lookup below must return.
        /// </summary>
        const string GOLDBRIDGE_TRK = "ID 4\nTrackName Goldbridge\nCDTrack 6\nDivision 1\nLaps 7\nTexturePath Data\\Tracks\\Goldbridge\nTex1Path Data\\Tracks\\Goldbridge\\tex1.pdi\nTopColour 10 20 30\n";

        [Fact]
        public void TracksLoadReadsTrkFiles()
        {
            // The using block calls Dispose on the test folder even when an assertion fails.
            using (var game = new TestGame())
            {
                game.Write(@"Game\goldbridge.trk", GOLDBRIDGE_TRK);

                // The file was written under Game, so this passes only if Game.TracksFolder points
                // at that folder.
                Tracks.Load(Game.TracksFolder);

                // Single throws unless exactly one track was loaded, so no stray .trk file can go
                // unnoticed.
                Track track = Tracks.Index.Single();
                Assert.Equal(4, track.ID);
                Assert.Equal("Goldbridge", track.TrackName);
                Assert.Equal(Color.FromArgb(10, 20, 30), track.TopColour);
                // The lookup key is the track name with an R appended, and it still resolves to
                // this track's Laps 7.
                Assert.Equal(7, Tracks.GetTSLDefaultLaps("GoldbridgeR"));
            }
        }

        [Fact]
        public void ControllerSetupsLoadSaveNewAndDuplicate()
        {
            using (var game = new TestGame())
            {
                game.Write(@"Game\pad.clo", "LayoutName Pad\nAccelerate Joy1 Button1\nBrake Joy1 Button2\n");
                ControlSchemes.Load(Game.ControllerSetupsFolder);

                ControlScheme scratch = ControlScheme.FromScratch();
                scratch.LayoutName = "Keys";
                scratch.TurnLeft = "Left";
                scratch.ForceFeedback = "On";
                // ControlWorkspace shows MouseSpeed x 100 on a 0-100 slider and saves the slider
                // value / 100.
                scratch.MouseSpeedX = ("75.0".ToFloat() / 100).ToSetting();
                scratch.Save(game.PathOf(@"Game\keys.clo"));
                // The copy of Pad is saved under a second name. Both saves happen before the
                // reload on the next line, so the reload sees three schemes: Pad, its copy and
                // Keys.
                ControlScheme.CopyOf(ControlSchemes.Index.Single()).Save(game.PathOf(@"Game\pad2.clo"));
                ControlSchemes.Load(Game.ControllerSetupsFolder);

                ControlScheme keys = ControlSchemes.Index.Single(c => c.LayoutName == "Keys");
                Assert.Equal("Left", keys.TurnLeft);
                Assert.Equal("On", keys.ForceFeedback);
                Assert.Equal("75.0", (keys.MouseSpeedX.ToFloat() * 100).ToSetting());
                // Both the original and the copy must keep LayoutName Pad and Accelerate Joy1
                // Button1, hence the count of 2.
                Assert.Equal(2, ControlSchemes.Index.Count(c => c.LayoutName == "Pad" && c.Accelerate == "Joy1 Button1"));
                // The test expects a profile whose ControlName is "keys" to resolve to the scheme
                // loaded from keys.clo.
                Assert.Equal("Keys", new Profile { ControlName = "keys" }.Control.LayoutName);
            }
        }

        [Fact]
        public void DuplicateMadeAfterASaveHoldsTheSavedValues()
        {
            using (var game = new TestGame())
            {
                game.Write(@"Game\pad.clo", "LayoutName Pad\nAccelerate Joy1 Button1\n");
                game.Write(@"League\Cup.lgf", "LeagueName Cup\nRacesDone 3\n");
                ControlSchemes.Load(Game.ControllerSetupsFolder);
                Leagues.Load(Game.LeaguesFolder);
                ControlScheme pad = ControlSchemes.Index.Single();
                League cup = Leagues.Index.Single();
                Profile profile = Profile.FromScratch();

                pad.Accelerate = "Joy1 Button3";
                cup.RacesDone = 4;
                profile.PlayerName = "Ace";
                // These saves take no path. The copies below are made only after all three saves,
                // so they must carry the edited values rather than the ones read at load.
                pad.Save();
                cup.Save();
                profile.Save(game.PathOf(@"Game\calvevik.cfg"));

                Assert.Equal("Joy1 Button3", ControlScheme.CopyOf(pad).Accelerate);
                Assert.Equal(4, League.CopyOf(cup).RacesDone);
                Assert.Equal("Ace", Profile.CopyOf(profile).PlayerName);
            }
        }

        [Fact]
        public void CarRawConfigSavesEncryptedAndLoadsBack()
        {
            using (var game = new TestGame())
            {
                game.Write(@"Game\titan.car", "CarName Titan\nDivision 3\nTopSpeed 250\nGripLevel 4\nWheel1 wheel.mod\n");
                Cars.Load(Game.CarsFolder);

                Car car = Cars.Index.Single();
                // RawConfig is the file's whole text. "250" appears only in the TopSpeed line, so
                // the replace changes just "TopSpeed 250" to "TopSpeed 260".
                car.RawConfig = car.RawConfig.Replace("250", "260");
                car.SaveRaw();
                Cars.Load(Game.CarsFolder);

                // car.FilePath is titan.car, first written as plain text. SaveRaw has overwritten
                // it in encrypted form.
                Assert.True(TBL.IsEncrypted(car.FilePath));
                Assert.Equal(260, Cars.Index.Single().TopSpeed);
                // Settings after a missing physics point are still read.
                Assert.Equal("wheel.mod", Cars.Index.Single().Wheel1);
            }
        }

        [Fact]
        public void MaterialsSaveEncryptedAndLoadBackWhateverTheCulture()
        {
            using (var game = new TestGame())
            {
                // Both materials sit in one file. Each MaterialName line starts a new entry, and
                // the settings after it belong to that entry until the next MaterialName line.
                game.Write(@"Data\Material.mat", "MaterialName Asphalt\nBumpy 0.25\nSndSlide slide.wav\nMaterialName Grass\nBumpy 2\n");
                // Load both returns an instance and fills the static Index. The edit goes through
                // Index, but the write goes through the returned instance.
                Materials materials = Materials.Load();

                Materials.Index["Asphalt"].Bumpy = 0.5f;
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // sv-SE uses a comma as its decimal separator, so 0.5 could be written as "0,5" if
                // formatting followed the thread's culture. The finally block puts the culture
                // back so other tests are not affected.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("sv-SE");
                try { materials.Save(); }
                finally { Thread.CurrentThread.CurrentCulture = culture; }
                Materials.Load();

                Assert.True(TBL.IsEncrypted(Game.MaterialsFile));
                Assert.Equal(0.5f, Materials.Index["Asphalt"].Bumpy);
                Assert.Equal("slide.wav", Materials.Index["Asphalt"].SndSlide);
                // Grass was written as "2" with no decimal point and must still read back as 2.
                Assert.Equal(2f, Materials.Index["Grass"].Bumpy);
            }
        }

        [Fact]
        public void DuplicatedLeagueSavesEncryptedWithItsPlayers()
        {
            using (var game = new TestGame())
            {
                // Builds 26 player blocks. Index 20 is the only HumanPlayer, and the scores run
                // from 26 for Driver 0 down to 1 for Driver 25.
                string players = string.Concat(Enumerable.Range(0, 26).Select(i =>
                    (i == 20 ? "HumanPlayer" : "AIPlayer") + $" Driver {i}\nCarDivision0 Venom\nColour 1 2 3\nScore {26 - i}\n"));
                game.Write(@"League\Cup.lgf", "LeagueName Cup\nRacesDone 3\n" + players);
                Leagues.Load(Game.LeaguesFolder);

                // The copy is saved under a new file name next to Cup.lgf, so the reload finds two
                // leagues.
                League copy = League.CopyOf(Leagues.Index.Single());
                copy.Save(game.PathOf(@"League\NewLeague.lgf"));
                Leagues.Load(Game.LeaguesFolder);

                Assert.True(TBL.IsEncrypted(game.PathOf(@"League\NewLeague.lgf")));
                League saved = Leagues.Index.Single(l => l.FilePath.EndsWith("NewLeague.lgf"));
                // The saved league reads back as NewLeague, not Cup, so the name follows the file
                // it was saved to.
                Assert.Equal("NewLeague", saved.LeagueName);
                Assert.Equal(3, saved.RacesDone);
                Assert.Equal(26, saved.LeaguePlayers.Count);
                // Player order survives the round trip: the human player is still at index 20.
                Assert.Equal("Driver 20", saved.LeaguePlayers[20].Name);
                Assert.Equal(3, saved.HumanPlayerDivision);
                Assert.Equal(Color.FromArgb(1, 2, 3), saved.LeaguePlayers[0].Colour);
            }
        }

        [Fact]
        public void NewHornSavesAndLoadsWithItsSample()
        {
            using (var game = new TestGame())
            {
                game.WriteWav(@"Sounds\CarHorns\beep.wav");
                Horn horn = Horn.FromScratch();
                horn.Name = "Beep";
                // SampleName is relative: CarHorns\beep.wav, written under the Sounds folder.
                horn.SampleName = @"CarHorns\beep.wav";
                horn.PitchChange = 10;
                horn.Save(game.PathOf(@"Sounds\CarHorns\Beep.chf"), ConfigFile.OutputType.Unencrypted);

                Horns.Load(Game.HornsFolder);

                Horn loaded = Horns.Index.Single();
                Assert.Equal("Beep", loaded.Name);
                Assert.Equal(10f, loaded.PitchChange);
                Assert.True(loaded.Wav.IsSupported());
            }
        }

        [Fact]
        public void NewAIOpponentSavesEncryptedAndLoadsBack()
        {
            using (var game = new TestGame())
            {
                // Only the nickname and Aggressivness are set, so every other value, including the
                // colour scheme checked below, comes from the FromScratch defaults.
                AIOpponent opponent = AIOpponent.FromScratch();
                opponent.PlayerNickname = "Zed";
                opponent.Aggressivness = 75;
                opponent.Save(game.PathOf(@"League\Profiles\Zed.adp"), ConfigFile.OutputType.Encrypted);

                AIOpponents.Load(Game.AIOpponentsFolder);

                AIOpponent loaded = AIOpponents.Index.Single();
                Assert.True(loaded.IsEncrypted());
                Assert.Equal("Zed", loaded.PlayerNickname);
                Assert.Equal(75f, loaded.Aggressivness);
                // The colours are compared with ToArgb because System.Drawing's Color equality
                // also compares whether a colour is named, so Color.Green would not equal the same
                // ARGB value read from a file.
                Assert.Equal(Color.Green.ToArgb(), loaded.ColorScheme.Color2.ToArgb());
            }
        }

        [Fact]
        public void NewServerBookmarkSavesAndLoadsBack()
        {
            using (var game = new TestGame())
            {
                // Only Name and PortNumber are set. The test expects the Type "WinSock" and
                // Address "localhost" checked below to be the FromScratch defaults.
                ServerBookmark bookmark = ServerBookmark.FromScratch();
                bookmark.Name = "Home server";
                bookmark.PortNumber = 16001;
                bookmark.Save(game.PathOf(@"AddressBook\Home.npc"));

                ServerBookmarks.Load(Game.AddressbookFolder);

                ServerBookmark loaded = ServerBookmarks.Index.Single();
                Assert.Equal("Home server", loaded.Name);
                Assert.Equal("WinSock", loaded.Type);
                Assert.Equal("localhost", loaded.Address);
                Assert.Equal(16001, loaded.PortNumber);
            }
        }
    }
}
