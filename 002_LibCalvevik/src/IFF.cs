/*
 * Reads an IFF bitmap from a byte buffer. Parse walks the chunks, filling the header fields from
 * BMHD, the palette from CMAP, a grab point from GRAB and the raw body from BODY, and skips other
 * chunks by their size. ParseImageData then expands the body, run-length decoding it first when
 * the header says so, and builds each pixel's palette index from one bit per plane. Some
 * constructors parse at once and others only load Data; the Image property parses on first access
 * and caches the bitmap in a field that Parse resets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System.Reflection;
using Extensions;
using static Extensions.ExtensionMethods;

namespace LibCalvevik
{
    /// <summary>
    /// An Electronic Arts IFF (Interchange File Format) bitmap
    /// </summary>
    public class IFF
    {
        /// <summary>
        /// Holds an empty SourceFile when the IFF was built from a byte array alone.
        /// </summary>
        public SourceFile Source { get; set; } = new SourceFile();
        public string Name { get; set; } = null;
        /// <summary>
        /// The whole IFF as bytes; every Parse reads from here, so it must be set before Parse or
        /// Image is used.
        /// </summary>
        public byte[] Data { get; set; } = null;
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Planes { get; set; }
        /// <summary>
        /// Masking and Compression are null when the header holds an id that FromId doesn't know.
        /// </summary>
        public MaskingType Masking { get; set; }
        public CompressionType Compression { get; set; }
        public int Reserved { get; set; }
        public int TransparentColor { get; set; }
        public int XAspectRatio { get; set; }
        public int YAspectRatio { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        /// <summary>
        /// Rebuilt from each CMAP chunk; ParseImageData uses it to turn pixel indices into colors.
        /// </summary>
        public List<Color> Palette = new List<Color>();
        /// <summary>
        /// PaletteBytes and ImageData hold the raw CMAP and BODY contents, and ImageData may still
        /// be compressed.
        /// </summary>
        public byte[] PaletteBytes { get; set; } = null;
        public byte[] ImageData { get; set; } = null;
        public Point Grab { get; set; }
        /// <summary>
        /// Cached decoded bitmap; Parse clears it and only a non-lazy BODY sets it.
        /// </summary>
        Bitmap image = null;
        public Bitmap Image 
        {
            get
            {
                //Don't parse the image until we need it
                if (image == null)
                {
                    // When Data has no BODY chunk the cache stays null, so every access parses
                    // Data again.
                    Parse(false);
                }

                return image;
            }
        }

        public class MaskingType
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// ParseImageData compares Masking with HasMask by reference, so only objects from these
        /// fields or FromId can match.
        /// </summary>
        public static class MaskingTypes
        {
            public static MaskingType None = new MaskingType { Id = 0x00, Name = "None" };
            public static MaskingType HasMask = new MaskingType { Id = 0x01, Name = "Has Mask" };
            public static MaskingType HasTransparentColor = new MaskingType { Id = 0x02, Name = "Has Transparent Color" };
            public static MaskingType HasLasso = new MaskingType { Id = 0x03, Name = "Has Lasso" };

            /// <summary>
            /// Unknown ids give null, which matches none of the shared instances.
            /// </summary>
            public static MaskingType FromId(int id)
            {
                switch (id)
                {
                    case 0x00:
                        return MaskingTypes.None;
                    case 0x01:
                        return MaskingTypes.HasMask;
                    case 0x02:
                        return MaskingTypes.HasTransparentColor;
                    case 0x03:
                        return MaskingTypes.HasLasso;
                    default:
                        return null;
                }
            }
        }

        public class CompressionType
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Packer selects ByteRun1 decoding; any other value, including null from an unknown id, is
        /// read as uncompressed.
        /// </summary>
        public static class CompressionTypes
        {
            public static CompressionType None = new CompressionType { Id = 0x00, Name = "None" };
            public static CompressionType Packer = new CompressionType { Id = 0x01, Name = "Packer" };

            public static CompressionType FromId(int id)
            {
                switch (id)
                {
                    case 0x00:
                        return CompressionTypes.None;
                    case 0x01:
                        return CompressionTypes.Packer;
                    default:
                        return null;
                }
            }
        }

        public IFF()
        {
        }

        /// <summary>
        /// Read an IFF from a file
        /// <param name="source">The source file</param>
        /// </summary>
        public IFF(SourceFile source)
        {
            // Reads only the segment from OffsetStart for Length bytes, so an IFF stored inside a
            // larger file can be loaded; FileShare.ReadWrite allows the file to be open for
            // writing elsewhere.
            using (BinaryReader reader = new BinaryReader(File.Open(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(source.OffsetStart, SeekOrigin.Begin);

                byte[] bytes = reader.ReadBytes((int)source.Length);

                Name = "file";
                Source = source;
                Data = bytes;
            }

            // Decodes at once, so Image is ready without another parse.
            Parse(false);
        }
        /// <summary>
        /// Read an IFF from a byte array
        /// </summary>
        public IFF(string name, byte[] data, bool lazy = false)
        {
            Name = name;
            Data = data;

            // With lazy set, BODY bytes are stored but not decoded until Image is read.
            Parse(lazy);
        }

        /// <summary>
        /// Only stores the bytes; nothing is parsed until Image is read or Parse is called.
        /// </summary>
        public IFF(string name, string sourcePath, long offset, long length, byte[] data)
        {
            Name = name;
            Source = new SourceFile(sourcePath, offset, length);
            Data = data;
        }

        public IFF(string filePath, string textureName = null)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);

                // Without a given name, the upper-cased file name is used.
                if (textureName == null)
                    Name = new FileInfo(filePath).Name.ToUpper();
                else
                    Name = textureName;

                Source = new SourceFile(filePath, 0, bytes.Length);
                Data = bytes;
            }
            catch (Exception ex)
            {
                // Read errors are logged, not thrown, and Data stays null.
                Log.Message(MethodBase.GetCurrentMethod(), filePath + ": " + ex.Message);
            }
        }

        public void Parse(bool lazy = false)
        {
            // shift is the read position in Data, and each case moves it past the chunk it
            // handles.
            int shift = 0;
            // Clearing the cache means a lazy parse, or one without BODY, leaves Image to decode
            // again.
            image = null;

            while (shift < Data.Length)
            {
                string ID = Encoding.ASCII.GetString(Data.Skip(shift).Take(4).ToArray());
                // Chunk ids are ASCII; a chunk not handled below is skipped by its size, as ANNO is.
                shift += 4;

                int size = 0;
                int pad = 0;

                switch (ID)
                {
                    case "FORM":
                        //Skip the size of the file and the form type (ILBM), we don't care about them
                        shift += 8;

                        break;

                    case "ANNO":
                    case "CAMG":
                    case "DRNG":
                    case "TINY":
                    default:
                        // The following sequence of bytes will be 'size' bytes long; a tail too
                        // short for a size field is no chunk
                        if (shift + 4 > Data.Length)
                            break;
                        // Chunk sizes are big-endian 32-bit values; a set top bit makes the int
                        // negative, which is rejected below.
                        size = Data[shift++] << 24 | Data[shift++] << 16 | Data[shift++] << 8 | Data[shift++];

                        // A declared size of 5 is followed by one pad byte, so 6 bytes are skipped
                        // in all.
                        if (size < 0)
                            throw new InvalidDataException(ID + " chunk has an invalid size: " + size);

                        // If the size is odd, there will be an extra padding byte at the end
                        pad = size % 2;

                        // Skip this data, we don't care about it
                        shift += size + pad;

                        break;

                    // Reads the size, two big-endian 16-bit coordinates and 4 more bytes, 8 data
                    // bytes in all whatever the size says.
                    case "GRAB":
                        // Read how big the grab (which will always be 4 bytes)
                        size = Data[shift++] << 24 | Data[shift++] << 16 | Data[shift++] << 8 | Data[shift++];

                        // Read and store the grab coordinates
                        Grab = new Point(Data[shift++] << 8 | Data[shift++], Data[shift++] << 8 | Data[shift++]);

                        // Every grab has 2 unknown SHORT values after is, ignore them
                        shift += 4;

                        // If the size is odd, there will be an extra padding byte at the end
                        pad = size % 2;
                        // An odd size adds one pad byte; the usual size of 8 adds none.
                        shift += pad;

                        break;
                    // The fields below take 20 bytes, multi-byte ones in big-endian order.
                    case "BMHD":
                        // Read how big the header is
                        size = Data[shift++] << 24 | Data[shift++] << 16 | Data[shift++] << 8 | Data[shift++];

                        // Interpret metadata of the image
                        Width = Data[shift++] << 8 | Data[shift++];
                        Height = Data[shift++] << 8 | Data[shift++];
                        X = Data[shift++] << 8 | Data[shift++];
                        Y = Data[shift++] << 8 | Data[shift++];
                        // Planes is the number of bits in each pixel's palette index: 8 planes
                        // allow indices 0–255.
                        Planes = Data[shift++];
                        Masking = MaskingTypes.FromId(Data[shift++]);
                        Compression = CompressionTypes.FromId(Data[shift++]);
                        Reserved = Data[shift++];
                        TransparentColor = Data[shift++] << 8 | Data[shift++];
                        XAspectRatio = Data[shift++];
                        YAspectRatio = Data[shift++];
                        PageWidth = Data[shift++] << 8 | Data[shift++];
                        PageHeight = Data[shift++] << 8 | Data[shift++];

                        // With a declared size of 21, one more byte is skipped before the next
                        // chunk id.
                        if (size == 21)
                            shift += 1;

                        break;

                    case "CMAP":
                        // Cleared so parsing again replaces the palette instead of appending to
                        // it.
                        Palette.Clear();

                        // Start reading the color palette, read the size of the palette
                        size = Data[shift++] << 24 | Data[shift++] << 16 | Data[shift++] << 8 | Data[shift++];

                        //Copy the palette bytes
                        PaletteBytes = Data.Skip(shift).Take(size).ToArray();

                        // Read a color for each unit of 3 bytes
                        for (int i = 1; i <= size / 3; i++)
                        {
                            // Each color takes three bytes in R, G, B order, so a size of 768
                            // gives 256 colors; bytes beyond a multiple of 3 are kept only in
                            // PaletteBytes.
                            Palette.Add(Color.FromArgb(Data[shift++], Data[shift++], Data[shift++]));
                        }

                        break;

                    case "BODY":
                        //Start decoding the picture

                        // Start reading it, read the size of the bitmap
                        size = Data[shift++] << 24 | Data[shift++] << 16 | Data[shift++] << 8 | Data[shift++];

                        if (size < 0)
                            throw new InvalidDataException(ID + " chunk has an invalid size: " + size);

                        // The body is copied as stored, still compressed when Compression is
                        // Packer.
                        ImageData = Data.Skip(shift).Take(size).ToArray();
                        shift += size;

                        // A lazy parse stops here and leaves decoding to the Image property.
                        if (lazy == false)
                            image = ParseImageData();

                        break;
                }
            }
        }

        private Bitmap ParseImageData()
        {
            // Bytes per plane row, rounded up to whole 16-bit words: width 320 gives 40 and width
            // 17 gives 4.
            int rlen = 2 * ((Width + 15) / 16);
            // A mask plane, when there is one, follows each line's planes.
            int rowPlanes = Masking == MaskingTypes.HasMask ? Planes + 1 : Planes;

            byte[] UnCompressedRaster = GetUnCompressedRaster();

            // BitArray numbers each byte's bits from the lowest, so bit 0 is the least significant
            // bit of the first byte.
            BitArray bits = new BitArray(UnCompressedRaster);

            // Checks that every line's plane rows, and its mask row if any, fit in the raster
            // before any bit is read.
            long requiredBits = (long)Height * rowPlanes * rlen * 8;
            if (requiredBits > bits.Length)
                throw new InvalidDataException("Image data is too short for a " + Width + "x" + Height + " bitmap with " + Planes + " planes");

            Bitmap bitmap = new Bitmap(Width, Height);

            for (int line = 0; line <= Height - 1; line++)
            {
                // One palette index per pixel of the padded row; entries past Width are built but
                // never drawn.
                UInt32[] Result = new UInt32[(rlen * 8)];


                for (int p = 0; p <= Planes - 1; p++)
                {
                    // Rows are interleaved: for each line, every plane's row appears in turn,
                    // then the mask row if any, before the next line.
                    int ptr = ((p + rowPlanes * line) * rlen * 8);

                    for (int i = 0; i <= (rlen * 8) - 1; i++)
                    {
                        int bit = Convert.ToInt32(bits[ptr]);
                        // Flips the bit order within each byte so pixel 0 takes the most
                        // significant bit of the row's first byte: bit 0 goes to Result[7], bit 7
                        // to Result[0] and bit 8 to Result[15].
                        int newPos = (8 * (i / 8)) + 7 - (i % 8);

                        // Plane p supplies bit p of the index, so a pixel set in planes 0 and 2
                        // gets index 5.
                        Result[newPos] |= (UInt32)(bit << p);

                        ptr++;
                    }
                }

                for (int j = 0; j <= Width - 1; j++)
                {
                    UInt32 value = Result[j];

                    // Rejects an index past the palette, as when CMAP holds fewer colors than the
                    // planes allow.
                    if (value >= Palette.Count)
                        throw new InvalidDataException("Pixel color index " + value + " is outside the palette");

                    bitmap.SetPixel(j, line, Palette[(int)value]);
                }
            }

            return bitmap;
        }

        private byte[] GetUnCompressedRaster()
        {
            // Only Packer data is expanded; any other value uses ImageData as stored.
            if (Compression == CompressionTypes.Packer)
                return DecompressByteRun1();

            return ImageData;
        }

        //See https://wiki.amigaos.net/wiki/ILBM_IFF_Interleaved_Bitmap#ByteRun1_Compression
        private byte[] DecompressByteRun1()
        {
            // The output grows one byte at a time through Array.Resize.
            byte[] bytes = new byte[0];

            for (int s = 0; s <= ImageData.Length - 1; s++)
            {
                // Reads the control byte as signed: 0–127 stay as they are and 128–255 become -128
                // to -1.
                sbyte n = (sbyte)(ImageData[s] < 128 ? ImageData[s] : (ImageData[s] - 256));

                // -128 does nothing and is passed over.
                if (n != -128)
                {
                    // A negative n repeats the next byte 1 - n times, so FE AA gives n = -2 and
                    // three AA bytes; if the input ends before that byte, decoding stops.
                    if (n < 0)
                    {
                        s += 1;
                        if (s > ImageData.Length - 1)
                            break;

                        byte b = ImageData[s];

                        for (int i = 1; i <= (-1 * n) + 1; i++)
                        {
                            int len = bytes.Length;
                            Array.Resize(ref bytes, len + 1);
                            bytes[len] = b;
                        }
                    }
                    else if (n >= 0)
                    {
                        // n from 0 to 127 copies the next n + 1 bytes as they are, so 02 followed
                        // by three bytes copies those three; when the input ends early only the
                        // bytes present are copied.
                        for (int i = 1; i <= n + 1; i++)
                        {
                            if (s < ImageData.Length - 1)
                            {
                                s++;
                                int len = bytes.Length;
                                Array.Resize(ref bytes, len + 1);
                                bytes[len] = ImageData[s];
                            }
                        }
                    }
                }
            }

            return bytes;
        }

        /// <summary>
        /// Extracts the IFF image to specified location
        /// </summary>
        /// <param name="filePath">Destination</param>
        public void ExtractTo(string filePath)
        {
            try
            {
                // Writes the whole IFF as loaded, not the decoded image, and logs errors instead
                // of throwing them.
                File.WriteAllBytes(filePath, Data);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), filePath + ": " + ex.Message);
            }

        }

        public string ExtractToTemp()
        {
            // The path is returned even when the write failed, since ExtractTo only logs errors.
            string tempPath = Path.GetTempPath() + Name;
            ExtractTo(tempPath);

            return tempPath;
        }

        /// <summary>
        /// Creates a bitmap containing the IFF color palette
        /// </summary>
        /// <returns>A Bitmap object containing the palette</returns>
        public Bitmap PaletteToBitmap()
        {
            // Same layout as ToBitmap on a color list: an 8×8 swatch per color and 8 colors per
            // column, with only whole groups of 8 drawn.
            Bitmap bitmap = new Bitmap(Palette.Count, 64);

            for (int r = 0; r < (Palette.Count / 8); ++r)
            {
                for (int c = 0; c < 8; ++c)
                {
                    int xStart = r * 8;
                    int xEnd = xStart + 7;
                    int yStart = c * 8;
                    int yEnd = yStart + 7;

                    for (int x = xStart; x <= xEnd; ++x)
                    {
                        for (int y = yStart; y <= yEnd; ++y)
                        {
                            // Index 10 falls in column 1 and row 2, at x 8–15 and y 16–23.
                            bitmap.SetPixel(x, y, Palette[(r * 8) + c]);
                        }
                    }
                }
            }

            return bitmap;
        }

        public void ExportPaletteToFile(string filePath)
        {
            // FileMode.Create replaces an existing file; the bytes are the CMAP contents as read,
            // without chunk id or size.
            using (BinaryWriter writer = new BinaryWriter(File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                writer.Write(PaletteBytes);
            }
        }
    }
}
