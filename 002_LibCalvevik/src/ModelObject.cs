/*
 * Reads a model file as a 4-byte preamble followed by seven 12-byte chunk descriptors, each
 * holding an item count, a byte length and an absolute offset. For each descriptor it loads the
 * chunk's bytes from that offset and returns to the table before reading the next. Chunk 0 is
 * labelled Vertices, chunk 6 Textures and the rest Unknown, and the Textures chunk is also split
 * into a list of names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LibCalvevik
{
    /// <summary>
    /// One descriptor plus its bytes; NumItems is stored but does not size Data.
    /// </summary>
    public class DataChunk
    {
        public string Name;
        public int NumItems;
        public int Length;
        public int Offset;
        public byte[] Data;
    }
    public class ModelObject
    {
        public string FilePath { get; set; }
        public List<DataChunk> Chunks = new List<DataChunk>();
        public List<string> Textures = new List<string>();

        public ModelObject() { }
        public ModelObject(string filePath)
        {
            FilePath = filePath;
            Parse();
        }

        public void Parse()
        {
            // FileShare.ReadWrite lets the file open while another process holds it for writing.
            using (BinaryReader reader = new BinaryReader(File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.ReadBytes(4);
                for (int i = 0; i < 7; i++)
                {
                    DataChunk chunk = new DataChunk();
                    chunk.NumItems = reader.ReadInt32();
                    chunk.Length = reader.ReadInt32();
                    chunk.Offset = reader.ReadInt32();
                    chunk.Name = "Unknown";
                    if (i == 0) { chunk.Name = "Vertices"; }
                    if (i == 6) { chunk.Name = "Textures"; }
                    var nextDescriptorPosition = reader.BaseStream.Position;
                    reader.BaseStream.Seek(chunk.Offset, SeekOrigin.Begin);
                    chunk.Data = reader.ReadBytes(chunk.Length);
                    if (i == 6)
                    {
                        string textureNames = System.Text.Encoding.Default.GetString(chunk.Data);
                        // Names are NUL-terminated, so "a\0b\0" splits into a, b and an empty
                        // piece, which RemoveAt drops.
                        Textures = textureNames.Split('\0').ToList();
                        Textures.RemoveAt(Textures.Count - 1);
                    }
                    reader.BaseStream.Seek(nextDescriptorPosition, SeekOrigin.Begin);
                    Chunks.Add(chunk);
                }
            }
        }
    }
}
