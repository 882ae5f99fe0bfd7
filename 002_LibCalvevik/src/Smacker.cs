using System.IO;

namespace LibCalvevik
{
    /// <summary>Bit-level reader. Reads bits from a byte array, LSB-first.</summary>
    internal class BitReader
    {
        private readonly byte[] _data;
        private int _pos;
        private uint _bitBuf;
        private int _bitsLeft;
        private readonly int _endPos;

        /// <summary>
        /// Reads bytes offset..offset+length-1 of data.
        /// </summary>
        public BitReader(byte[] data, int offset, int length)
        {
            _data = data;
            _pos = offset;
            _bitsLeft = 0;
            _bitBuf = 0;
            _endPos = offset + length;
        }

        public int BitsLeft
        {
            // Unread bytes × 8 plus the bits still buffered.
            get { return (_endPos - _pos) * 8 + _bitsLeft; }
        }

        private void Fill()
        {
            // refill while there is room for another byte in the buffer
            while (_bitsLeft <= 24 && _pos < _endPos)
            {
                _bitBuf |= (uint)_data[_pos++] << _bitsLeft;
                _bitsLeft += 8;
            }
        }

        public int ReadBit()
        {
            if (_bitsLeft == 0)
            {
                Fill();
            }
            if (_bitsLeft == 0)
            {
                throw new EndOfStreamException("Smacker: out of bits");
            }
            uint bit = _bitBuf & 1;
            _bitBuf >>= 1;
            _bitsLeft--;
            return (int)bit;
        }

        public int ReadBits(int count)
        {
            Fill();
            if (_bitsLeft < count)
            {
                throw new EndOfStreamException($"Smacker: need {count} bits, have {_bitsLeft}");
            }
            // The mask keeps the low count bits. For example, count 8 gives 0xFF, and the bits are
            // consumed in LSB-first order.
            int result = (int)(_bitBuf & ((1u << count) - 1));
            _bitBuf >>= count;
            _bitsLeft -= count;
            return result;
        }

        public byte ReadByte() => (byte)ReadBits(8);
        public int ReadBool() => ReadBit();
    }

    /// <summary>
    /// Huffman tree with byte leaves (max 511 nodes).
    /// </summary>
    internal class SmkTree
    {
        /// <summary>
        /// 511 slots are enough for a full binary tree with 256 byte leaves: 256 leaves + 255
        /// internal nodes.
        /// </summary>
        private readonly int[] _left;
        private readonly int[] _right;
        private readonly byte[] _value;
        private readonly bool[] _isLeaf;
        private int _count;
        private bool _isSingle;
        private byte _singleValue;

        public SmkTree()
        {
            _left = new int[511];
            _right = new int[511];
            _value = new byte[511];
            _isLeaf = new bool[511];
        }

        /// <summary>Tree absent - all codes are 0.</summary>
        public void SetAbsent()
        {
            _isSingle = true;
            _singleValue = 0;
        }

        /// <summary>
        /// Recursive descent from bitstream. Each node: 1-bit flag,
        /// 0 → leaf (read value byte), 1 → internal (recurse L + R).
        /// </summary>
        public void Decode(BitReader br)
        {
            _count = 0;
            _isSingle = false;
            DecodeNode(br, 0);
            // A tree that is only one leaf encodes its value in zero bits, so Get returns it
            // without reading.
            if (_count == 1 && _isLeaf[0])
            {
                _isSingle = true;
                _singleValue = _value[0];
            }
        }

        private void DecodeNode(BitReader br, int depth)
        {
            // These limits bound recursion and node storage against malformed streams.
            if (depth > 512)
            {
                throw new InvalidDataException("Smacker: small tree too deep");
            }
            if (_count >= _left.Length)
            {
                throw new InvalidDataException("Smacker: small tree too large");
            }

            int node = _count++;
            if (br.ReadBool() == 0)
            {
                // leaf
                _isLeaf[node] = true;
                _value[node] = br.ReadByte();
            }
            else
            {
                _isLeaf[node] = false;
                // Nodes are stored in pre-order, so a left child always sits at node + 1.
                int leftIdx = _count;
                DecodeNode(br, depth + 1);
                _left[node] = leftIdx;
                int rightIdx = _count;
                DecodeNode(br, depth + 1);
                _right[node] = rightIdx;
            }
        }

