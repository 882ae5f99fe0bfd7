/*
 * Holds one racer's slot from a ghost file. The constructor decodes a metadata block into name,
 * team, car, colors, gearbox and controller, and records where that slot's metadata and checkpoint
 * blocks sit in the file. The Ghost loader then fills PacketData and CheckpointData, and the hash
 * and quality properties summarize the packets on every read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using Extensions;

namespace LibCalvevik
{
    public class GhostPlayer : RacePlayer
    {
        public int ID { get; set; }

        public string SourceFile { get; set; }

        public string SourceTrack { get; set; }

        public int SourceLaps { get; set; }

        public List<GhostDataPacket> PacketData { get; } = new List<GhostDataPacket>();

        public long OffsetPlayerData { get; set; }

        public long OffsetPlayerCheckpointData { get; set; }

        public byte[] CheckpointData { get; set; }

        /// <summary>
        /// Joins the 30-byte Data of every packet in order and returns its SHA-1 as 40 lowercase
        /// hex characters. With no packets it hashes an empty array.
        /// </summary>
        public string RaceHash
        {
            get
            {
                var offset = 0;
                var packetSize = 30;
                byte[] data = new byte[this.PacketData.Count * packetSize];

                foreach (var packet in this.PacketData)
                {
                    Buffer.BlockCopy(packet.Data, 0, data, offset, packetSize);
                    offset += packetSize;
                }

                using (var sha = new SHA1Managed())
                {
                    return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
                }
            }
        }

        public int DetailedPacketsCount
        {
            get
            {
                var count = 0;
                foreach (var p in this.PacketData)
                {
                    if (p.IsDetailed()) count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Together with DetailedPacketsCount, this splits PacketData into two parts that add up to
        /// its count.
        /// </summary>
        public int IncompletePacketsCount
        {
            get
            {
                var count = 0;
                foreach (var p in this.PacketData)
                {
                    if (!p.IsDetailed()) count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Percentage of detailed packets: 45 detailed out of 60 gives 75. With no packets it
        /// returns 0 instead of dividing by zero.
        /// </summary>
        public float DataQuality
        {
            get
            {
                if (this.PacketData.Count() > 0)
                {
                    return 100 * ((float)this.DetailedPacketsCount / (float)this.PacketData.Count());
                }

                return 0;
            }
        }

        #region Loading

        public GhostPlayer()
        {
        }

        public GhostPlayer(byte[] metaData, Ghost ghost, int playerIndex)
        {
            // Version 2 blocks have a 16-byte horn name at 41, which shifts every later field by
            // 16. In version 1 the colors are at 41 to 53, the gearbox at 57 and the controller at
            // 61; in version 2 they are at 57 to 69, 73 and 77.
            int versionModifier = (ghost.Version == 2) ? 16 : 0;

            int carColor1 = BitConverter.ToInt32(metaData, 45 + versionModifier);
            int carColor2 = BitConverter.ToInt32(metaData, 49 + versionModifier);
            int carColor3 = BitConverter.ToInt32(metaData, 53 + versionModifier);
            var cColors = new CarColorScheme(carColor1, carColor2, carColor3);

            byte gboxIndex = (byte)BitConverter.ToInt32(metaData, 57 + versionModifier);
            // An unknown gearbox index falls back to "M".
            if (!LibCalvevik.Car.transmission.TryGetValue(gboxIndex, out string transmission))
            {
                transmission = "M";
            }

            var newCar = new Car()
            {
                CarName = metaData.Skip(25).Take(16).ToArray().TrimToNull(),
                HornName = (ghost.Version == 2) ? metaData.Skip(41).Take(16).ToArray().TrimToNull() : "",
                ColorScheme = cColors,
                GearBox = transmission
            };

            this.SourceFile = ghost.FilePath;
            this.SourceTrack = ghost.TrackName;
            this.SourceLaps = ghost.Laps;

            this.car = newCar;

            this.Flags.IsActive = BitConverter.ToBoolean(metaData, 0);
            this.PlayerName = metaData.Skip(4).Take(16).ToArray().TrimToNull();
            this.TeamName = metaData.Skip(20).Take(5).ToArray().TrimToNull();

            // NOTE: Alpha is often zeroed out,
            // AND it doesn't matter for this stuff
            this.playerColor = Color.FromArgb(BitConverter.ToInt32(metaData, 41 + versionModifier));
            // Forces full opacity, keeping only the RGB part of the stored color.
            this.playerColor = Color.FromArgb(255, this.playerColor);
            this.Controller = Controllers.FromId(BitConverter.ToInt32(metaData, 61 + versionModifier));
            this.ID = playerIndex;

            if (ghost.Version == 2)
            {
                // For version 2, slot 2 gives 36 + 162 = 198 for metadata, and 1089 + 864 = 1953
                // for checkpoints.
                this.OffsetPlayerData = 36 + (playerIndex * 81);
            }
            else
            {
                this.OffsetPlayerData = 36 + (playerIndex * 65);
            }

            if (ghost.Version == 2)
            {
                this.OffsetPlayerCheckpointData = 1089 + (playerIndex * 432);
            }
            else
            {
                this.OffsetPlayerCheckpointData = 580 + (playerIndex * 432);
            }
        }

        /// <summary>
        /// Adds each packet's gear to the first lap whose cumulative time is later than the
        /// packet's timestamp, skipping a gear equal to the pattern's last character. Gears 1, 1,
        /// 2, 2, 3 give "123". Laps must be filled first, otherwise nothing is added.
        /// </summary>
        public void CalculateGearShiftPattern()
        {
            foreach (var p in this.PacketData)
            {
                for (int i = 0; i < this.Laps.Count; i++)
                {
                    if (p.RaceTimestamp < this.Laps[i].RaceTimeSoFar)
                    {
                        //! Assuming packets are seen in order, we can "break"
                        //! so we only care about the previous lap pattern + the current symbol
                        if (!this.Laps[i].GearPattern.EndsWith(p.CurrentGear.ToString()))
                        {
                            this.Laps[i].GearPattern += p.CurrentGear.ToString();
                        }

                        break;
                    }
                }
            }
        }
        #endregion Loading
    }
}
