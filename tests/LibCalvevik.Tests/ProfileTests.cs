/*
 * Saves profiles to a TestGame folder and reads them back through Profiles.Load, checking what
 * reaches the default profile and the index. Values are set as the option views would produce
 * them, with strings converted by the Extensions helpers. The tests also cover profile names that
 * differ only in case and CD track choices kept per track ID.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Extensions;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// The views save a slider's StringValue (an option of its SliderValues, or a whole number
        /// with ".0" appended) or a combo item's Tag, and show what the file reads back on the next
        /// load, matched against the same options.
        /// </summary>
        [Fact]
        public void NewProfileSavedWithViewOptionsLoadsBackThroughProfiles()
        {
            using (var game = new TestGame())
            {
                Profile profile = Profile.FromScratch();
                profile.PlayerName = "Ace";
                profile.ScreenDimension = "800 600";
                profile.Sounder = "Aureal3D1.2";
                profile.System = "Imperial";
                profile.NamePlates = "Transparent";
                profile.TextureFormat = "8".ToInt();
                // "37.0" is how a slider saves a whole number, and ToFloat turns it into 37.
                profile.SFXVolume = "37.0".ToFloat();
                profile.CheckpointDelay = "10.0".ToFloat();
                profile.Brightness = new List<float> { "80.0".ToFloat(), "80.0".ToFloat(), "80.0".ToFloat() };
                profile.Save(game.PathOf(@"Game\calvevik.cfg"));

                // Profiles.Load reads the folder the file was saved to and, with one profile
                // there, makes it the default.
                Profiles.Load(Game.ProfilesFolder);

                Profile loaded = Profiles.defaultProfile;
                Assert.Single(Profiles.Index);
                Assert.Equal("Ace", loaded.PlayerName);
                Assert.Equal("800 600", loaded.ScreenDimension);
                Assert.Equal("Aureal3D1.2", loaded.Sounder);
                Assert.Equal("Imperial", loaded.System);
                Assert.Equal("Transparent", loaded.NamePlates);
                Assert.Equal(8, loaded.TextureFormat);
                Assert.Equal(37f, loaded.SFXVolume);
                Assert.Equal(10f, loaded.CheckpointDelay);
                Assert.Equal(new[] { 80f, 80f, 80f }, loaded.Brightness);
            }
        }

        [Fact]
        public void ProfileNamesDifferingOnlyInCaseLoadEveryProfile()
        {
            using (var game = new TestGame())
            {
                foreach (string file in new[] { "a.cfg", "b.cfg", "c.cfg" })
                    game.Write(@"Game\" + file, "PlayerName Ace\n");
                // Each line pairs a profile name with its file, tab-separated; Ace and ACE differ
                // only in case, and all three files share PlayerName Ace, so the distinct count
                // can only come from these names.
                game.Write(@"Game\profiles.conf", "Ace\ta.cfg\nACE\tb.cfg\nCid\tc.cfg\n");

                Profiles.Load(Game.ProfilesFolder);

                Assert.Equal(3, Profiles.Index.Select(p => p.ProfileName).Distinct().Count());
            }
        }

        [Fact]
        public void SavedProfileReadsBackItsCDTracks()
        {
            using (var game = new TestGame())
            {
                game.Write(@"Game\goldbridge.trk", "ID 4\nTrackName Goldbridge\nCDTrack 6\n");
                game.Write(@"Game\atlantika.trk", "ID 7\nTrackName Atlantika\nCDTrack 5\n");
                Tracks.Load(Game.TracksFolder);
                Profile profile = Profile.FromScratch();
                // CDTracks is keyed by track ID: 4 is overridden with 9, while 7 is left alone and
                // reads back as the 5 from atlantika.trk.
                profile.CDTracks[4] = 9;
                profile.Save(game.PathOf(@"Game\calvevik.cfg"));

                Profiles.Load(Game.ProfilesFolder);

                Assert.Equal(9, Profiles.defaultProfile.CDTracks[4]);
                Assert.Equal(5, Profiles.defaultProfile.CDTracks[7]);
            }
        }
    }
}