        /// <summary>Reads one code using the tree.</summary>
        public byte Get(BitReader br)
        {
            if (_isSingle)
            {
                return _singleValue;
            }
            int node = 0;
            while (!_isLeaf[node])
            {
                // Bit 0 goes left and bit 1 goes right.
                node = br.ReadBool() == 0 ? _left[node] : _right[node];
            }
            return _value[node];
        }
    }

    /// <summary>
    /// Huffman "big tree" with 16-bit leaves.
    /// Encoding:
    /// - Internal node: SMK_NODE | number of nodes in the left subtree
    /// - Leaf: low byte | (high byte &lt;&lt; 8)
    ///
    /// Also keeps a cache of the three most recently used values.
    /// </summary>
    internal class BigTree
    {
        private readonly int[] _nodes;
        private readonly int[] _last; // MTF cache, indices into _nodes
        private int _size;
        /// <summary>
        /// High bit set marks an internal node. The low 31 bits hold the node count of its left
        /// subtree.
        /// </summary>
        private const int SMK_NODE = unchecked((int)0x80000000);

        public BigTree(int size)
        {
            // Roughly one slot per 4 bytes of declared size, plus 7 spare. For example, size 100
            // gives 25 + 3 + 4 = 32 slots, the last three of which are reserved for cache slots.
            int alloc = ((size + 3) >> 2) + 3 + 4;
            _nodes = new int[alloc];
            // Until Decode, node 0 is a leaf of 0 and the cache slots follow it.
            _last = new int[] { 1, 2, 3 };
            _size = 0;
        }

        /// <summary>
        /// Decodes the big tree from the bitstream.
        /// Leaf values are read via the lo/hi trees; the 3 escape values mark the cache slots.
        /// </summary>
        public void Decode(BitReader br, SmkTree lo, SmkTree hi, int[] escapes)
        {
            _size = 0;
            // -1 means the escape has not been seen yet.
            _last[0] = _last[1] = _last[2] = -1;
            DecodeBigNode(br, lo, hi, escapes, 0);
            br.ReadBool(); // skip unused bit
            // An escape that never appears in the tree still gets a slot after it. This keeps
            // every _last index valid for the cache writes in GetCode.
            if (_last[0] < 0)
            {
                _last[0] = _size++;
            }
            if (_last[1] < 0)
            {
                _last[1] = _size++;
            }
            if (_last[2] < 0)
            {
                _last[2] = _size++;
            }
        }

        /// <summary>
        /// Recursive pre-order decoder; returns the number of nodes written.
        /// Each node: 1-bit flag - 0 → leaf with 2 SmkTree codes,
        /// a leaf matching an escape value becomes a cache slot (replaced with 0).
        /// </summary>
        private int DecodeBigNode(BitReader br, SmkTree lo, SmkTree hi, int[] escapes, int depth)
        {
            if (depth > 500)
            {
                throw new InvalidDataException("Smacker: bigtree too deep");
            }
            if (_size >= _nodes.Length - 3) // the last three are kept for the cache slots
            {
                throw new InvalidDataException("Smacker: bigtree overflow");
            }

            int idx = _size++;
            if (br.ReadBool() == 0)
            {
                // leaf - read 2 tokens from SmkTree and combine
                byte bLo = lo.Get(br);
                byte bHi = hi.Get(br);
                int leaf = bLo | (bHi << 8);

                // A leaf equal to an escape becomes a cache slot. Reaching it in GetCode returns
                // whatever value the cache currently holds there.
                if (leaf == escapes[0]) { _last[0] = idx; leaf = 0; }
                else if (leaf == escapes[1]) { _last[1] = idx; leaf = 0; }
                else if (leaf == escapes[2]) { _last[2] = idx; leaf = 0; }

                _nodes[idx] = leaf;
                return 1;
            }
            else
            {
                // internal -> mark node with left subtree size and recurse
                int left = DecodeBigNode(br, lo, hi, escapes, depth + 1);
                // The marker is written after the left subtree is decoded, because only then is
                // its size known.
                _nodes[idx] = SMK_NODE | left;
                int right = DecodeBigNode(br, lo, hi, escapes, depth + 1);
                return left + right + 1;
            }
        }

