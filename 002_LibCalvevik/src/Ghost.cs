/*
 * Reads a ghost replay file into header fields and a list of GhostPlayer objects, works out race
 * results from it, and can write it back out. The path-taking constructor parses the 36-byte
 * header with ParseHeader, then reads one metadata block per slot. For each slot it can jump to
 * that slot's checkpoint block and to the shared packet stream, then return to the metadata
 * position. With checkpoint loading on, it then reads the checkpoint area in order, builds laps
 * and sectors, ranks every sector across players, and sets positions, points and split times. The
 * name, team and result strings are rebuilt from Players on every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Extensions;

namespace LibCalvevik
{
    public class Ghost
    {
        public string FilePath { get; set; }

        public string FileName
        {
            get
            {
                return Path.GetFileName(this.FilePath);
            }
        }

        public string Name
        {
            get
            {
                return Path.GetFileNameWithoutExtension(this.FilePath);
            }
        }

        public string Hash
        {
            get
            {
                return "";
            }
        }

        public DateTime DateRecorded { get; set; }

        public string Link { get; set; }

        public string TrackName { get; set; }

        public int Version { get; set; } = 2;

        public int Laps { get; set; }

        public int ActivePlayers { get; set; }

        public int RecordingPlayerID { get; set; }

        /// <summary>
        /// Slot count in the file: 13 for version 2 and 8 otherwise. It decides how many metadata
        /// and checkpoint blocks the loader reads.
        /// </summary>
        public int MaxPlayers
        {
            get
            {
                return (this.Version == 2) ? 13 : 8;
            }
        }

        /// <summary>
        /// When loading from a file, only slots with a non-empty player name are added, so an index
        /// into this list can differ from the slot number in the file.
        /// </summary>
        public List<GhostPlayer> Players { get; } = new List<GhostPlayer>();

        public string PlayerNames
        {
            get
            {
                var playerNames = this.GetActivePlayerNames(true);
                return string.Join(", ", playerNames.ToArray());
            }
        }

        private List<string> GetActivePlayerNames(bool includeRecordingPlayer)
        {
            // With no recording player this is null, and no non-empty name equals null, so nobody
            // is excluded.
            var recordingPlayerName = this.RecordingPlayer?.PlayerName;

            var playerNames = new List<string>();
            foreach (var p in this.Players)
            {
                if (p.Flags.IsActive)
                {
                    if (p.PlayerName.Length > 0)
                    {
                        // The match is by name, so every active player who shares the recording
                        // player's name is left out, not just the recording slot.
                        if (includeRecordingPlayer || p.PlayerName != recordingPlayerName)
                        {
                            playerNames.Add(p.PlayerName);
                        }
                    }
                }
            }

            return playerNames;
        }

        public string OtherPlayerNames
        {
            get
            {
                var playerNames = this.GetActivePlayerNames(false);
                return string.Join(", ", playerNames.ToArray());
            }
        }

        public string TeamNames
        {
            get
            {
                var teamNames = this.GetUniqueTeamNames();
                return string.Join(", ", teamNames.ToArray());
            }
        }

        /// <summary>
        /// Active players' non-empty team names, without duplicates, in the order each team first
        /// appears in Players.
        /// </summary>
        private List<string> GetUniqueTeamNames()
        {
            var teamNames = new List<string>();

            foreach (var p in this.Players)
            {
                if (p.Flags.IsActive)
                {
                    if (p.TeamName.Length > 0)
                    {
                        if (!teamNames.Contains(p.TeamName))
                        {
                            teamNames.Add(p.TeamName);
                        }
                    }
                }
            }

            return teamNames;
        }

        public string TeamResult
        {
            get
            {
                var teamResult = this.CalculateTeamResult();

                var teamNamesList = teamResult.Keys.ToList();
                // For teams A with 30 points from 2 players and B with 20 points from 2 players,
                // this gives "A vs B (2v2), 30-20".
                var teamNamesForDisplay = string.Join(" vs ", teamNamesList);

                var playerCount = teamResult.Values.Select(x => x.PlayerCount).ToList();
                var playerCountForDisplay = string.Join("v", playerCount);

                var teamPoints = teamResult.Values.Select(x => x.Points).ToList();
                var pointsForDisplay = string.Join("-", teamPoints);

                var teamResultForDisplay = $"{teamNamesForDisplay} ({playerCountForDisplay}), {pointsForDisplay}";

                return teamResultForDisplay;
            }
        }

        /// <summary>
        /// Sums points and counts players per non-empty team name among active players, then orders
        /// the teams by total points, highest first. Points come from RaceResult, which is only set
        /// after checkpoint data has been loaded.
        /// </summary>
        private Dictionary<string, TeamRaceResult> CalculateTeamResult()
        {
            var teams = new Dictionary<string, TeamRaceResult>();
            foreach (var p in this.Players)
            {
                if (p.Flags.IsActive)
                {
                    if (p.TeamName.Length != 0)
                    {
                        if (!teams.ContainsKey(p.TeamName))
                        {
                            teams.Add(p.TeamName, new TeamRaceResult(p.TeamName));
                        }

                        teams[p.TeamName].PlayerCount++;
                        teams[p.TeamName].Points += p.RaceResult.Points;
                    }
                }
            }

            var teamResult = teams.OrderByDescending(x => x.Value.Points).ToDictionary(x => x.Key, x => x.Value);
            return teamResult;
        }

        public string CarNames
        {
            get
            {
                var carNames = this.GetUniqueCarNames();
                return string.Join(", ", carNames.ToArray());
            }
        }

        /// <summary>
        /// Same filtering as the team names: active players only, non-empty car names, each name
        /// once in first-seen order.
        /// </summary>
        private List<string> GetUniqueCarNames()
        {
            var carNames = new List<string>();
            foreach (var p in this.Players)
            {
                if (p.Flags.IsActive)
                {
                    if (p.car.CarName.Length > 0)
                    {
                        if (!carNames.Contains(p.car.CarName))
                        {
                            carNames.Add(p.car.CarName);
                        }
                    }
                }
            }

            return carNames;
        }

        public GhostPlayer RecordingPlayer
        {
            get
            {
                // RecordingPlayerID from the header is used as an index into the compacted Players
                // list. Any value outside the list gives null instead of throwing.
                if (this.RecordingPlayerID < 0 || this.RecordingPlayerID >= this.Players.Count)
                {
                    return null;
                }

                return this.Players[this.RecordingPlayerID];
            }
        }

        public GhostPlayer FastestLapPlayer { get; set; }

        public decimal BestLapTime { get; set; }

        public string BestLapTimeHolderName { get; set; }

        public GhostPlayer Winner
        {
            get
            {
                foreach (var player in Players)
                {
                    // Position is only set by checkpoint loading. If players tie for first, the
                    // one earlier in the list is returned.
                    if (player.RaceResult.Position == 1) return player;
                }

                return null;
            }
        }

        public decimal WinnerRaceTime
        {
            get
            {
                var theWinner = this.Winner;
                // -1 marks that no player holds position 1.
                if (theWinner == null) return -1;

                return theWinner.RaceResult.RaceTime;
            }
        }

        public string WinningTeamName
        {
            get
            {
                var teamResult = this.CalculateTeamResult();
                if (teamResult.Count == 0) return null;

                // The first key is the top-scoring team, because CalculateTeamResult orders by
                // points. For the A/B example this returns "A (30-20)". It is null when no active
                // player has a team name.
                var winningTeamName = teamResult.Keys.First();
                var pointsForDisplay = string.Join("-", teamResult.Values.Select(x => x.Points));
                var winningTeamDisplayText = $"{winningTeamName} ({pointsForDisplay})";
                return winningTeamDisplayText;
            }
        }

        #region Loading/Saving

        public Ghost()
        {
        }

        /// <summary>
        /// Header, then metadata for every slot; the checkpoint and data-stream reads are optional.
        /// The file is only read, never changed.
        /// </summary>
        public Ghost(string path, bool loadCheckpointData = false, bool loadDataStream = false)
        {
            this.FilePath = path;
            // The recording date is the file's last write time, not a value stored inside the
            // file.
            this.DateRecorded = File.GetLastWriteTime(this.FilePath);

            // FileShare.ReadWrite lets this open succeed while the game still has the file open
            // for writing.
            using (var reader = new BinaryReader(File.Open(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The header must be parsed first, because Version decides MaxPlayers and the
                // metadata block size used below.
                this.ParseHeader(reader.ReadBytes(36));
                int offsetInDataStream = 0;
                for (int playerIndex = 0; playerIndex < this.MaxPlayers; playerIndex++)
                {
                    int metaDataSize = (this.Version == 2) ? 81 : 65;
                    var thisPlayer = new GhostPlayer(reader.ReadBytes(metaDataSize), this, playerIndex);

                    // The metadata blocks are read in order. Each side trip to checkpoint or
                    // packet data seeks back to this position so that the next slot's metadata
                    // follows on.
                    long originalBasePosition = reader.BaseStream.Position;

                    // Checkpoint data
                    if (loadCheckpointData)
                    {
                        reader.BaseStream.Seek(thisPlayer.OffsetPlayerCheckpointData, SeekOrigin.Begin);
                        thisPlayer.CheckpointData = reader.ReadBytes(432);

                        reader.BaseStream.Seek(originalBasePosition, SeekOrigin.Begin);
                    }

                    // Data packets
                    if (loadDataStream && thisPlayer.Flags.IsActive)
                    {
                        // Counts the active slots seen so far. This gives the player a 1-based
                        // column in every data-stream entry, so columns follow the slot order of
                        // active players.
                        offsetInDataStream++;

                        // 6705 is the offset where the data stream starts
                        reader.BaseStream.Seek(6705, SeekOrigin.Begin);

                        // 8 bytes = 4 timestamp + 4 EndOfPacket in MDS
                        // 30 bytes per packet
                        int dataEntrySize = 8 + this.ActivePlayers * 30;

                        // Only whole entries are read, so a file still being written ends the loop.
                        while (reader.BaseStream.Position + dataEntrySize <= reader.BaseStream.Length)
                        {
                            // The entry start is kept so that the seek below lands on the next
                            // entry no matter how many bytes were read within this one.
                            var initialPosition = reader.BaseStream.Position;

                            // Timestamp
                            var timestamp = reader.ReadBytes(4);

                            // EndOfPacket flag
                            var endOfPacket = reader.ReadBytes(4);

                            // Skips the columns of earlier active players. For example, with
                            // ActivePlayers 3 each entry is 98 bytes; the second active player
                            // skips 30 bytes after the 8-byte prefix and reads bytes 38 to 67 of
                            // each entry.
                            reader.BaseStream.Seek(30 * (offsetInDataStream - 1), SeekOrigin.Current);
                            var packet = new GhostDataPacket(timestamp, endOfPacket, reader.ReadBytes(30));
                            thisPlayer.PacketData.Add(packet);

                            reader.BaseStream.Seek(initialPosition + dataEntrySize, SeekOrigin.Begin);
                        }

                        thisPlayer.CalculateGearShiftPattern();

                        reader.BaseStream.Seek(originalBasePosition, SeekOrigin.Begin);
                    }

                    // Slots with an empty player name are dropped. Inactive slots that have a name
                    // are kept.
                    if (thisPlayer.PlayerName.Length > 0)
                    {
                        this.Players.Add(thisPlayer);
                    }
                }

                var recordingPlayer = this.RecordingPlayer;
                if (recordingPlayer != null)
                {
                    recordingPlayer.Flags.IsRecording = true;
                }

                if (loadCheckpointData)
                {
                    // After the metadata loop the stream sits at the end of the metadata area,
                    // which for version 2 is 36 + 13×81 = 1089, the first checkpoint offset.
                    // Blocks are read one per slot in sequence, each 24 + 25×16 + 8 = 432 bytes,
                    // and 1089 + 13×432 = 6705, where the data stream starts.
                    for (int j = 0; j < this.MaxPlayers; j++)
                    {
                        var timesHeader = reader.ReadBytes(24);

                        decimal raceTimeSoFar = 0;

                        // Every block holds 25 lap records of four 32-bit integers. All of them
                        // are read, even beyond the race's lap count, so that the stream stays
                        // aligned.
                        for (int k = 0; k < 25; k++)
                        {
                            var newLap = new Lap();

                            var sector0 = new Sector(reader.ReadInt32(), raceTimeSoFar);
                            var sector1 = new Sector(reader.ReadInt32(), raceTimeSoFar);
                            var sector2 = new Sector(reader.ReadInt32(), raceTimeSoFar);
                            var sector3 = new Sector(reader.ReadInt32(), raceTimeSoFar);  // Lap time, ignore since we check collectively at the end (L + F + R)

                            // Checkpoint block j is paired with Players[j]. Blocks beyond the
                            // list's length are still read, to keep the position, but their laps
                            // are discarded.
                            if (j < this.Players.Count)
                            {
                                // Wacky, wacky sector ordering

                                if (this.TrackName.ToUpper().EndsWith("R"))
                                {
                                    // Reversed tracks: Finish, Lap, Right
                                    newLap.Sectors.Add(sector0);
                                    newLap.Sectors.Add(sector1);

                                    // For track names starting with this prefix, the sector just
                                    // added is removed. On both branches the lap then keeps only
                                    // sector0 followed by sector2. Other reversed tracks keep
                                    // sectors 0, 1, 2, and forward tracks keep 1, 0, 2.
                                    if (this.TrackName.ToLower().StartsWith("okkun"))
                                    {
                                        newLap.Sectors.RemoveAt(newLap.Sectors.Count - 1);
                                    }

                                    newLap.Sectors.Add(sector2);
                                }
                                else
                                {
                                    // Forward tracks: Finish, Right, Lap
                                    newLap.Sectors.Add(sector1);

                                    if (this.TrackName.ToLower().StartsWith("okkun"))
                                    {
                                        newLap.Sectors.RemoveAt(newLap.Sectors.Count - 1);
                                    }

                                    newLap.Sectors.Add(sector0);
                                    newLap.Sectors.Add(sector2);
                                }

                                // Lap time and cumulative time both come from sector2, which is
                                // added last on every branch.
                                newLap.Time = sector2.NetTime;
                                newLap.RaceTimeSoFar = sector2.RaceTimestamp;

                                // Carried into the next lap's Sector constructors.
                                raceTimeSoFar = newLap.RaceTimeSoFar;

                                // Laps without a positive time leave the race time and best laps
                                // alone. RaceTime ends as the cumulative time of the last lap with
                                // a positive time.
                                if (newLap.Time > 0)
                                {
                                    this.Players[j].RaceResult.RaceTime = newLap.RaceTimeSoFar;

                                    // Zero means "not yet set" for both the player's best and the
                                    // ghost-wide best. The ghost-wide check only runs when a
                                    // player improves their own best, which is enough, because the
                                    // overall best is always some player's best. For laps of 61.2,
                                    // 59.8 and 60.5 the player's best becomes 59.8.
                                    if (this.Players[j].RaceResult.BestLapTime == 0 || newLap.Time < this.Players[j].RaceResult.BestLapTime)
                                    {
                                        this.Players[j].RaceResult.BestLapTime = newLap.Time;

                                        if (this.BestLapTime == 0 || newLap.Time < this.BestLapTime)
                                        {
                                            this.BestLapTime = newLap.Time;
                                            this.BestLapTimeHolderName = this.Players[j].PlayerName;
                                        }
                                    }
                                }

                                // Every lap is stored, including laps with zero time, so each
                                // listed player ends up with exactly 25 laps.
                                this.Players[j].Laps.Add(newLap);
                            }
                        }

                        // These 8 trailing bytes complete the 432-byte block.
                        var positionHeader = reader.ReadBytes(8);
                    }


                    // The number of laps to rank is the smaller of the header lap count and each
                    // player's lap count. Since every listed player holds 25 laps, this is
                    // min(Laps, 25).
                    int completedLaps = this.Laps;

                    foreach (var player in this.Players)
                    {
                        completedLaps = Math.Min(completedLaps, player.Laps.Count);
                    }

                    

                    for (int k = 0; k < this.Players.Count; k++)
                    {
                        for (int j = 0; j < completedLaps; j++)
                        {
                            for (int i = 0; i < this.Players[k].Laps[j].Sectors.Count; i++)
                            {
                                // A sector's rank is 1 plus the number of other players who have a
                                // non-DNF time for the same lap and sector with an earlier
                                // RaceTimestamp. Ties share a rank: timestamps 10.0, 12.5, 12.5
                                // and 14.0 rank as 1, 2, 2 and 4.
                                this.Players[k].Laps[j].Sectors[i].Ranking = 1;

                                // Sector was DNF, so give it -1
                                if (this.Players[k].Laps[j].Sectors[i].NetTime == -1)
                                {
                                    this.Players[k].Laps[j].Sectors[i].Ranking = -1;
                                }
                                else
                                {
                                    // The sector-count check covers players whose lap has fewer
                                    // sectors than this one.
                                    for (var x = 0; x < this.Players.Count; x++)
                                    {
                                        // Check if initial bounds are within range
                                        if (k != x
                                            && i < this.Players[x].Laps[j].Sectors.Count
                                            && this.Players[x].Laps[j].Sectors[i].NetTime != -1
                                            && this.Players[x].Laps[j].Sectors[i].RaceTimestamp < this.Players[k].Laps[j].Sectors[i].RaceTimestamp)
                                        {
                                            this.Players[k].Laps[j].Sectors[i].Ranking++;
                                        }
                                    }
                                }
                            }
                        }

                        if (completedLaps != 0)
                        {
                            // The finishing position is the rank at the last sector of the last
                            // ranked lap, so a DNF there gives -1. Points are then looked up from
                            // that position.
                            var finalLapIndex = completedLaps - 1;
                            var finalSectorIndex = this.Players[k].Laps[finalLapIndex].Sectors.Count - 1;

                            if (finalSectorIndex >= 0)
                            {
                                this.Players[k].RaceResult.Position = this.Players[k].Laps[finalLapIndex].Sectors[finalSectorIndex].Ranking;
                                this.Players[k].RaceResult.Points = Game.PointsFor(this.Players[k].RaceResult.Position);
                            }
                        }
                    }

                    // Let's do some fancy time deltas now...

                    for (int k = 0; k < this.Players.Count; k++)
                    {
                        for (int j = 0; j < completedLaps; j++)
                        {
                            for (int i = 0; i < this.Players[k].Laps[j].Sectors.Count; i++)
                            {
                                // Split times are computed only for ranks above 1; leaders keep
                                // their default values.
                                if (this.Players[k].Laps[j].Sectors[i].Ranking > 1)
                                {
                                    for (var x = 0; x < this.Players.Count; x++)
                                    {
                                        // Check if initial bounds are within range
                                        if (k != x && i < this.Players[x].Laps[j].Sectors.Count)
                                        {
                                            // Split from the person ahead
                                            if (this.Players[x].Laps[j].Sectors[i].Ranking == this.Players[k].Laps[j].Sectors[i].Ranking - 1)
                                            {
                                                // If a tie leaves nobody at exactly rank − 1, this
                                                // split is never set. In ranks 1, 2, 2, 4, the
                                                // fourth player has no rank-3 player ahead. If
                                                // several players match, the last one in the list
                                                // wins.
                                                this.Players[k].Laps[j].Sectors[i].SplitTimeFromAhead =
                                                    this.Players[k].Laps[j].Sectors[i].RaceTimestamp - this.Players[x].Laps[j].Sectors[i].RaceTimestamp;
                                            }

                                            // Split from the person in first place
                                            if (this.Players[x].Laps[j].Sectors[i].Ranking == 1)
                                            {
                                                // A leader at 10.0 and this player at 12.5 give a
                                                // split from first of 2.5.
                                                this.Players[k].Laps[j].Sectors[i].SplitTimeFromFirst =
                                                    this.Players[k].Laps[j].Sectors[i].RaceTimestamp - this.Players[x].Laps[j].Sectors[i].RaceTimestamp;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a ghost in memory with no FilePath, so saving it needs Save(outputPath).
        /// ActivePlayers is counted from the given list rather than taken from a caller.
        /// </summary>
        public Ghost(string track, int laps, List<GhostPlayer> players, int recordingPlayer)
        {
            this.TrackName = track;
            this.Laps = laps;
            // The caller's list instance is adopted, not copied, so later changes to that list
            // show up in this ghost.
            this.Players = players;
            this.ActivePlayers = this.CountActivePlayers();
            this.RecordingPlayerID = recordingPlayer;
        }

        /// <summary>
        /// The header is 36 bytes. The byte at offset 2 selects the version, bytes 8 to 23 hold the
        /// track name, and three little-endian 32-bit integers follow: laps, active players and the
        /// recording player's ID.
        /// </summary>
        public void ParseHeader(byte[] headerData)
        {
            using (var reader = new BinaryReader(new MemoryStream(headerData)))
            {
                reader.BaseStream.Seek(2, SeekOrigin.Begin);
                this.Version = (reader.ReadByte() == 64) ? 2 : 1;

                reader.BaseStream.Seek(8, SeekOrigin.Begin);
                this.TrackName = reader.ReadBytes(16).TrimToNull();

                this.Laps = reader.ReadInt32();
                this.ActivePlayers = reader.ReadInt32();
                this.RecordingPlayerID = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Merges a player from another ghost. The track name is overwritten by every spliced
        /// player, and the lap count keeps the larger value; for example, 3 laps plus a player from
        /// a 5-lap ghost gives 5. Only an active player recounts ActivePlayers and becomes the
        /// recording player, at its new last index.
        /// </summary>
        public void SplicePlayerIn(GhostPlayer player)
        {
            this.Players.Add(player);

            this.TrackName = player.SourceTrack;
            this.Laps = Math.Max(this.Laps, player.SourceLaps);

            if (player.Flags.IsActive)
            {
                this.ActivePlayers = this.CountActivePlayers();
                this.RecordingPlayerID = this.Players.Count - 1;
            }
        }

        public void Save()
        {
            // Overwrites the file this ghost was loaded from.
            this.Save(this.FilePath);
        }

        /// <summary>
        /// Always writes 13 slots of 81-byte metadata and 432-byte checkpoint blocks, the layout
        /// the loader uses for version 2. This places the packet stream at 36 + 13×81 + 13×432 =
        /// 6705.
        /// </summary>
        public void Save(string outputPath)
        {
            using (var writer = new BinaryWriter(File.Open(outputPath, FileMode.Create, FileAccess.Write)))
            {
                // "File Identifier" header
                var identifier = 1077936128;
                writer.Write(identifier);

                // Four bytes that bring the track name to offset 8, matching ParseHeader. The
                // header totals 4 + 4 + 16 + 12 = 36 bytes.
                writer.Write(0u);

                writer.Write(this.TrackName.ToByteArray(16));
                writer.Write(this.Laps);
                writer.Write(this.ActivePlayers);
                writer.Write(this.RecordingPlayerID);

                foreach (var player in this.Players)
                {
                    // Each record is 81 bytes: active flag 4, name 16, team 5, car 16, horn 16,
                    // four 4-byte colors, gearbox 4 and controller 4. This puts the car at 25, the
                    // horn at 41, the player color at 57, the gearbox at 73 and the controller at
                    // 77, the offsets GhostPlayer reads for version 2.
                    writer.Write(Convert.ToInt32(player.Flags.IsActive));
                    writer.Write(player.PlayerName.ToByteArray(16));
                    writer.Write(player.TeamName.ToByteArray(5));
                    writer.Write(player.car.CarName.ToByteArray(16));
                    writer.Write(player.car.HornName.ToByteArray(16));

                    writer.Write(player.playerColor.ToArgb());
                    writer.Write(player.car.ColorScheme.Color1.ToArgb());
                    writer.Write(player.car.ColorScheme.Color2.ToArgb());
                    writer.Write(player.car.ColorScheme.Color3.ToArgb());

                    // Reverse lookup from gearbox name to index. A name with no match writes the
                    // key of the default pair.
                    writer.Write((int)Car.transmission.FirstOrDefault(t => t.Value == player.car.GearBox).Key);
                    writer.Write(player.Controller.Id);
                }

                // Pads unused slots so the checkpoint area starts at 1089.
                for (int i = this.Players.Count; i < 13; i++)
                {
                    writer.Write("".ToByteArray(81));
                }

                foreach (var player in this.Players)
                {
                    // Each player's CheckpointData must already be loaded, because
                    // BinaryWriter.Write(byte[]) throws on null.
                    writer.Write(player.CheckpointData);
                }

                for (int i = this.Players.Count; i < 13; i++)
                {
                    writer.Write("".ToByteArray(432));
                }

                // The number of entries comes from the active player with the most packets, and
                // that player's timestamps are reused for every entry. On a tie, the first such
                // player is kept.
                var longestDataStream = 0;
                var longestPlayer = new List<GhostDataPacket>();

                foreach (var player in this.Players)
                {
                    if (player.Flags.IsActive)
                    {
                        if (player.PacketData.Count > longestDataStream)
                        {
                            longestPlayer = player.PacketData;
                        }

                        longestDataStream = Math.Max(longestDataStream, player.PacketData.Count);
                    }
                }

                // Each entry is an 8-byte prefix plus one 30-byte column per active player in list
                // order. The loader reads this back correctly when the header's ActivePlayers
                // equals that number of active players.
                for (int packetIndex = 0; packetIndex < longestDataStream; packetIndex++)
                {
                    // Each entry is written as delimiter then timestamp: the loader hands its first
                    // and second four bytes to GhostDataPacket as id and timestamp.
                    var packetDelimiter = new byte[] { 255, 0, 0, 0 };
                    writer.Write(packetDelimiter);
                    writer.Write(longestPlayer[packetIndex].Timestamp);

                    foreach (var player in this.Players)
                    {
                        if (player.Flags.IsActive)
                        {
                            if (packetIndex < player.PacketData.Count)
                            {
                                writer.Write(player.PacketData[packetIndex].Data);
                            }
                            else
                            {
                                // Players with fewer packets get a 30-byte filler column so the
                                // later columns stay aligned.
                                writer.Write("".ToByteArray(30));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts only the active flag, so inactive players who have names are not included.
        /// </summary>
        public int CountActivePlayers()
        {
            int returned = 0;
            foreach (var p in this.Players)
            {
                if (p.Flags.IsActive)
                {
                    returned++;
                }
            }

            return returned;
        }

        #endregion Loading/Saving

        #region Filtering

        public bool MatchesFilter(GhostFilter filter)
        {
            // "All" turns a criterion off, and the first criterion that fails returns false.
            if (filter.Laps != "All" && filter.Laps.ToInt() != this.Laps) return false;

            TimeSpan span = DateTime.Now.Subtract(this.DateRecorded);
            // Days counts whole days only, so a ghost that is 7 days and 23 hours old still passes
            // LastWeek. ThisYear compares calendar years instead.
            if (filter.Date == "LastWeek" && span.Days > 7) return false;
            if (filter.Date == "LastMonth" && span.Days > 30) return false;
            if (filter.Date == "ThisYear" && this.DateRecorded.Year != DateTime.Now.Year) return false;

            // Case-insensitive substring match against the joined active names, so a partial name
            // also matches.
            if (filter.Player != "All" && !this.PlayerNames.ToUpper().Contains(filter.Player.ToUpper())) return false;

            // A division filter passes if any of its three car names appears as a substring of the
            // joined car list.
            if (filter.Car == "Div1" && !this.CarNames.Contains("Avalanche") && !this.CarNames.Contains("Kobra X3") && !this.CarNames.Contains("Titan")) return false;
            if (filter.Car == "Div2" && !this.CarNames.Contains("ASC II") && !this.CarNames.Contains("Python V12") && !this.CarNames.Contains("R-Build 2")) return false;
            if (filter.Car == "Div3" && !this.CarNames.Contains("ASC") && !this.CarNames.Contains("Adder Mk2") && !this.CarNames.Contains("Resonic")) return false;
            // Any other car value is a case-sensitive substring test against the joined car list.
            if (filter.Car != "All" && filter.Car != "Div1" && filter.Car != "Div2" && filter.Car != "Div3" && !this.CarNames.Contains(filter.Car)) return false;

            if (filter.Track != "All" && !this.TrackName.EqualsNoCase(filter.Track)) return false;

            return true;
        }

        #endregion Filtering
  
        public string RaceType
        {
            get
            {
                // Uses the header's active count. With more players, any active CPU-controlled
                // player makes it a single race.
                if (this.ActivePlayers == 1) return "Time Attack";

                foreach (var p in this.Players)
                {
                    if (p.Flags.IsActive && p.Controller == Controllers.CPU)
                    {
                        return "Single Race";
                    }
                }

                return "Multiplayer Race";
            }
        }

        public string Description
        {
            get
            {
                return GhostVariables.ReplaceGhostVariables("{RaceType}, {DateRecorded}", this);
            }
        }

        public string Title
        {
            get
            {
                var defaultTimeAttackTitle = "{RecordingPlayerName} @ {TrackName}";
                var defaultRaceTitle = "{RecordingPlayerName} +{OtherActivePlayersNum} more @ {TrackName}";

                // The template is chosen by active player count, and the placeholders are filled
                // from this ghost by GhostVariables.
                if (this.ActivePlayers == 1) return GhostVariables.ReplaceGhostVariables(defaultTimeAttackTitle, this);
                return GhostVariables.ReplaceGhostVariables(defaultRaceTitle, this);
            }
        }
    }
}
