using System.Drawing;
using System.IO;
using System.Linq;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    /// <summary>
    /// The developer tab's processing buttons, through the library calls their handlers make.
    /// </summary>
    public class DeveloperTabTests
    {
        /// <summary>
        /// As MainWindow.ProcessTBLFile: decrypt an encrypted file, encrypt a plain one.
        /// </summary>
        static void ProcessTBLFile(string file, string outputPath)
        {
            byte[] data = TBL.IsEncrypted(file) ? TBL.DecryptTBLFile(file) : TBL.EncryptTBL(File.ReadAllBytes(file), outputPath);
            File.WriteAllBytes(outputPath, data);
        }

        [Fact]
        public void TBLFileEncryptedInPlaceThenDecryptedIntoAFolder()
        {
            using (var game = new TestGame())
            {
                string file = game.Write(@"Game\menu.tbl", "Title Calvevik\r\n");

                ProcessTBLFile(file, file);
                Assert.True(TBL.IsEncrypted(file));
                ProcessTBLFile(file, game.PathOf(@"Data\menu.tbl"));

                Assert.Equal("Title Calvevik\r\n", File.ReadAllText(game.PathOf(@"Data\menu.tbl")));
            }
        }

        /// <summary>
        /// A 640x400 lobby screenshot (256786 bytes): a 256-colour palette, index 0 everywhere but
        /// a 100x50 block of index 1, whose grey level is fill.
        /// </summary>
        static string WriteLobbyTga(TestGame game, string name, byte fill)
        {
            var pixels = new byte[640 * 400];
            for (int y = 100; y < 150; y++)
                for (int x = 200; x < 300; x++)
                    pixels[y * 640 + x] = 1;
            using (var writer = new BinaryWriter(File.Create(game.PathOf(name))))
            {
                writer.Write(new byte[] { 0, 1, 1, 0, 0, 0, 1, 24, 0, 0, 0, 0, 128, 2, 144, 1, 8, 0 });
                writer.Write(new byte[] { 0, 0, 0, fill, fill, fill });
                writer.Write(new byte[(256 - 2) * 3]);
                writer.Write(pixels);
            }
            return game.PathOf(name);
        }

        [Fact]
        public void LobbyScreenshotsConvertToPngAndCropToTheirContent()
        {
            using (var game = new TestGame())
            {
                LobbyScreenshots.AutoCrop = false;
                LobbyScreenshots.ConvertLobbyImageFile(WriteLobbyTga(game, @"Data\lobby1.tga", 200));
                LobbyScreenshots.AutoCrop = true;
                LobbyScreenshots.ConvertLobbyImageFile(WriteLobbyTga(game, @"Data\lobby2.tga", 100));
                LobbyScreenshots.AutoCrop = false;

                Assert.Empty(Directory.GetFiles(game.PathOf("Data"), "*.tga"));
                // GDI+ writes the PNG, and under Mono it takes the library's backslash path as a file name.
                var pngs = Directory.GetFiles(game.Folder, "*lobby_*.png", SearchOption.AllDirectories);
                var sizes = pngs.Select(p => { using (var png = new Bitmap(p)) return png.Size; });
                Assert.Equal(new[] { new Size(100, 50), new Size(640, 400) }, sizes.OrderBy(s => s.Width));
            }
        }

        [Fact]
        public void MenuImageWrittenAsTga()
        {
            using (var game = new TestGame())
            using (var source = new Bitmap(324, 270))
            {
                using (Graphics g = Graphics.FromImage(source))
                {
                    g.Clear(Color.Navy);
                    g.FillRectangle(Brushes.Yellow, 0, 0, 50, 50);
                }
                // A path from the file dialog: the OS's own separators, which GDI+ needs under Mono.
                string file = Path.Combine(game.Folder, "menu.png");
                source.Save(file);

                Bitmap bitmap = GenericBitmap.GetBitmapFromFile(file);
                Assert.True(TGA.IsMenuImgAble(bitmap, 324, 270));
                TGA.SaveAsMenuImage(bitmap, game.PathOf("menu_menuimg.tga"));

                var tga = new TGA(game.PathOf("menu_menuimg.tga"));
                Assert.Equal(Color.Yellow.ToArgb(), tga.Image.GetPixel(10, 10).ToArgb());
                Assert.Equal(Color.Navy.ToArgb(), tga.Image.GetPixel(300, 200).ToArgb());
            }
        }
    }
}
