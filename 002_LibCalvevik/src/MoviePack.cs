/*
 * Reads and writes a DIVI movie pack. The pack is a 12-byte header (signature, clip count, data
 * offset), a 64-slot table of 12-byte entries, then clip data starting at byte 780. Parse keeps
 * only active entries as SMK clips, each pointing into its source file by start offset and length.
 * Insert appends clips from separate files, and SaveAs copies every clip's bytes into a new pack
 * and then points each clip at that pack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Extensions;

namespace LibCalvevik
{
    public class MoviePack
    {
        const string PAK_SIGNATURE = "DIVI";
        public string Path { get; set; }
        public int Items { get; set; }
        public List<SMK> Clips { get; } = new List<SMK>();
        public long DataOffset { get; set; }

        public MoviePack() { }
        public MoviePack(string filePath)
        {
            Path = filePath;
            Parse();
        }

        /// <summary>
        /// Returns false on a wrong signature or a logged exception; the constructor ignores the
        /// result.
        /// </summary>
        public bool Parse()
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.Open(Path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    var header = reader.ReadASCIIBytes(PAK_SIGNATURE.Length);
                    if (header != PAK_SIGNATURE)
                    {
                        reader.Close();
                        return false;
                    }
                    Items = reader.ReadInt32();
                    DataOffset = reader.ReadUInt32();
                    for (int i = 1; i <= Items; i++)
                    {
                        SMK item = ParseMovieItem(reader);
                        if (item.active == 1)
                        {
                            Clips.Add(item);
                        }
                    }
                    // Items counts the clips, as SaveAs writes them.
                    Items = Clips.Count;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
            }
            return false;
        }

        private SMK ParseMovieItem(BinaryReader reader)
        {
            // Each table entry is 12 bytes: active, start, then a further value. The end offset
            // comes from the next entry's start: skip that entry's active field, read its start,
            // then seek back 8 to the next entry. For an entry at 12, bytes 28 to 31 give the end
            // and the reader returns to 24. A zero there means no following clip, so the end
            // becomes the file length.
            SMK clip = new SMK { active = reader.ReadInt32() };
            clip.source.FilePath = Path;
            clip.source.OffsetStart = reader.ReadUInt32();
            clip.unknown = reader.ReadUInt32();
            reader.BaseStream.Seek(0x4, SeekOrigin.Current);
            clip.source.OffsetEnd = reader.ReadUInt32();
            if (clip.source.OffsetEnd == 0) { clip.source.OffsetEnd = reader.BaseStream.Length; }
            reader.BaseStream.Seek(-8, SeekOrigin.Current);
            if (clip.active == 1)
            {
                var oldPosition = reader.BaseStream.Position;
                // ParseMetadata reads from the current position, and restoring the position keeps
                // the table walk in step.
                clip.ParseMetadata(reader);
                reader.BaseStream.Seek(oldPosition, SeekOrigin.Begin);
                // Length is set only for active clips; Parse discards inactive ones.
                clip.source.Length = clip.source.OffsetEnd - clip.source.OffsetStart;
            }
            return clip;
        }

        /// <summary>
        /// The 780 written below equals the 12-byte header plus 64 entries of 12 bytes.
        /// </summary>
        public bool SaveAs(string outputPath)
        {
            try
            {
                // Written beside the output first, since the clips may be read from the output file.
                using (BinaryWriter writer = new BinaryWriter(File.Open(outputPath + FileExtensions.TMP, FileMode.Create, FileAccess.Write)))
                {
                    // header
                    writer.Write(PAK_SIGNATURE.ToArray());
                    // num items
                    writer.Write(Items);
                    // data offset
                    writer.Write(780);
                    // With clips of 1000 and 2000 bytes the entries hold 780 and 1780, and the
                    // file ends at 3780.
                    var clipOffset = 780;
                    for (int i = 1; i <= 64; i++)
                    {
                        if (i <= Items)
                        {
                            writer.Write(1);
                            writer.Write(clipOffset);
                            // The third field is written as fixed values, one for the first clip
                            // and another for the rest, and is not taken from the clip.
                            if (i == 1) { writer.Write(1040384); } else { writer.Write(2088960); }
                            clipOffset = (int)(clipOffset + Clips[i - 1].source.Length);
                        }
                        else
                        {
                            // Unused slots stay all zero, which Parse reads as inactive and, for
                            // the slot after the last clip, as a zero end offset meaning end of
                            // file.
                            writer.Write(0);
                            writer.Write(0);
                            writer.Write(0);
                        }
                    }
                    // Clip data is copied in Clips order to match the offsets above, and each clip
                    // is read whole into memory.
                    foreach (SMK clip in Clips)
                    {
                        using (BinaryReader reader = new BinaryReader(File.Open(clip.source.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                        {
                            reader.BaseStream.Seek(clip.source.OffsetStart, SeekOrigin.Begin);
                            writer.Write(reader.ReadBytes((int)clip.source.Length));
                        }
                    }
                }
                File.Copy(outputPath + FileExtensions.TMP, outputPath, true);
                File.Delete(outputPath + FileExtensions.TMP);
                // The clips now come from the saved pack, in the order written above.
                long offset = 780;
                foreach (SMK clip in Clips)
                {
                    // Rebinding the sources lets a later SaveAs read from the saved pack rather
                    // than the old files.
                    clip.source = new SourceFile(outputPath, offset, clip.source.Length);
                    offset += clip.source.Length;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Message(System.Reflection.MethodBase.GetCurrentMethod(), ex.Message);
            }
            return false;
        }

        public SMK Insert(string smkPath)
        {
            // Items rises together with Clips so the header count SaveAs writes still matches.
            SMK clip = new SMK(smkPath);
            Items++;
            Clips.Add(clip);
            return clip;
        }
    }
}
