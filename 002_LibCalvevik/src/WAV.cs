using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Extensions;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace LibCalvevik
{
    public class WAV
    {
        /// <summary>
        /// The canonical RIFF/WAVE header with a fmt chunk of 16 bytes directly followed by the
        /// data chunk; other layouts leave the fields below wrong.
        /// </summary>
        private const int WAV_HEADER_SIZE = 44;
        public string FilePath { get; set; }
        public string Name { get { return new FileInfo(FilePath).Name; } }

        public byte[] HeaderData { get; set; } = null;

        public short Format { get; set; }

        /// <summary>
        /// Number of channels (1 for mono, 2 for stereo)
        /// </summary>
        public short Channels { get; set; }

        /// <summary>
        /// The sample rate, probably 8 kHz/11 kHz/22 kHz/44.1 kHz.
        /// </summary>
        public int SampleRate { get; set; }

        /// <summary>
        /// Bits per sample (8, 16, ...)
        /// </summary>
        public short BitsPerSample { get; set; }

        /// <summary>
        /// Reads all of the bytes in and parses them
        /// </summary>
        /// <param name="filePath"></param>
        public WAV(string filePath)
        {
            using (BinaryReader reader = new BinaryReader(File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                FilePath = filePath;
                // A file shorter than 44 bytes returns fewer bytes, and Parse then leaves every
                // field at its default.
                HeaderData = reader.ReadBytes(WAV_HEADER_SIZE);
            }

            Parse();
        }

        public void Parse()
        {
            if (HeaderData == null)
                return;

            if (HeaderData.Length != WAV_HEADER_SIZE)
                return;

            using (BinaryReader hdr = new BinaryReader(new MemoryStream(HeaderData)))
            {
                hdr.ReadBytes(4); //signature
                hdr.ReadBytes(4); //fileLength

                hdr.ReadBytes(4); //format

                hdr.ReadBytes(4); //subchunk1
                hdr.ReadBytes(4); //subchunk1size

                // Header fields are little-endian, so the low byte comes first.
                Format = (short)(hdr.ReadByte() + (hdr.ReadByte() << 8));
                Channels = (short)(hdr.ReadByte() + (hdr.ReadByte() << 8));
                SampleRate = hdr.ReadByte() + (hdr.ReadByte() << 8) + (hdr.ReadByte() << 16) + (hdr.ReadByte() << 24);

                //byteRate
                hdr.ReadByte();
                hdr.ReadByte();
                hdr.ReadByte();
                hdr.ReadByte();

                //blockAlign
                hdr.ReadByte();
                hdr.ReadByte();

                BitsPerSample = (short)(hdr.ReadByte() + (hdr.ReadByte() << 8));

                hdr.ReadBytes(4); //subchunk2
                hdr.ReadBytes(4); //subchunk2size
            }
        }
        /// <summary>
        /// Checks whether this WAV is in a supported format
        /// </summary>
        /// <returns>
        /// True for a 1-channel PCM (format 1) signal sampled at up to 44.1 kHz with at most 16 bits per sample
        /// </returns>
        public bool IsSupported()
        {
            // Fields left at zero by a short header fail the Format check, so such a file counts
            // as unsupported.
            if (Format == 1 && Channels == 1 && SampleRate <= 44100 && BitsPerSample <= 16)
                return true;

            return false;
        }
    }
}
