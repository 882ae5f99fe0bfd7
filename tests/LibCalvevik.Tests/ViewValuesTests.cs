using Extensions;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    /// <summary>
    /// The views save a slider's StringValue (an option of its SliderValues, or a whole number
    /// with ".0" appended) or a combo item's Tag, and show what the file reads back on the next
    /// load, matched against the same options.
    /// </summary>
    public class ViewValuesTests
    {
        [Fact]
        public void ProfileSavedWithViewOptionsReadsThemBack()
        {
            using (var game = new TestGame())
            {
                Profile profile = Profile.FromScratch();
                profile.Sounder = "Aureal3D1.2";
                profile.System = "Imperial";
                profile.NamePlates = "Transparent";
                profile.TextureFormat = "8".ToInt();
                profile.SFXVolume = "37.0".ToFloat();
                profile.CheckpointDelay = "10.0".ToFloat();
                profile.Brightness = new System.Collections.Generic.List<float> { "80.0".ToFloat(), "80.0".ToFloat(), "80.0".ToFloat() };
                string path = game.PathOf(@"Game\calvevik.cfg");
                profile.Save(path);

                Profile loaded = new Profile(path);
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
        public void ControllerMouseSpeedSavedAsFractionReadsBackAsThePercentShown()
        {
            using (var game = new TestGame())
            {
                // ControlWorkspace shows MouseSpeed x 100 on a 0-100 slider and saves the slider
                // value / 100.
                ControlScheme scheme = ControlScheme.FromScratch();
                scheme.ForceFeedback = "On";
                scheme.MouseSpeedX = ("75.0".ToFloat() / 100).ToSetting();
                string path = game.PathOf(@"Game\pad.clo");
                scheme.Save(path);

                ControlScheme loaded = new ControlScheme(path);
                Assert.Equal("On", loaded.ForceFeedback);
                Assert.Equal("75.0", (loaded.MouseSpeedX.ToFloat() * 100).ToSetting());
            }
        }
    }
}