        /// <summary>
        /// Resets the values held in the three cache slots to 0.
        /// </summary>
        public void ResetLast()
        {
            if (_last[0] >= 0) _nodes[_last[0]] = 0;
            if (_last[1] >= 0) _nodes[_last[1]] = 0;
            if (_last[2] >= 0) _nodes[_last[2]] = 0;
        }

        /// <summary>
        /// Walks the tree using the bitstream and returns the leaf value.
        /// A value that differs from the most recent one is moved to the front of the cache.
        /// </summary>
        public int GetCode(BitReader br)
        {
            int pos = 0;
            while ((_nodes[pos] & SMK_NODE) != 0)
            {
                int left = _nodes[pos] & 0x7FFFFFFF;
                // With pre-order storage, the right child is found by skipping the whole left
                // subtree. For example, a left subtree of 3 nodes under pos 0 puts the right child
                // at 4.
                pos = br.ReadBool() == 0 ? pos + 1 : pos + left + 1;
            }

            int val = _nodes[pos];
            // MTF update
            if (val != _nodes[_last[0]])
            {
                _nodes[_last[2]] = _nodes[_last[1]];
                _nodes[_last[1]] = _nodes[_last[0]];
                _nodes[_last[0]] = val;
            }

            return val;
        }
    }

    /// <summary>Conversion of 6-bit palette values to 8 bits.</summary>
    internal class SmkPal
    {
        /// <summary>Table converts palette values</summary>
        public static readonly byte[] Table =
        {
            0, 0x04, 0x08, 0x0C, 0x10, 0x14, 0x18, 0x1C, 0x20, 0x24, 0x28, 0x2C, 0x30, 0x34, 0x38, 0x3C,
            0x41, 0x45, 0x49, 0x4D, 0x51, 0x55, 0x59, 0x5D, 0x61, 0x65, 0x69, 0x6D, 0x71, 0x75, 0x79, 0x7D,
            0x82, 0x86, 0x8A, 0x8E, 0x92, 0x96, 0x9A, 0x9E, 0xA2, 0xA6, 0xAA, 0xAE, 0xB2, 0xB6, 0xBA, 0xBE,
            0xC3, 0xC7, 0xCB, 0xCF, 0xD3, 0xD7, 0xDB, 0xDF, 0xE3, 0xE7, 0xEB, 0xEF, 0xF3, 0xF7, 0xFB, 0xFF
        };
    }

    /// <summary>Smacker block run lengths</summary>
    internal static class BlockRuns
    {
        /// <summary>
        /// Indexed by a 6-bit run code, 0..63.
        /// </summary>
        public static readonly int[] Table = new int[64]
        {
            1,  2,   3,   4,   5,   6,   7,   8,    9,   10,   11,   12,  13,   14,   15,   16,  17,   18,   19,   20,  21,   22,   23,   24,  25,   26,   27,   28,  29,   30,   31,   32,
            33, 34,  35,  36,  37,  38,  39,  40,   41,  42,   43,   44,  45,   46,   47,   48,  49,   50,   51,   52,  53,   54,   55,   56,  57,   58,   59,  128, 256, 512, 1024, 2048
        };
    }
}
