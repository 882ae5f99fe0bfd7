using System.IO;
using System.Linq;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// The file encryption of the game's config (.tbl, .lgf, .car, ...) and hiscore (.mhi) files,
    /// in this project's own format: a 4-byte header, three signature bytes and a key byte made
    /// from the file name, then the data XORed with a key stream that starts at the key byte.
    /// Plain files are ASCII text or 560-byte hiscore tables, so the signature's first byte, which
    /// is not ASCII, tells the two apart.
    /// </summary>
    public static class TBL
    {
        private const int HEADER_LENGTH = 4;
        private static readonly byte[] SIGNATURE = { 0x8F, (byte)'T', (byte)'B' };

        public static bool IsEncrypted(string path)
        {
            return File.Exists(path) && IsEncrypted(File.ReadAllBytes(path));
        }

        private static bool IsEncrypted(byte[] data)
        {
            return data.Length >= HEADER_LENGTH && data.Take(SIGNATURE.Length).SequenceEqual(SIGNATURE);
        }

        /// <summary>
        /// The key byte of a file name, ignoring case and folders.
        /// </summary>
        private static byte KeyOf(string fileName)
        {
            return (byte)Path.GetFileName(fileName).ToLower().AsciiSum();
        }

        /// <summary>
        /// XOR with a key stream is its own inverse, so this both encrypts and decrypts.
        /// </summary>
        private static byte[] Apply(byte[] data, int offset, byte key)
        {
            byte[] output = new byte[data.Length - offset];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = (byte)(data[offset + i] ^ key);
                key = (byte)(key * 13 + 7);
            }
            return output;
        }

        public static byte[] EncryptTBL(byte[] data, string fileName)
        {
            byte key = KeyOf(fileName);
            return SIGNATURE.Concat(new[] { key }).Concat(Apply(data, 0, key)).ToArray();
        }

        /// <summary>
        /// Decrypts with the key of the file's own name, so a renamed file does not read back.
        /// A plain file is returned as it is.
        /// </summary>
        public static byte[] DecryptTBLFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            return IsEncrypted(data) ? Apply(data, HEADER_LENGTH, KeyOf(path)) : data;
        }

        /// <summary>
        /// Decrypts with the key byte stored in the header, whatever the file is called now.
        /// </summary>
        public static string DecryptGeneric(byte[] data)
        {
            return (IsEncrypted(data) ? Apply(data, HEADER_LENGTH, data[HEADER_LENGTH - 1]) : data).ToASCIIString();
        }

        /// <summary>
        /// A hiscore table: 564 bytes encrypted, 560 plain. Returns the records from offset 0.
        /// </summary>
        public static byte[] DecryptMHI(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            return IsEncrypted(data) ? Apply(data, HEADER_LENGTH, data[HEADER_LENGTH - 1]) : data;
        }

        /// <summary>
        /// The file at path need not exist yet; only its name makes the key.
        /// </summary>
        public static byte[] EncryptMHI(byte[] data, string path)
        {
            return EncryptTBL(data, path);
        }
    }
}
