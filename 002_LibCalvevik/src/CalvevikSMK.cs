/*
 * Reads the header and frame table of a Smacker (SMK2) video whose bytes start at
 * source.OffsetStart in a file. ParseMetadata fills the size, rate and flag fields from the fixed
 * header. ParseFrameData needs Frames and TreesSize from that step. It seeks past the header and
 * reads the frame sizes, the type bytes, the packed trees and each frame's payload into SMKFrame
 * objects. WriteToFile copies the raw span out to a new file.
 */
using Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace LibCalvevik
{
    /// <summary>
    /// Says where the video's bytes sit: reads seek to OffsetStart, and copies take Length bytes
    /// from there. A whole file uses offset 0 and its full length.
    /// </summary>
    public class SourceFile
    {
        public string FilePath { get; set; }
        public long OffsetStart { get; set; }
        public long OffsetEnd { get; set; }
        public long Length { get; set; }

        public SourceFile()
        {
        }

        public SourceFile(string filePath, long offsetStart, long length)
        {
            this.FilePath = filePath;
            this.OffsetStart = offsetStart;
            this.Length = length;
        }
    }

    public class SMKFrame
    {
        /// <summary>
        /// Bit 0 of the size word marks a keyframe. For example, 0x1235 is a keyframe whose payload
        /// is 0x1234 bytes.
        /// </summary>
        public bool IsKeyFrame => Size.IsBitSet(0);
        public int Size { get; set; }
        /// <summary>
        /// Bit 0 of the type byte marks a palette record, and the bits above it mark audio tracks
        /// in order.
        /// </summary>
        public bool ContainsPaletteRecord => Type.IsBitSet(0);
        public bool ContainsTrack0Audio => Type.IsBitSet(1);
        public bool ContainsTrack1Audio => Type.IsBitSet(2);
        public bool ContainsTrack2Audio => Type.IsBitSet(3);
        public bool ContainsTrack3Audio => Type.IsBitSet(4);
        public bool ContainsTrack4Audio => Type.IsBitSet(5);
        public bool ContainsTrack5Audio => Type.IsBitSet(6);
        public bool ContainsTrack6Audio => Type.IsBitSet(7);
        public bool ContainsTrack7Audio => Type.IsBitSet(8);
        public byte Type { get; set; }
        public byte[] Data { get; set; }
    }

    // https://www.libsdl.org/projects/SMPEG/docs/SMK.html
    // As of SMKv2, the only flag types are 0x01 0x02 0x04
    public class SMK
    {
        private const string SMK2_SIGNATURE = "SMK2";
        /// <summary>
        /// The header is a 4-byte signature followed by 25 Int32 fields, so it is 4 + 25 * 4 = 104
        /// = 0x68 bytes.
        /// </summary>
        private const int SMK2_HEADER_LENGTH = 0x68;

        public int active { get; set; } // 0x01 if this file is open
        public SourceFile source = new SourceFile();
        public Size Resolution;
        public long unknown { get; set; }

        public byte[] Header { get; set; }
        public string Signature { get; set; }
        public int Frames { get; set; }
        public int FrameRate { get; set; }
        /// <summary>
        /// Integer division drops any remainder, so 300 frames at 15 per second gives 20.
        /// </summary>
        public int Seconds => Frames / FrameRate;
        public int Flags { get; set; }
        public int[] AudioSize { get; set; } = new int[7];
        public int TreesSize { get; set; }
        public int MMap_Size { get; set; }
        public int MClr_Size { get; set; }
        public int Full_Size { get; set; }
        public int Type_Size { get; set; }
        public int[] AudioRate { get; set; } = new int[7];
        public int Dummy { get; set; } // Pad

        public int[] FrameSizes { get; set; }
        public byte[] FrameTypes { get; set; }
        public byte[] Trees_Data { get; set; }
        public byte[] MMap_Data { get; set; }
        public byte[] MClr_Data { get; set; }
        public byte[] Full_Data { get; set; }
        public byte[] Type_Data { get; set; }
        public List<SMKFrame> VideoFrames { get; set; } = new List<SMKFrame>();

        public bool ContainsRingFrame => Flags.IsBitSet(0);
        public bool IsYInterlaced => Flags.IsBitSet(1);
        public bool IsYDoubled => Flags.IsBitSet(2);

        /// <summary>
        /// Each read calls the decoder again with the path and start offset, because the result
        /// isn't cached.
        /// </summary>
        public Bitmap Thumbnail => SMACKDec.GetSMKThumbnail(source.FilePath, source.OffsetStart);

        /// <summary>
        /// Treats the whole file as one video and parses its header immediately, so the file must
        /// already exist.
        /// </summary>
        public SMK(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            this.source = new SourceFile(filePath, 0, fileInfo.Length);
            this.active = 1;
            ParseMetadata();
        }

        /// <summary>
        /// Leaves source empty, so the caller must fill it before any parse or copy.
        /// </summary>
        public SMK() { }

        public void ParseMetadata()
        {
            using (BinaryReader reader = new BinaryReader(File.Open(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                ParseMetadata(reader);
            }
        }

        /// <summary>
        /// If the first four bytes aren't the signature, this closes the reader and returns false,
        /// and the other fields keep their old values.
        /// </summary>
        public bool ParseMetadata(BinaryReader reader)
        {
            reader.BaseStream.Seek(source.OffsetStart, SeekOrigin.Begin);
            this.Signature = reader.ReadASCIIBytes(SMK2_SIGNATURE.Length);
            if (Signature != SMK2_SIGNATURE)
            {
                reader.Close();
                return false;
            }

            Resolution.Width = reader.ReadInt32();
            Resolution.Height = reader.ReadInt32();
            Frames = reader.ReadInt32();
            FrameRate = reader.ReadInt32();
            // A frame time of 66 ms becomes 1000 / 66 = 15 frames per second, and -6667 becomes
            // 100000 / 6667 = 14.
            if (FrameRate > 0)
            {
                // SMK standard gives us the frametime in milliseconds; we'll convert it
                FrameRate = 1000 / FrameRate;
            }
            else if (FrameRate < 0)
            {
                // Negative values are given in units of 10 microseconds
                FrameRate = 100000 / -FrameRate;
            }
            else
            {
                // A frame time of zero falls back to 10 frames per second.
                FrameRate = 10;
            }

            Flags = reader.ReadInt32();
            for (int i = 0; i < 7; i++) { AudioSize[i] = reader.ReadInt32(); }
            TreesSize = reader.ReadInt32();
            MMap_Size = reader.ReadInt32();
            MClr_Size = reader.ReadInt32();
            Full_Size = reader.ReadInt32();
            Type_Size = reader.ReadInt32();
            for (int i = 0; i < 7; i++) { AudioRate[i] = reader.ReadInt32(); }
            Dummy = reader.ReadInt32();

            return true;
        }

        public void ParseFrameData(BinaryReader reader)
        {
            // Seeks from OffsetStart, so the reader's current position doesn't matter.
            reader.BaseStream.Seek(source.OffsetStart + SMK2_HEADER_LENGTH, SeekOrigin.Begin);
            if (Frames < 0)
            {
                throw new InvalidDataException("Smacker: invalid frame count");
            }
            // Each frame takes a 4-byte size and a 1-byte type, so 100 frames need 500 bytes. The
            // long cast keeps a large count from overflowing int.
            if (RemainingBytes(reader) < (long)Frames * 5)
            {
                throw new EndOfStreamException("Smacker: frame table exceeds file length");
            }
            this.FrameSizes = new int[Frames];
            for (int i = 0; i < Frames; i++)
            {
                FrameSizes[i] = reader.ReadInt32();
            }
            this.FrameTypes = new byte[Frames];
            for (int i = 0; i < Frames; i++)
            {
                FrameTypes[i] = reader.ReadByte();
            }
            // The four trees are stored packed together in TreesSize bytes; the MMap, MClr, Full
            // and Type sizes are their unpacked sizes.
            Trees_Data = ReadAvailableBytes(reader, TreesSize);

            // New frames are appended to VideoFrames, so a second call adds another full set.
            for (int i = 0; i < Frames; i++)
            {
                SMKFrame frame = new SMKFrame()
                {
                    Size = FrameSizes[i],
                    Type = FrameTypes[i],
                };
                // The two low bits of a size are flags (keyframe and one more), not length.
                frame.Data = ReadAvailableBytes(reader, frame.Size & ~3);
                VideoFrames.Add(frame);
            }
        }

        private static long RemainingBytes(BinaryReader reader)
        {
            // The result is clamped at 0, so a position past the end gives a count of 0 rather
            // than a negative one.
            return Math.Max(0L, reader.BaseStream.Length - reader.BaseStream.Position);
        }

        private static byte[] ReadAvailableBytes(BinaryReader reader, int count)
        {
            // A negative count goes straight to ReadBytes, which throws. Otherwise the count is
            // capped at what remains, so asking for 1000 bytes with 300 left reads 300.
            if (count < 0)
            {
                return reader.ReadBytes(count);
            }
            return reader.ReadBytes((int)Math.Min(count, RemainingBytes(reader)));
        }

        public void WriteToFile(string outputPath)
        {
            // The output file is created or truncated.
            using (BinaryReader reader = new BinaryReader(File.Open(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                using (BinaryWriter writer = new BinaryWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    reader.BaseStream.Seek(source.OffsetStart, SeekOrigin.Begin);
                    // Writes only the video's own span, not the whole containing file.
                    writer.Write(reader.ReadBytes((int)source.Length));
                }
            }
        }
    }
}
