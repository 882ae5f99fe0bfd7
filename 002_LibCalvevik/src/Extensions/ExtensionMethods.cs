/*
 * Extension helpers for binary and text data. They turn byte arrays into integers and ASCII or
 * UTF-8 text, and parse setting strings into numbers, colors, booleans and dates. They also format
 * values back into setting text and handle palettes and bitmaps. The parse and format helpers pair
 * up: ToBool reads "true" or "on" and ToSetting(bool) writes "On" or "Off", and ToColor reads the
 * space-separated form that ToSetting(Color) writes. Palette helpers compare colors by ARGB value,
 * and the only shared state is one Random used to pick congratulation words.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Extensions
{
    /// <summary>
    /// Provides string extension methods
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Single generator shared by all AddCongrats calls.
        /// </summary>
        static readonly Random rand = new Random();

        /// <summary>
        /// Attempts trim a byte as a string to its length (defined by a null value)
        /// </summary>
        /// <param name="bytes">Byte to trim</param>
        /// <returns>A string without the null characters</returns>
        public static string TrimToNull(this byte[] bytes)
        {
            // Decodes as ASCII first, then the string overload cuts at the first NUL and trims
            // whitespace; bytes 0x41, 0x42, 0, 0 give "AB".
            return System.Text.Encoding.ASCII.GetString(bytes).TrimToNull();
        }

        public static int ToInt(this byte[] bytes)
        {
            // Reads the first four bytes in the machine's byte order; later bytes are ignored and
            // fewer than four throw.
            return BitConverter.ToInt32(bytes, 0);
        }

        public static int ToIntBigEndian(this byte[] bytes)
        {
            // Reverses the whole array before reading, so the four bytes 0, 0, 1, 0 give 256 on a
            // little-endian machine; with a longer array the value comes from its last four bytes.
            return BitConverter.ToInt32(bytes.Reverse().ToArray(), 0);
        }

        public static string ToASCIIString(this byte[] bytes)
        {
            return System.Text.Encoding.ASCII.GetString(bytes);
        }
        public static string ToUTF8String(this byte[] bytes)
        {
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public static int AsciiSum(this string str)
        {
            int sum = 0;
            foreach (char c in str)
            {
                // Adds each UTF-16 code value, so "AB" gives 65 + 66 = 131; characters outside
                // ASCII add their full code value.
                sum += (int)c;
            }
            return sum;
        }

        /// <summary>
        /// These three comparisons ignore case under the invariant culture, so results don't change
        /// with the user's locale.
        /// </summary>
        public static bool StartsWithCaseIns(this string str, string str2)
        {
            return str.StartsWith(str2, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool EndsWithCaseIns(this string str, string str2)
        {
            return str.EndsWith(str2, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool EqualsNoCase(this string str, string str2)
        {
            return str.Equals(str2, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string AddCongrats(this string str)
        {
            string[] congrats = new string[]
            {
                "Congrats!",
                "Good one!",
                "Kudos!",
                "Yay!",
                "Horray!",
                "Let's go!"
            };

            // The upper bound of Next is exclusive, so every index from 0 to 5 can be picked.
            string burst = congrats[rand.Next(0, congrats.Count())];

            return str + " " + burst;
        }

        public static string StripQuotesIfFound(this string str)
        {
            // Strips only when the first and the last character are both double quotes; "\"abc\""
            // becomes "abc", while "\"abc" comes back unchanged.
            if (str.StartsWith("\"") && str.EndsWith("\"")) 
            {
                return str.Substring(1, str.Length - 2);
            }
            else
            {
                return str;
            }
        }
        /// <summary>
        /// Attempts trim string to its length (defined by a null value)
        /// </summary>
        /// <param name="str">String to trim</param>
        /// <returns>A string without the null characters</returns>
        public static string TrimToNull(this string str)
        {
            // Split keeps the text before the first NUL, or the whole string when there is none,
            // and Trim then removes surrounding whitespace.
            return str.Split('\0')[0].Trim();
        }

        public static byte[] ToByteArray(this string str)
        {
            return System.Text.Encoding.ASCII.GetBytes(str);
        }

        public static byte[] ToByteArray(this string str, int length)
        {
            // Pads with NUL characters up to length so fixed-width fields are zero-filled; "abc"
            // with length 8 gives 3 letters and 5 zero bytes, and a longer string is not cut down.
            return System.Text.Encoding.ASCII.GetBytes(str.PadRight(length, '\0'));
        }

        public static Color ToColor(this string str)
        {
            // An empty string means black.
            if (str.Length == 0)
                return Color.Black;

            // Expects three space-separated components, parsed as floats and truncated, so "255
            // 128.7 0" gives (255, 128, 0).
            string[] rgb = str.Split(' ');

            int r = (int)float.Parse(rgb[0], System.Globalization.CultureInfo.InvariantCulture);
            int g = (int)float.Parse(rgb[1], System.Globalization.CultureInfo.InvariantCulture);
            int b = (int)float.Parse(rgb[2], System.Globalization.CultureInfo.InvariantCulture);

            return Color.FromArgb(r, g, b);
        }

        public static int ToInt(this string str)
        {
            if (str.Length == 0)
                return 0;

            // Empty text gives 0; other text goes to int.Parse, which throws on anything that
            // isn't an integer.
            return int.Parse(str);
        }

        public static float ToFloat(this string str)
        {
            if (str.Length == 0)
                return 0;

            // A failed parse leaves num at 0, so unreadable text yields 0 instead of throwing; the
            // invariant culture reads "1.5" as 1.5 on any locale.
            float.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float num);

            return num;
        }
        public static List<float> ToFloatList(this string str)
        {
            // Empty input gives null, not an empty list.
            if (str.Length == 0)
                return null;

            List<string> arr = str.Split(' ').OfType<string>().ToList();
            List<float> lst = new List<float>();

            foreach(string s in arr)
            {
                // Unreadable tokens, including the empty ones a doubled space produces, are stored
                // as 0: "1  2" gives [1, 0, 2].
                float.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float num);
                lst.Add(num);
            }

            return lst;
        }
        public static bool ToBool(this string str)
        {
            // Accepts "true" or "on" in any letter case; anything else, such as "1" or "yes", is
            // false.
            return (str.ToLower() == "true" || str.ToLower() == "on");
        }

        public static DateTime ToDate(this string str)
        {
            // The first eight characters are read as a four-digit year, a two-digit month and a
            // two-digit day; shorter text or invalid parts throw.
            return new DateTime(int.Parse(str.Substring(0, 4)), int.Parse(str.Substring(4, 2)), int.Parse(str.Substring(6, 2)));
        }

        public static string IgnoreComments(this string str)
        {
            // Keeps the part before the first "//" and trims it: "speed 5 // fast" gives "speed
            // 5", and a line without "//" is only trimmed.
            return str.Split(new string[] { "//" }, StringSplitOptions.None).First().Trim();
        }

        public static string FlattenWhitespace(this string str)
        {
            // Collapses every run of whitespace, tabs and newlines included, into one space.
            return Regex.Replace(str, @"\s+", " ");
        }

        public static string[] SplitOnFirstSpace(this string str)
        {
            // A limit of 2 keeps everything after the first space together in the second part.
            return str.Split(new[] { ' ' }, 2);
        }

        public static string BeforeSpace(this string str)
        {
            // With no space the split has a single part, so BeforeSpace and AfterSpace both return
            // the whole trimmed string; "key some value" gives "key" and "some value".
            return str.SplitOnFirstSpace().First().Trim();
        }

        public static string AfterSpace(this string str)
        {
            return str.SplitOnFirstSpace().Last().Trim();
        }
        public static string ToSetting(this bool bl)
        {
            return bl ? "On" : "Off";
        }
        public static string ToSetting(this List<float> lst)
        {
            string str = "";
            // Each value is formatted by the float ToSetting and followed by a space that Trim
            // removes at the end, so [1, 0.5] gives "1.0 0.5".
            foreach(float flt in lst)
            {
                str += flt.ToSetting() + " ";
            }
            return str.Trim();
        }

        public static string ToSetting(this float flt)
        {
            // Shows at least one and at most three decimals: 1 gives "1.0" and 0.12345 gives
            // "0.123".
            return flt.ToString("0.0##", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string SecondsToMinutes(this decimal secs)
        {
            string str = "";

            // Builds m:ss.fff and adds the minutes only from 60 seconds up: 75.5 gives mins 1,
            // rems 15 and dec 0.5, so the result is "1:15.500", while 12.25 gives "12.250".
            int mins = (int)(secs / 60);
            int rems = (int)(secs % 60);
            decimal dec = secs % 1;
            if (secs >= 60)
                str = mins.ToString() + ":";

            // Substring(1, 4) takes the point and three digits from the "0.xxx" form of the
            // fraction, such as ".500" from "0.500".
            str += rems.ToString("D2") + dec.ToString("F3").Substring(1, 4);

            return str;
        }

        public static int SecondsToMilliseconds(this decimal secs)
        {
            // Truncates toward zero: 1.2345 gives 1234.
            return (int)(secs * 1000);
        }

        public static string ToSetting(this Color clr)
        {
            // Writes the "R G B" form that ToColor reads back; alpha is left out.
            return clr.R.ToString() + " " + clr.G.ToString() + " " + clr.B.ToString();
        }

        public static Bitmap ToBitmap(this List<Color> palette)
        {
            // An empty palette yields a 1×1 bitmap.
            Bitmap bitmap = new Bitmap(1, 1);

            if (palette.Count > 0)
            {
                bitmap = new Bitmap(palette.Count, 64);

                // Each color is an 8×8 swatch, and each group of 8 colors fills one 8-pixel-wide
                // column from top to bottom. So 256 colors make a 256×64 image with 32 columns,
                // and only whole groups of 8 are drawn.
                for (int r = 1; r <= (palette.Count / 8); ++r)
                {
                    for (int c = 1; c <= 8; ++c)
                    {
                        int xStart = (r - 1) * 8;
                        int xEnd = xStart + 7;
                        int yStart = (c - 1) * 8;
                        int yEnd = yStart + 7;

                        for (int x = xStart; x <= xEnd; ++x)
                        {
                            for (int y = yStart; y <= yEnd; ++y)
                            {
                                // Column r-1 and row c-1 select color index (r-1)*8 + (c-1); index
                                // 10 lands at x 8–15 and y 16–23.
                                bitmap.SetPixel(x, y, palette[((r - 1) * 8) + (c - 1)]);
                            }
                        }
                    }
                }
            }

            return bitmap;
        }

        public static int CountUsed(this List<Color> palette, Color empty)
        {
            int count = 0;
            foreach (Color pixel in palette)
            {
                // Comparing by ARGB value lets a named color match an unnamed one with the same
                // channels.
                if (pixel.ToArgb() != empty.ToArgb())
                    count++;
            }

            return count;
        }

        public static bool FindColor(this List<Color> palette, Color color)
        {
            foreach (Color pixel in palette)
            {
                if (pixel.ToArgb() == color.ToArgb())
                    return true;
            }

            return false;
        }

        public static int FindIndex(this List<Color> palette, Color color)
        {
            for (int c = 0; c < palette.Count; c++)
            {
                if (palette[c].ToArgb() == color.ToArgb())
                    return c;
            }

            // Reached only when no entry matches; otherwise the first matching position has
            // already been returned.
            return -1;
        }

        public static byte[] ToByteArrayBGR(this List<Color> palette)
        {
            // Three bytes per color with alpha dropped; this variant writes blue first, the RGB
            // one below writes red first.
            byte[] bytes = new byte[palette.Count * 3];

            for (int c = 0; c < palette.Count; c++)
            {
                Color color = palette[c];

                int idx = c * 3;
                bytes[idx] = color.B;
                bytes[idx + 1] = color.G;
                bytes[idx + 2] = color.R;
            }

            return bytes;
        }

        public static byte[] ToByteArrayRGB(this List<Color> palette)
        {
            byte[] bytes = new byte[palette.Count * 3];

            for (int c = 0; c < palette.Count; c++)
            {
                Color color = palette[c];

                int idx = c * 3;
                bytes[idx] = color.R;
                bytes[idx + 1] = color.G;
                bytes[idx + 2] = color.B;
            }

            return bytes;
        }

        public static List<Color> GetUsedPalette(this Bitmap bitmap)
        {
            List<Color> uniquePalette = new List<Color>();

            // Scans column by column and keeps colors in order of first appearance; each pixel
            // costs a linear search of the colors found so far.
            for (int w = 0; w < bitmap.Width; w++)
            {
                for (int h = 0; h < bitmap.Height; h++)
                {
                    Color pixel = bitmap.GetPixel(w, h);

                    if (uniquePalette.FindColor(pixel) == false)
                    {
                        uniquePalette.Add(pixel);
                    }
                }
            }

            return uniquePalette;
        }

        public static Bitmap Resize(this Bitmap bitmap, int w, int h)
        {
            // Create a new Bitmap the size of the new image.
            Bitmap bmp = new Bitmap(w, h);
            //Create a new graphic from the Bitmap
            using (Graphics bmpG = Graphics.FromImage(bmp))
            {
                // Stretches the whole source onto the new w×h bitmap; the source is left as it is
                // and both bitmaps are the caller's to dispose.
                bmpG.DrawImage(bitmap, 0, 0, w, h); // Draw the image to the top left of the coordinates.
            }
            return bmp;
        }

        public static Bitmap ConvertToGrayscale(this Bitmap bitmap)
        {
            Bitmap bitmapGrey = new Bitmap(bitmap.Width, bitmap.Height);
            using (Graphics graphicsGrey = Graphics.FromImage(bitmapGrey))
            {
                // Each of the output R, G and B becomes .3·R + .59·G + .11·B of the input and
                // alpha passes through, so (200, 100, 50) becomes about 124.5 in all three.
                ColorMatrix colorMatrix = new ColorMatrix(
                    new float[][]
                    {
                        new float[]{.3f, .3f, .3f, 0, 0},
                        new float[]{.59f, .59f, .59f, 0, 0},
                        new float[]{.11f, .11f, .11f, 0, 0},
                        new float[]{0,  0,  0,  1f, 0},
                        new float[]{0,  0,  0,  0, 1f}
                    }
                );

                using (ImageAttributes imageAttributes = new ImageAttributes())
                {
                    imageAttributes.SetColorMatrix(colorMatrix);

                    graphicsGrey.DrawImage(
                        bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                        0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, imageAttributes
                    );
                }
            }

            return bitmapGrey;
        }

        public static string ToFileSizeKiB(this int size)
        {
            // Integer division truncates, so 2047 bytes show as "1 KiB"; "N0" adds the current
            // culture's group separators.
            return (size / 1024).ToString("N0") + " KiB";
        }

        public static string ToHex(this int pos)
        {
            // Uppercase hex without padding: 255 gives "0xFF".
            return "0x" + pos.ToString("X");
        }

        public static string ToMinutes(this int seconds)
        {
            // 125 gives "2:05"; seconds are padded to two digits, minutes are not.
            string str = (seconds % 60).ToString("D2");
            return (seconds / 60).ToString("F0") + ":" + str;
        }

        public static byte[] ToByteArray(this int num)
        {
            // Uses the machine's byte order.
            return BitConverter.GetBytes(num);
        }

        public static string ToOrdinal(this int num)
        {
            // -1 is shown as "DNF" and 0 as a plain "0".
            if (num == -1)
                return "DNF";

            if (num == 0)
                return num.ToString();

            // Endings 11, 12 and 13 take "th" before the last digit is checked, so 112 gives
            // "112th" while 22 gives "22nd"; other negative numbers get "th" because their
            // remainders are negative.
            switch (num % 100)
            {
                case 11:
                case 12:
                case 13:
                    return num.ToString() + "th";
            }

            switch (num % 10)
            {
                case 1:
                    return num.ToString() + "st";
                case 2:
                    return num.ToString() + "nd";
                case 3:
                    return num.ToString() + "rd";
                default:
                    return num.ToString() + "th";
            }
        }

        public static decimal MillisecondsToSeconds(this int num)
        {
            // Converts before dividing so the fraction is kept: 1500 gives 1.5.
            return (decimal)num / 1000;
        }

        public static bool IsBitSet(this int value, int pos)
        {
            // Position 0 is the lowest bit, so IsBitSet(5, 2) is true because 5 is binary 101.
            return (value & (1 << pos)) != 0;
        }

        public static string ToFileSizeKiB(this long size)
        {
            return (size / 1024).ToString("N0") + " KiB";
        }
        public static string ToHex(this long pos)
        {
            return "0x" + pos.ToString("X");
        }

        public static void WriteZeros(this BinaryWriter binaryWriter, int length)
        {
            // Padding the empty string to length gives exactly length zero bytes.
            binaryWriter.Write("".ToByteArray(length));
        }

        public static bool ContainsFile(this DirectoryInfo dir, string fileName)
        {
            // The name works as a search pattern, and the result is true only when exactly one
            // file matches; a wildcard matching two files gives false.
            return dir.EnumerateFiles(fileName).Count() == 1;
        }

        public static bool IsBitSet(this byte value, int pos)
        {
            return (value & (1 << pos)) != 0;
        }

        public static string ReadASCIIBytes(this BinaryReader reader, int length)
        {
            // ReadBytes returns fewer bytes at the end of the stream, so the string can be shorter
            // than length.
            return System.Text.Encoding.ASCII.GetString(reader.ReadBytes(length).ToArray());
        }
    }
}
