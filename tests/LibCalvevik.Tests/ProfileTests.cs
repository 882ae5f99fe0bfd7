using System.IO;
using System.Linq;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void NewProfileSavedLoadsBackThroughProfiles()
        {
            using (var game = new TestGame())
            {
                Profile profile = Profile.FromScratch();
                profile.PlayerName = "Ace";
                profile.ScreenDimension = "800 600";
                profile.Save(game.PathOf(@"Game\calvevik.cfg"));

                Profiles.Load(Game.ProfilesFolder);

                Profile loaded = Profiles.defaultProfile;
                Assert.Equal("Ace", loaded.PlayerName);
                Assert.Equal("800 600", loaded.ScreenDimension);
                Assert.Single(Profiles.Index);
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
                profile.CDTracks[4] = 9;
                profile.Save(game.PathOf(@"Game\calvevik.cfg"));

                Profiles.Load(Game.ProfilesFolder);

                Assert.Equal(9, Profiles.defaultProfile.CDTracks[4]);
                Assert.Equal(5, Profiles.defaultProfile.CDTracks[7]);
            }
        }
    }
}
