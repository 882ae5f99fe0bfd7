/*
 * Reads and writes a texture pack container laid out as a 32-byte header, a 512-byte bit stream, a
 * table of 4096 records of 52 bytes each, and then the texture data. The data therefore starts at
 * byte 213536 (32 + 512 + 4096 × 52). Parse loads each named record into Textures, keeping each
 * texture's bytes in an IFF along with where they came from. InjectTexture and RemoveTexture edit
 * that map, and SaveAs rebuilds the whole file from it, repointing each IFF at the new file.
 * DeleteRemaps only removes fixed side files next to the pack.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using Extensions;

namespace LibCalvevik
{
    public class TexturePack
    {
        private const string FILE_SIGNATURE = "PDI1";
        /// <summary>
        /// Number of record slots in the table; SaveAs pads unused slots so the table size never
        /// depends on how many textures exist.
        /// </summary>
        private const int MAX_ITEMS = 4096;
        public string FilePath { get; set; }
        public int Size { get; set; }
        public int NumItems { get; set; }
        public int ListOffset { get; set; }
        public int DataOffset { get; set; }
        public int DataLength { get; set; }
        /// <summary>
        /// Ordinal name order fixes the record and data order SaveAs writes, whatever order the
        /// textures were read or injected in.
        /// </summary>
        public SortedDictionary<string, IFF> Textures = new SortedDictionary<string, IFF>(StringComparer.Ordinal);
        public TexturePack()
        {
            Size = 0;
            NumItems = 0;
            DataLength = 0;
        }
        public TexturePack(string filePath)
        {
            FilePath = filePath;
            Parse();
        }
        private bool Parse()
        {
            try
            {
                Size = (int)new System.IO.FileInfo(FilePath).Length;

                using (var reader = new BinaryReader(File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // Header checks only log a mismatch; parsing continues with whatever follows.
                    if (!reader.ReadBytes(FILE_SIGNATURE.Length).ToUTF8String().Equals(FILE_SIGNATURE))
                        Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");

                    if (reader.ReadInt32() != MAX_ITEMS)
                        Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");

                    // NumItems bounds the record loop below. ListOffset, DataOffset and DataLength
                    // are stored but not used to locate anything during parsing.
                    NumItems = reader.ReadInt32();
                    if (reader.ReadInt32() != 32)
                        Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");
                    ListOffset = reader.ReadInt32();
                    DataOffset = reader.ReadInt32();
                    DataLength = reader.ReadInt32();
                    if (reader.ReadInt32() != 0)
                        Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");

                    // 512 bytes hold 4096 bits, one per table slot; SaveAs regenerates them with
                    // GetBitStream instead of keeping what was read.
                    reader.ReadBytes(512); // Skip bit-stream

                    Textures.Clear();
                    // Each pass consumes one 52-byte record (six shorts, two ints, a 32-byte
                    // name). Only the first NumItems slots are read; the zero padding after them
                    // is never visited.
                    for (int i = 1; i <= NumItems; i++)
                    {
                        if (reader.ReadInt16() != 8)   // Record Length
                            Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");
                        reader.ReadInt16();          // Previous Record
                        reader.ReadInt16();            // Next Record
                        if (reader.ReadInt16() != -1)   // Attribute
                            Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");
                        if (reader.ReadInt16() != -1)   // Memory Usage
                            Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");
                        if (reader.ReadInt16() != -1)   // Total Colours
                            Log.Message(MethodBase.GetCurrentMethod(), $"Oddity! Check {FilePath} at offset 0x {reader.BaseStream.Position:X}");
                        int offset = reader.ReadInt32();    // Offset (relative to data start)
                        int rawSize = reader.ReadInt32();   // Chunk Length
                        string textureName = reader.ReadBytes(32).TrimToNull(); // Name

                        // Temporarily read stream
                        if (textureName.Length > 0)
                        {
                            // The data is read by seeking away and then back, so the reader stays
                            // positioned at the next record.
                            long oldPosition = reader.BaseStream.Position;
                            // Offsets are taken from the fixed data start 213536, not from the
                            // DataOffset read from the header.
                            reader.BaseStream.Seek(213536 + offset, SeekOrigin.Begin);
                            byte[] rawData = reader.ReadBytes(rawSize);
                            reader.BaseStream.Seek(oldPosition, SeekOrigin.Begin);

                            IFF iff = new IFF(textureName, FilePath, 213536 + offset, rawSize, rawData);
                            // A duplicate name makes Add throw; the catch below logs it, and Parse
                            // returns false with the textures read so far kept.
                            Textures.Add(textureName, iff);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? "");
            }
            return false;
        }
        public bool Save()
        {
            return SaveAs(FilePath);
        }
        public bool SaveAs(string outputPath)
        {
            try
            {
                using (var writer = new BinaryWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    // Computed before any writing because the header's data length field comes
                    // before the records.
                    int totalDataSize = GetTotalDataSize();

                    writer.Write(FILE_SIGNATURE.ToByteArray());
                    writer.Write(MAX_ITEMS);
                    writer.Write(Textures.Count);
                    writer.Write(32);
                    // The record table starts right after the 32-byte header and the 512-byte bit
                    // stream.
                    writer.Write(512 + 32);    // ListOffset
                    writer.Write(213536);      // DataOffset
                    writer.Write(totalDataSize);      // Data Length
                    writer.Write(0);
                    writer.Write(GetBitStream(Textures.Count, 512));

                    int runningSize = 0;
                    short runningCount = 0;
                    foreach (IFF iff in Textures.Values)
                    {
                        writer.Write((short)8);         // Record Length
                        // Records form a doubly linked chain by index, with -1 at both ends.
                        // Example with three textures: the (previous, next) pairs are (-1, 1), (0,
                        // 2) and (1, -1).
                        writer.Write((short)(runningCount - 1)); // Previous Record
                        if (runningCount + 1 == Textures.Count)
                            writer.Write((short)-1);    // Next Record
                        else
                            writer.Write((short)(runningCount + 1));
                        runningCount++;
                        writer.Write((short)-1);
                        writer.Write((short)-1);
                        writer.Write((short)-1);
                        writer.Write(runningSize);         // Offset (relative to DataOffset)

                        // The IFF is updated in place, so its Source afterwards describes its
                        // position in the new file.
                        iff.Source.OffsetStart = runningSize + 213536;
                        iff.Source.FilePath = outputPath;

                        // A zero length falls back to the byte count of Data; GetTotalDataSize
                        // applies the same rule, so the header total equals the sum of the chunk
                        // lengths written here.
                        if (iff.Source.Length == 0)
                            iff.Source.Length = iff.Data.Length;

                        writer.Write((int)iff.Source.Length);            // Chunk Length
                        runningSize += (int)iff.Source.Length;
                        writer.Write(iff.Name.ToByteArray(32));
                    }

                    byte[] padding = new byte[52];
                    // Zero-filled 52-byte slots fill the table up to MAX_ITEMS so the texture data
                    // lands at 213536; with 10 textures that is 4086 empty slots.
                    for (int i = 1; i <= (MAX_ITEMS - Textures.Count); i++)
                    {
                        writer.Write(padding);  // Dummy struct space
                    }

                    // Write texture chunk
                    foreach (IFF iff in Textures.Values)
                    {
                        writer.Write(iff.Data);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message ?? "");
            }
            return false;
        }
        private int GetTotalDataSize()
        {
            int runningTotal = 0;
            foreach (IFF iff in this.Textures.Values)
            {
                // A null Source is counted the same as a zero length.
                if (iff.Source == null || iff.Source.Length == 0)
                    runningTotal += iff.Data.Length;
                else
                    runningTotal += (int)iff.Source.Length;
            }
            return runningTotal;
        }
        public Image GetTextureImage(string textureName)
        {
            if (!Contains(textureName))
                return null;

            return Textures[textureName].Image;
        }
        public bool RemoveTexture(string textureName)
        {
            return Textures.Remove(textureName);
        }
        public static byte[] GetBitStream(int howManyOnes, int neededSizeInBytes)
        {
            byte[] bitStream = new byte[neededSizeInBytes];
            int quotient = howManyOnes / 8;

            // Write 255
            for (int q1 = 0; q1 < quotient; ++q1)
            {
                bitStream[q1] = 255;
            }
            int remainder = howManyOnes % 8;
            // A remainder of 0 leaves no partial byte, which for a full stream lies past its end.
            if (remainder == 0)
                return bitStream;
            // The partial byte starts full and is shifted left (8 - remainder) times, keeping the
            // top bits.
            bitStream[quotient] = 255;
            for (int r1 = 0; r1 < (8 - remainder); ++r1)
            {
                bitStream[quotient] <<= 1;
            }

            return bitStream;
        }
        public bool InjectTexture(string textureName, string texturePath)
        {
            IFF iff = new IFF(texturePath, textureName);
            return InjectTexture(textureName, iff);
        }
        public bool InjectTexture(string textureName, IFF iff)
        {
            // An existing entry under the same name is replaced rather than rejected, so this
            // always returns true.
            if (Contains(textureName))
                Textures.Remove(textureName);

            // Aligns the IFF's own Name with its key, since SaveAs writes iff.Name into the
            // record.
            iff.Name = textureName;
            Textures.Add(textureName, iff);
            return true;
        }
        public bool Contains(string textureName)
        {
            return Textures.ContainsKey(textureName);
        }
        public bool Contains(string textureName, byte[] textureData)
        {
            if (!Contains(textureName))
                return false;

            // Compares the stored data with textureData byte for byte.
            if (!Textures[textureName].Data.SequenceEqual(textureData))
                return false;

            return true;
        }
        public void DeleteRemaps()
        {
            // The six fixed file names are looked for in the folder holding the pack file; any
            // that are missing are skipped.
            string texturePackFolder = Directory.GetParent(this.FilePath).FullName;
            
            List<string> hostilePaths = new List<string>();
            hostilePaths.Add(@"remap0.bin");
            hostilePaths.Add(@"remap0m.bin");
            hostilePaths.Add(@"remap1.bin");
            hostilePaths.Add(@"remap1m.bin");
            hostilePaths.Add(@"remap2.bin");
            hostilePaths.Add(@"remap2m.bin");

            foreach (string hostilePath in hostilePaths)
            {
                string wholePath = texturePackFolder + @"\" + hostilePath;
                if (File.Exists(wholePath))
                    File.Delete(wholePath);
            }
        }
    }
}
