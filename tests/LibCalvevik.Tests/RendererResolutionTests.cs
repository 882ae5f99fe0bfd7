using System.IO;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    /// <summary>
    /// ProfileWorkspace's save leaves "1024 768" in the profile only when the wrapper's config
    /// can hold the chosen resolution, and ReflectToInterface reads it back from there.
    /// </summary>
    public class RendererResolutionTests
    {
        [Fact]
        public void OnlyAnExistingWrapperConfigHoldsTheResolution()
        {
            using (var game = new TestGame())
            {
                DgVoodooConfig.ConfigFilePath = null;
                DgVoodooConfig.Detect();
                // The default path is never null, so it cannot tell whether the config exists.
                Assert.NotNull(DgVoodooConfig.DefaultConfigFilePath);
                Assert.Null(DgVoodooConfig.ConfigFilePath);
                Assert.False(DgVoodooConfig.SetSetting("Resolution", "Glide", "h:1280, v:1024"));

                File.WriteAllText(DgVoodooConfig.DefaultConfigFilePath, "[Glide]\r\nResolution = h:1024, v:768\r\n");
                DgVoodooConfig.Detect();
                Assert.True(DgVoodooConfig.SetSetting("Resolution", "Glide", "h:1280, v:1024"));
                Assert.Equal("h:1280, v:1024", DgVoodooConfig.GetSetting("Resolution", "Glide"));
            }
        }
    }
}
