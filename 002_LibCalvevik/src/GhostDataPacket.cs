using System;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// Wraps one ghost record: raw id, timestamp and data bytes, with gear and race time decoded
    /// lazily from them.
    /// </summary>
    public class GhostDataPacket
    {
        /// <summary>
        /// Always 0000, switches to 0200 at the end of the race
        /// </summary>
        public byte[] ID { get; set; }
        /// <summary>
        /// Timestamp relative to race start
        /// </summary>
        public byte[] Timestamp { get; set; }
        /// Other data
        public byte[] Data { get; set; }
        public int CurrentGear { get; set; }
        private int gear = -1;
        private decimal raceTimeStamp = decimal.MinusOne;

        public GhostDataPacket(byte[] id, byte[] timestamp, byte[] data)
        {
            ID = id;
            Timestamp = timestamp;
            Data = data;
            Parse();
        }

        public void Parse()
        {
        }

        /// <summary>
        /// Does this point have more info attached to it (i.e handling, position)?
        /// </summary>
        /// <returns></returns>
        public bool IsDetailed()
        {
            // A plain point has Data[6..11] equal to 80 00 00 00 00 40; any other byte there marks
            // it as detailed. Data must hold at least 12 bytes.
            return Data[6] != 0x80 || Data[7] != 0x00 || Data[8] != 0x00 || Data[9] != 0x00 || Data[10] != 0x00 || Data[11] != 0x40;
        }
        public int Gear
        {
            get
            {
                if (gear < 0)
                {
                    // Gear sits in the top three bits of Data[6], so 0x60 gives gear 3. The result
                    // is cached after the first read.
                    gear = Data[6] / 32;
                }
                return gear;
            }
        }
        public decimal RaceTimestamp
        {
            // Timestamp holds little-endian milliseconds, so 12345 becomes 12.345. A negative
            // value is never cached and is recomputed on each read.
            get { if (raceTimeStamp < 0) { raceTimeStamp = (decimal)(BitConverter.ToInt32(Timestamp, 0) / 1000f); } return raceTimeStamp; }
        }
    }
}
