namespace LibCalvevik
{
    /// <summary>
    /// One occupied player slot of a server's lobby, as the lobby data reply carries it.
    /// </summary>
    public class OnlinePlayer
    {
        public string PlayerName { get; set; }
        public string TeamName { get; set; }
        public string CarName { get; set; }
        /// <summary>
        /// The bit map of PlayerFlags: 0x01 active, 0x02 in lobby, 0x04 recording, 0x08 ghost,
        /// 0x10 racing, 0x20 parked.
        /// </summary>
        public byte Flags { get; set; }
        public Car.Transmission Transmission { get; set; }
        /// <summary>
        /// 0x00RRGGBB.
        /// </summary>
        public int PlayerColor { get; set; }
        public int CurrentPosition { get; set; }
        public int CurrentLap { get; set; }
        public int RacesDone { get; set; }
        public int Score { get; set; }

        public bool IsPlayerActive() => new PlayerFlags(Flags).IsActive;
        public bool IsPlayerInLobby() => new PlayerFlags(Flags).IsInLobby;
        public bool IsPlayerRecording() => new PlayerFlags(Flags).IsRecording;
        public bool IsPlayerGhost() => new PlayerFlags(Flags).IsGhost;
        public bool IsPlayerRacing() => new PlayerFlags(Flags).IsRacing;
        public bool IsPlayerParked() => new PlayerFlags(Flags).IsParked;
    }

    /// <summary>
    /// What one lobby data reply of a server holds.
    /// </summary>
    public class OnlineSession
    {
        public OnlineLobby PlayerList { get; set; } = new OnlineLobby();
    }
}
