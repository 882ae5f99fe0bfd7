/*
 * Round-trips the game's media formats through LibCalvevik's readers and writers, using inputs
 * built byte by byte. Movie packs are assembled from made-up Smacker clips, saved to
 * Game.MoviesFiles and reopened. Texture packs are filled, saved, extracted from and pruned. IFF
 * and TGA images are decoded from hand-made headers. Most tests write their input first and then
 * open it again through a fresh object, so what is asserted is what the file on disk yields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using LibCalvevik;
using Xunit;

namespace LibCalvevik.Tests
{
    public class MediaTests
    {
        /// <summary>
        /// A Smacker file: the 104-byte SMK2 header (width, height, frame count, 100 ms a frame)
        /// followed by payload bytes of the given value.
        /// </summary>
        static string WriteSmk(TestGame game, string relativePath, int frames, byte fill)
        {
            // 4 signature bytes plus four ints make 20 bytes, so 84 zero bytes pad the header to
            // 104; the payload is 50 + frames bytes, so a 30-frame clip is 184 bytes long.
            using (var writer = new BinaryWriter(File.Create(game.PathOf(relativePath))))
            {
                writer.Write("SMK2".ToCharArray());
                foreach (int value in new[] { 320, 200, frames, 100 }) writer.Write(value);
                writer.Write(new byte[104 - 20]);
                writer.Write(Enumerable.Repeat(fill, 50 + frames).ToArray());
            }
            return game.PathOf(relativePath);
        }

        [Fact]
        public void MoviePackBuiltSavedAndReopened()
        {
            using (var game = new TestGame())
            {
                var pack = new MoviePack();
                pack.Insert(WriteSmk(game, "intro.smk", 30, 1));
                pack.Insert(WriteSmk(game, "outro.smk", 20, 2));
                pack.SaveAs(Game.MoviesFiles);

                var reopened = new MoviePack(Game.MoviesFiles);
                reopened.Clips[1].WriteToFile(game.PathOf("extracted.smk"));

                Assert.Equal(new[] { 30, 20 }, reopened.Clips.Select(c => c.Frames));
                // Seconds follows from 30 frames at 100 ms each: 3000 ms, or 3.
                Assert.Equal(3, reopened.Clips[0].Seconds);
                Assert.Equal(File.ReadAllBytes(game.PathOf("outro.smk")), File.ReadAllBytes(game.PathOf("extracted.smk")));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // the intro's entry marked inactive in the file instead of removed
        public void MoviePackSavedOverItsOwnFileKeepsItsClips(bool inactive)
        {
            using (var game = new TestGame())
            {
                var pack = new MoviePack();
                pack.Insert(WriteSmk(game, "intro.smk", 30, 1));
                pack.Insert(WriteSmk(game, "outro.smk", 20, 2));
                pack.SaveAs(Game.MoviesFiles);
                // The inactive case changes one byte of the saved file in place instead of
                // removing the clip in memory; either way only the outro must survive the save.
                if (inactive)
                    using (var file = File.OpenWrite(Game.MoviesFiles)) { file.Position = 12; file.WriteByte(0); }

                var opened = new MoviePack(Game.MoviesFiles);
                if (!inactive)
                {
                    opened.Clips.RemoveAt(0);
                    // Items is lowered along with Clips so the count stays in step with the list.
                    opened.Items--;
                }
                Assert.True(opened.SaveAs(Game.MoviesFiles));
                // A second save over the same file checks that writing a pack over the file it was
                // read from keeps the clips it still reads from there.
                opened.SaveAs(Game.MoviesFiles);

                var reopened = new MoviePack(Game.MoviesFiles);
                reopened.Clips.Single().WriteToFile(game.PathOf("extracted.smk"));
                Assert.Equal(File.ReadAllBytes(game.PathOf("outro.smk")), File.ReadAllBytes(game.PathOf("extracted.smk")));
            }
        }

        [Fact]
        public void SmkFrameDataAndThumbnailOfAShortClip()
        {
            using (var game = new TestGame())
            {
                string path = game.PathOf("short.smk");
                using (var writer = new BinaryWriter(File.Create(path)))
                {
                    writer.Write("SMK2".ToCharArray());
                    // 8x4, 2 frames, 1 byte of trees (all four left out) unpacking to 16 bytes each.
                    foreach (int value in new[] { 8, 4, 2, 100, 0, 0, 0, 0, 0, 0, 0, 0, 1, 16, 16, 16, 16 }) writer.Write(value);
                    // 4 signature bytes and 17 ints make 72 bytes, and these 32 zero bytes bring
                    // the header to 104.
                    writer.Write(new byte[32]);
                    // The frame size's low bit flags a keyframe and is masked off: 9 stands for 8
                    // bytes, the length of frame 0's data asserted below.
                    writer.Write(8 | 1); // a keyframe of 8 bytes
                    writer.Write(4);
                    writer.Write(new byte[] { 1, 0, 0 }); // frame types (the first has a palette), trees
                    writer.Write(new byte[] { 1, 0x3F, 0, 0, 0, 0, 0, 0, 2, 2, 2, 2 });
                }

                var smk = new SMK(path);
                // The constructor reads the header; frame data is parsed separately from a reader
                // the caller opens and disposes.
                using (var reader = new BinaryReader(File.OpenRead(path))) smk.ParseFrameData(reader);

                Assert.Equal(new byte[] { 1, 0x3F, 0, 0, 0, 0, 0, 0 }, smk.VideoFrames[0].Data);
                Assert.Equal(new byte[] { 2, 2, 2, 2 }, smk.VideoFrames[1].Data);
                // Pixel (7, 3) is the last one of the 8x4 thumbnail, built from the first frame,
                // the one that carries a palette.
                Assert.Equal(Color.Red.ToArgb(), smk.Thumbnail.GetPixel(7, 3).ToArgb());
            }
        }

        [Fact]
        public void TexturePackInsertSaveExtractRemove()
        {
            using (var game = new TestGame())
            {
                game.Write(@"Game\goldbridge.trk", "ID 4\nTrackName Goldbridge\nTex1Path Data\\tex1.pdi\n");
                Tracks.Load(Game.TracksFolder);
                File.WriteAllBytes(Path.Combine(game.Folder, "road.iff"), new byte[] { 1, 2, 3, 4, 5 });
                File.WriteAllBytes(Path.Combine(game.Folder, "sky.iff"), new byte[] { 9, 8, 7 });

                // The pack path comes from the track's Tex1Path joined to Game.Folder, so
                // Tracks.Load must run first.
                var pack = new TexturePack(Game.Folder + "\\" + Tracks.Index[0].Tex1Path);
                foreach (string file in new[] { "road.iff", "sky.iff" })
                {
                    IFF texture = new IFF(Path.Combine(game.Folder, file));
                    pack.InjectTexture(texture.Name, texture);
                }
                pack.Save();
                pack = new TexturePack(Game.Folder + "\\" + Tracks.Index[0].Tex1Path);
                pack.Textures["SKY.IFF"].ExtractTo(game.PathOf("sky2.iff"));
                pack.RemoveTexture("ROAD.IFF");
                pack.Save();

                Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(game.PathOf("sky2.iff")));
                var reopened = new TexturePack(Game.Folder + "\\" + Tracks.Index[0].Tex1Path);
                // Only SKY.IFF is left after ROAD.IFF was removed and the pack saved again, keyed
                // by its upper-case name.
                Assert.Equal(new[] { "SKY.IFF" }, reopened.Textures.Keys);
                Assert.Equal(new byte[] { 9, 8, 7 }, reopened.Textures["SKY.IFF"].Data);
            }
        }

        [Fact]
        public void TexturePackHeaderCountsTexturesMadeFromBytes()
        {
            using (var game = new TestGame())
            {
                // A mod pack install injects its textures so, with no source file behind them.
                var pack = new TexturePack(game.PathOf(@"Data\tex1.pdi"));
                pack.InjectTexture("ROAD.IFF", new IFF("ROAD.IFF", new byte[] { 1, 2, 3, 4, 5 }, false));
                pack.InjectTexture("SKY.IFF", new IFF("SKY.IFF", new byte[] { 9, 8, 7 }, false));
                // The injected bytes total 5 + 3 = 8, the data length expected at offset 24, after
                // the 4-byte signature and five 4-byte ints.
                pack.Save();

                // The header's data length follows the signature and five ints.
                Assert.Equal(8, BitConverter.ToInt32(File.ReadAllBytes(game.PathOf(@"Data\tex1.pdi")), 24));

                // A full record table.
                for (int i = 2; i < 4096; i++)
                    pack.InjectTexture("T" + i + ".IFF", new IFF("T" + i + ".IFF", new byte[] { 1 }, false));
                // Textures 2 to 4095 add 4094 entries to the two already there, 4096 in all, and
                // the save must still succeed and read every one back.
                Assert.True(pack.Save());
                Assert.Equal(4096, new TexturePack(game.PathOf(@"Data\tex1.pdi")).Textures.Count);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)] // a mask row follows each line's plane
        public void IffImageReadPastOtherChunksAndMaskRows(int masking)
        {
            // 16x2, one plane, two colours (black, white), a 2-byte chunk before the body.
            var bytes = new byte[] { 0, 16, 0, 2, 0, 0, 0, 0, 1, (byte)masking, 0, 0, 0, 0, 1, 1, 0, 16, 0, 2 };
            // A 16-pixel row of one plane is 2 bytes: row 0 is 255, 255, all bits set, so colour 1
            // (white); row 1 is 0, 0, colour 0 (black); with masking each plane row is followed by
            // a mask row of the same 2 bytes, which the reader must skip.
            var data = Chunk("BMHD", bytes).Concat(Chunk("CMAP", new byte[] { 0, 0, 0, 255, 255, 255 })).Concat(Chunk("XTRA", new byte[2]))
                .Concat(Chunk("BODY", masking == 1 ? new byte[] { 255, 255, 255, 255, 0, 0, 0, 0 } : new byte[] { 255, 255, 0, 0 }));
            // FORM wraps the ILBM type and four chunks; the XTRA chunk between CMAP and BODY has
            // to be skipped by its length.
            var iff = new IFF("T.IFF", Chunk("FORM", Encoding.ASCII.GetBytes("ILBM").Concat(data).ToArray()));

            Assert.Equal(new[] { Color.White.ToArgb(), Color.Black.ToArgb() }, new[] { iff.Image.GetPixel(15, 0).ToArgb(), iff.Image.GetPixel(15, 1).ToArgb() });
        }

        static byte[] Chunk(string id, byte[] data)
        {
            // BitConverter gives host byte order, which on a little-endian machine is reversed
            // here into the big-endian length IFF expects.
            return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(data.Length).Reverse()).Concat(data).ToArray();
        }

        [Theory]
        [InlineData(24, new byte[] { 0, 0, 255, 255, 0, 0 })]
        [InlineData(32, new byte[] { 0, 0, 255, 0, 255, 0, 0, 0 })]
        [InlineData(16, new byte[] { 0, 0x7C, 0x1F, 0 })]
        public void TgaColorMappedWithImageIdAndPaletteWidths(int entryBits, byte[] palette)
        {
            using (var game = new TestGame())
            {
                // A 3-byte image id, then two palette entries (red, blue) and a 2x1 top-left image.
                var header = new byte[] { 3, 1, 1, 0, 0, 2, 0, (byte)entryBits, 0, 0, 0, 0, 2, 0, 1, 0, 8, 0x20 };
                // The 18-byte header gives image id length 3, a colour map, image type 1
                // (uncompressed colour-mapped), two entries of entryBits bits from index 0, a 2x1
                // image of 8-bit indices and descriptor 0x20 for a top-left origin; after the
                // three skipped id bytes, pixel bytes 1, 0 select blue then red.
                File.WriteAllBytes(game.PathOf("menu.tga"), header.Concat(new byte[] { 7, 7, 7 }).Concat(palette).Concat(new byte[] { 1, 0 }).ToArray());

                var tga = new TGA(game.PathOf("menu.tga"));
                // Entries are stored blue first: 24-bit red is 0, 0, 255; 32-bit adds an alpha
                // byte of 0 that must still come back opaque; 16-bit red is 0x7C00 and blue
                // 0x001F, written little-endian.
                Assert.Equal(new[] { Color.Blue.ToArgb(), Color.Red.ToArgb() }, new[] { tga.Image.GetPixel(0, 0).ToArgb(), tga.Image.GetPixel(1, 0).ToArgb() });
            }
        }
    }
}
