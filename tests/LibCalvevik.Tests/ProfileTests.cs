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
    }
}
