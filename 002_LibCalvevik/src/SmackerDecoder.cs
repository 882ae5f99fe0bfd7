/*
 * Decodes frames of a Smacker video into 32-bit bitmaps. The constructor reads the header, the
 * per-frame size and flag tables and the four packed code trees, then remembers where frame data
 * starts. GetBitmapFrame replays every frame from the first up to the one asked for, because each
 * frame changes a palette and pixel buffer that carry over to the next, so frame n costs n+1 frame
 * decodes; audio data is stepped over. SMACKDec wraps this to take one thumbnail frame and close
 * the file.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LibCalvevik {

    /// <summary>
    /// Keeps the file open from construction until Dispose; every GetBitmapFrame call moves the
    /// shared reader and overwrites _palette and _pixels.
    /// </summary>
    public sealed class SmackerDecoder : IDisposable
    {
        readonly BinaryReader _br;
        readonly bool _isV4;
        public int Width { get; }
        public int Height { get; }
        public int FrameCount { get; }
        /// <summary>
        /// The two low bits of each entry are not part of the byte count and are masked off before
        /// use.
        /// </summary>
        readonly uint[] _frameSizes;
        /// <summary>
        /// Bit 0 marks a palette chunk at the start of the frame; bits 1 to 7 each mark one audio
        /// track chunk.
        /// </summary>
        readonly byte[] _frameFlags;
        /// <summary>
        /// 256 RGB triplets, looked up at pixel value times 3.
        /// </summary>
        readonly byte[] _palette = new byte[3 * 256];
        /// <summary>
        /// One palette index per pixel, row by row, Width * Height bytes.
        /// </summary>
        readonly byte[] _pixels;
        /// <summary>
        /// Holds i for each of the seven tracks with a nonzero rate, else -1.
        /// </summary>
        readonly int[] _audioIndexes = new int[7];
        /// <summary>
        /// Stream position just past the tree data, where frame 0 begins.
        /// </summary>
        readonly long _dataOffset;
        /// <summary>
        /// The type tree drives block headers, mclr and mmap feed two-colour blocks, full feeds
        /// full blocks.
        /// </summary>
        readonly BigTree _mmapTree, _mclrTree, _fullTree, _typeTree;
        /// <summary>
        /// The offset lets the video sit inside a larger file; a bad header throws
        /// InvalidDataException.
        /// </summary>
        public SmackerDecoder(string path, long offset = 0)
        {
            _br = new BinaryReader(File.OpenRead(path));
            _br.BaseStream.Seek(offset, SeekOrigin.Begin);

            uint magic = _br.ReadUInt32();
            // Two magic values are accepted; the second sets _isV4, which enables the extra colour
            // modes of full blocks.
            if (magic != 0x324B4D53U && magic != 0x344B4D53U) throw new InvalidDataException("Not a Smacker file");
            _isV4 = magic == 0x344B4D53U;
            Width = (int)_br.ReadUInt32();
            Height = (int)_br.ReadUInt32();
            long frameCount = _br.ReadUInt32();
            _br.ReadInt32(); 
            uint flags = _br.ReadUInt32();
            // With flag bit 0 set one extra frame is counted, so a stored count of 100 gives
            // FrameCount 101.
            if ((flags & 1) != 0) frameCount++;
            // The product is taken as long so the pixel buffer size cannot overflow int; 65536 x
            // 65536 is rejected.
            if (Width <= 0 || Height <= 0 || (long)Width * Height > int.MaxValue)
                throw new InvalidDataException("Smacker: invalid frame dimensions");
            _br.BaseStream.Seek(28, SeekOrigin.Current);

            uint treeSize = _br.ReadUInt32();
            _pixels = new byte[Width * Height];

            var bigSizes = _br.ReadBytes(16);
            int mmapSize = BitConverter.ToInt32(bigSizes, 0);
            int mclrSize = BitConverter.ToInt32(bigSizes, 4);
            int fullSize = BitConverter.ToInt32(bigSizes, 8);
            int typeSize = BitConverter.ToInt32(bigSizes, 12);
            if (mmapSize < 0 || mclrSize < 0 || fullSize < 0 || typeSize < 0)
                throw new InvalidDataException("Smacker: invalid tree size");

            // Seven track entries of 4 bytes; the rate is the first three bytes read
            // little-endian.
            for (int i = 0; i < 7; i++) {
                uint audioRate = _br.ReadByte();
                audioRate += (uint)_br.ReadByte() << 8;
                audioRate += (uint)_br.ReadByte() << 16;
                _br.ReadByte(); // ignored
                _audioIndexes[i] = audioRate > 0 ? i : -1;
            }

            _br.BaseStream.Seek(4, SeekOrigin.Current); 

            long remaining = _br.BaseStream.Length - _br.BaseStream.Position;
            // Each frame needs 5 table bytes (4 for size, 1 for flags), so 10 frames need at least
            // 50 bytes left; this rejects impossible counts before the arrays are allocated.
            if (frameCount > int.MaxValue || frameCount * 5 > remaining)
                throw new InvalidDataException("Smacker: invalid frame count");
            FrameCount = (int)frameCount;

            _frameSizes = new uint[FrameCount];
            _frameFlags = new byte[FrameCount];

            // All sizes come before all flags in the file, so these two loops cannot be merged.
            for (int i = 0; i < FrameCount; i++) {
                _frameSizes[i] = _br.ReadUInt32();
            }
            for (int i = 0; i < FrameCount; i++) {
                _frameFlags[i] = _br.ReadByte();
            }

            // Checked before the cast to int so ReadBytes gets a length the stream can supply.
            if (treeSize > _br.BaseStream.Length - _br.BaseStream.Position)
                throw new InvalidDataException("Smacker: invalid tree data size");
            var rawTreeData = _br.ReadBytes((int)treeSize);

            _mmapTree = new BigTree(mmapSize);
            _mclrTree = new BigTree(mclrSize);
            _fullTree = new BigTree(fullSize);
            _typeTree = new BigTree(typeSize);

            // Tree sizes must be passed in the same order they were read from the header.
            DecodeHeaderTrees(rawTreeData, mmapSize, mclrSize, fullSize, typeSize);

            _dataOffset = _br.BaseStream.Position;
        }

        /// <summary>
        /// Returns a new Bitmap the caller owns; every call restarts at frame 0, so the result does
        /// not depend on earlier calls.
        /// </summary>
        public Bitmap GetBitmapFrame(int frameIndex)
        {
            if (frameIndex < 0 || frameIndex >= FrameCount) throw new ArgumentOutOfRangeException(nameof(frameIndex));

            // Rewinding and clearing both buffers is what makes replaying from frame 0 give the
            // same result each time.
            _br.BaseStream.Seek(_dataOffset, SeekOrigin.Begin);
            Array.Clear(_palette, 0, _palette.Length);
            Array.Clear(_pixels, 0, _pixels.Length);

            for (int f = 0; f <= frameIndex; f++) {
                // For example an entry of 0x1003 yields 0x1000 bytes for this frame.
                uint chunkSize = _frameSizes[f] & 0xFFFFFFFC;
                long frameStart = _br.BaseStream.Position;
                // The stream is put back at frameEnd after each frame, so whatever the palette and
                // video parsing consume, the next frame starts at the right place.
                long frameEnd = frameStart + chunkSize;

                // Read palette
                byte flags = _frameFlags[f];
                if ((flags & 0x01) != 0) {
                    // The first byte counts 4-byte units and the chunk includes that byte, so the
                    // decrement makes palStart + palLen the chunk end; a byte of 3 gives 12 bytes,
                    // 11 after the length byte.
                    int palLen = _br.ReadByte() * 4;
                    chunkSize -= (uint)palLen;
                    palLen--;

                    long palStart = _br.BaseStream.Position;
                    // Copy entries read from the previous frame's palette while _palette is being
                    // rewritten, so they need this snapshot.
                    byte[] oldPal = (byte[])_palette.Clone();
                    int palCount = 0;
                    int palOff = 0;

                    while (palCount < 256 && _br.BaseStream.Position < palStart + palLen) {
                        byte s = _br.ReadByte();
                        // High bit set: keep (s & 0x7F) + 1 entries from the previous frame, so
                        // 0x85 leaves 6 entries unchanged.
                        if ((s & 0x80) != 0) {
                            int count = (s & 0x7F) + 1;
                            palCount += count;
                            palOff += count * 3;
                        } else if ((s & 0x40) != 0) {
                            byte oldOff = _br.ReadByte();
                            int count = (s & 0x3F) + 1;
                            int oldIdx = oldOff * 3;
                            while (count-- > 0 && palCount < 256) {
                                _palette[palOff++] = oldPal[oldIdx++];
                                _palette[palOff++] = oldPal[oldIdx++];
                                _palette[palOff++] = oldPal[oldIdx++];
                                palCount++;
                            }
                        } else {
                            // Otherwise three 6-bit values, each mapped through SmkPal.Table to a
                            // colour component.
                            _palette[palOff++] = SmkPal.Table[s & 0x3F];
                            _palette[palOff++] = SmkPal.Table[_br.ReadByte() & 0x3F];
                            _palette[palOff++] = SmkPal.Table[_br.ReadByte() & 0x3F];
                            palCount++;
                        }
                    }
                    // Jumps to the chunk end however many bytes the entries used.
                    _br.BaseStream.Seek(palStart + palLen, SeekOrigin.Begin);
                }

                // Skip audio
                int audioBits = flags >> 1;
                // Each present track starts with a 4-byte length that counts itself, hence the
                // skip of audioLen - 4.
                for (int i = 0; i < 7; i++) {
                    if ((audioBits & (1 << i)) != 0) {
                        uint audioLen = _br.ReadUInt32();
                        chunkSize -= audioLen;
                        _br.BaseStream.Seek(audioLen - 4, SeekOrigin.Current);
                    }
                }

                // Video chunk
                if (chunkSize > 0) {
                    byte[] videoBuf = _br.ReadBytes((int)chunkSize);
                    DecodeVideoFrame(videoBuf, videoBuf.Length);
                }

                _br.BaseStream.Seek(frameEnd, SeekOrigin.Begin);
            }

            // Convert indexed palette to BGRA
            var colors = new int[Width * Height];
            for (int i = 0; i < _pixels.Length; i++) {
                byte p = _pixels[i];
                int r = _palette[p * 3], g = _palette[p * 3 + 1], b = _palette[p * 3 + 2];
                // Alpha is forced opaque; palette triplet (255, 0, 0) becomes 0xFFFF0000.
                colors[i] = unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
            }

            var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, Width, Height);
            var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try {
                // One contiguous copy works because a 32bpp row is always Width * 4 bytes, a
                // multiple of 4, so the stride has no padding.
                Marshal.Copy(colors, 0, data.Scan0, colors.Length);
            } finally {
                // In finally so the bitmap is unlocked even if the copy throws.
                bmp.UnlockBits(data);
            }
            return bmp;
        }

        /// <summary>
        /// All four trees come from one continuous bit stream, so their order here must match the
        /// file.
        /// </summary>
        void DecodeHeaderTrees(byte[] bits, int mmapSize, int mclrSize, int fullSize, int typeSize)
        {
            var br = new BitReader(bits, 0, bits.Length);
            DecodeOneBigTree(br, _mmapTree, mmapSize, "mmap");
            DecodeOneBigTree(br, _mclrTree, mclrSize, "mclr");
            DecodeOneBigTree(br, _fullTree, fullSize, "full");
            DecodeOneBigTree(br, _typeTree, typeSize, "type");
        }

        /// <summary>
        /// A tree is present only if its first bit is 1; it then carries optional low and high
        /// sub-trees and three 16-bit values, all passed to BigTree.Decode.
        /// </summary>
        static void DecodeOneBigTree(BitReader br, BigTree tree, int size, string name)
        {
            // A tree left out of the file stays as built, giving 0 for every code.
            if (br.ReadBool() == 0)
                return;

            var loTree = new SmkTree();
            var hiTree = new SmkTree();
            if (br.ReadBool() == 1) {
                loTree.Decode(br);
                // The bit after a present sub-tree is read and discarded to stay aligned.
                br.ReadBool();
            } else {
                loTree.SetAbsent();
            }
            if (br.ReadBool() == 1) {
                hiTree.Decode(br);
                br.ReadBool();
            } else {
                hiTree.SetAbsent();
            }

            int loOff = br.ReadBits(16);
            int hiOff = br.ReadBits(16);
            int lastOff = br.ReadBits(16);
            tree.Decode(br, loTree, hiTree, new[] { loOff, hiOff, lastOff });
        }

        void DecodeVideoFrame(byte[] data, int length)
        {
            var br = new BitReader(data, 0, length);
            // Each tree's ResetLast runs at the start of every frame, before any code is read.
            _mmapTree.ResetLast();
            _mclrTree.ResetLast();
            _fullTree.ResetLast();
            _typeTree.ResetLast();

            // The frame is split into 4x4 blocks in row order; any width or height remainder below
            // 4 is never written, so 322 pixels wide gives 80 block columns.
            int blocksW = Width >> 2;
            int blocksH = Height >> 2;
            int totalBlocks = blocksW * blocksH;
            int block = 0;

            while (block < totalBlocks) {
                // The low 2 bits pick the block kind, bits 2 to 7 index BlockRuns.Table for the
                // run length, bits 8 and up give a solid colour; 0x0507 is solid, run index 1,
                // colour 5.
                int type = _typeTree.GetCode(br);
                int runLen = BlockRuns.Table[(type >> 2) & 0x3F];
                int btype = type & 3;

                switch (btype) {
                    // mclr gives the two colours (c1 high byte, c0 low byte); mmap gives 16 mask
                    // bits, 4 per row, lowest bit first, a set bit choosing c1.
                    case 0: // dualcolour
                        // The block bound ends any run that would pass the last block.
                        while (runLen-- > 0 && block < totalBlocks) {
                            int col = _mclrTree.GetCode(br);
                            int map = _mmapTree.GetCode(br);
                            int c1 = col >> 8, c0 = col & 0xFF;
                            int bx = (block % blocksW) * 4, by = (block / blocksW) * 4;
                            for (int row = 0; row < 4; row++) {
                                int off = (by + row) * Width + bx;
                                _pixels[off + 0] = (byte)((map & 1) != 0 ? c1 : c0);
                                _pixels[off + 1] = (byte)((map & 2) != 0 ? c1 : c0);
                                _pixels[off + 2] = (byte)((map & 4) != 0 ? c1 : c0);
                                _pixels[off + 3] = (byte)((map & 8) != 0 ? c1 : c0);
                                map >>= 4;
                            }
                            block++;
                        }
                        break;
                    case 1: { // Full
                        int colorType = 0;
                        // Only v4 files read these bits: 1 selects mode 1, 01 selects mode 2, 00
                        // keeps mode 0.
                        if (_isV4) {
                            if (br.ReadBool() == 1) colorType = 1;
                            else if (br.ReadBool() == 1) colorType = 2;
                        }
                        while (runLen-- > 0 && block < totalBlocks) {
                            int bx = (block % blocksW) * 4, by = (block / blocksW) * 4;
                            switch (colorType) {
                                case 0:
                                    for (int y = 0; y < 4; y++) {
                                        int row = (by + y) * Width + bx;
                                        // Each code holds two pixels, low byte first; c1 is read
                                        // first but fills the right half of the row.
                                        int c1 = _fullTree.GetCode(br);
                                        int c0 = _fullTree.GetCode(br);
                                        _pixels[row + 0] = (byte)(c0 & 0xFF);
                                        _pixels[row + 1] = (byte)((c0 >> 8) & 0xFF);
                                        _pixels[row + 2] = (byte)(c1 & 0xFF);
                                        _pixels[row + 3] = (byte)((c1 >> 8) & 0xFF);
                                    }
                                    break;
                                case 1: {
                                        // Each code covers a 4 x 2 area: its low byte fills the
                                        // left 2 x 2, its high byte the right 2 x 2; a second code
                                        // covers the lower two rows.
                                        int c = _fullTree.GetCode(br);
                                        byte b0 = (byte)(c & 0xFF), b1 = (byte)((c >> 8) & 0xFF);
                                        for (int y = 0; y < 2; y++) {
                                            for (int x = 0; x < 2; x++) {
                                                int off = (by + y * 2 + x) * Width + bx;
                                                _pixels[off + 0] = _pixels[off + 1] = b0;
                                                _pixels[off + 2] = _pixels[off + 3] = b1;
                                            }
                                            if (y == 0) {
                                                c = _fullTree.GetCode(br);
                                                b0 = (byte)(c & 0xFF);
                                                b1 = (byte)((c >> 8) & 0xFF);
                                            }
                                        }
                                        break;
                                    }
                                case 2:
                                    // Each pair of codes makes one 4-pixel row that is written to
                                    // two rows in a row.
                                    for (int y = 0; y < 2; y++) {
                                        int c1 = _fullTree.GetCode(br);
                                        int c0 = _fullTree.GetCode(br);
                                        for (int x = 0; x < 2; x++) {
                                            int off = (by + y * 2 + x) * Width + bx;
                                            _pixels[off + 0] = (byte)(c0 & 0xFF);
                                            _pixels[off + 1] = (byte)((c0 >> 8) & 0xFF);
                                            _pixels[off + 2] = (byte)(c1 & 0xFF);
                                            _pixels[off + 3] = (byte)((c1 >> 8) & 0xFF);
                                        }
                                    }
                                    break;
                            }
                            block++;
                        }
                        break;
                    }
                    // Skipped blocks keep the pixels left by earlier frames.
                    case 2: // Skip
                        while (runLen-- > 0 && block < totalBlocks) block++;
                        break;
                    case 3: // Solid
                        // Only the low byte of the colour is kept when it is written.
                        int color = type >> 8;
                        while (runLen-- > 0 && block < totalBlocks) {
                            int bx = (block % blocksW) * 4, by = (block / blocksW) * 4;
                            for (int row = 0; row < 4; row++) {
                                int off = (by + row) * Width + bx;
                                _pixels[off + 0] = _pixels[off + 1] = _pixels[off + 2] = _pixels[off + 3] = (byte)color;
                            }
                            block++;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Closes the reader and the file stream it opened.
        /// </summary>
        public void Dispose() => _br.Dispose();
    }

    public static class SMACKDec {
        /// <summary>
        /// Takes frame 74, or the last frame if there are fewer, so a 30-frame video gives frame
        /// 29; with no frames the index is -1 and GetBitmapFrame throws. The decoder is disposed,
        /// the bitmap belongs to the caller.
        /// </summary>
        public static Bitmap GetSMKThumbnail(string input, long offset = 0)
        {
            using (var smk = new SmackerDecoder(input, offset)) {
                return smk.GetBitmapFrame(Math.Min(74, smk.FrameCount - 1));
            }
        }
    }
}
