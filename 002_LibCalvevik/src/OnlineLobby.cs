/*
 * Holds one lobby's settings and a fixed table of 13 player slots, where a null slot is empty.
 * Every per-name query goes through FindPlayer. FindPlayer looks only at occupied slots and takes
 * the first exact, case-sensitive match, so a duplicate name resolves to the lower slot. An
 * unknown name gives false, or a flag byte of 0, rather than an exception.
 */
using System.Collections.Generic;
using System.Linq;

namespace LibCalvevik
{
    public class OnlineLobby
    {
        public OnlinePlayer[] Players { get; set; } = new OnlinePlayer[13];
        public short MessageType { get; set; }
        public short Size { get; set; }
        public string TrackName { get; set; }
        public byte GameMode { get; set; }
        public byte Laps { get; set; }
        public byte MaxPlayers { get; set; }
        public byte UnlockedCars { get; set; }

        /// <summary>
        /// Skips empty slots, so no query touches a null, and keeps the slots in index order.
        /// </summary>
        private IEnumerable<OnlinePlayer> OccupiedSlots => Players.Where(playerInfo => playerInfo != null);

        private OnlinePlayer FindPlayer(string playerName) => OccupiedSlots.FirstOrDefault(playerInfo => playerInfo.PlayerName == playerName);

        public int CountOnlinePlayers()
        {
            // A player who is active, in the lobby, or both is counted exactly once.
            int onlinePlayers = 0;
            foreach (OnlinePlayer playerInfo in OccupiedSlots)
            {
                if (playerInfo.IsPlayerActive() || playerInfo.IsPlayerInLobby())
                {
                    onlinePlayers++;
                }
            }
            return onlinePlayers;
        }

        public string GetOnlinePlayerNames()
        {
            List<string> onlinePlayerNames = new List<string>();
            foreach (OnlinePlayer playerInfo in OccupiedSlots)
            {
                if (playerInfo.IsPlayerActive() || playerInfo.IsPlayerInLobby())
                {
                    onlinePlayerNames.Add(playerInfo.PlayerName);
                }
            }
            // Names appear in slot order, joined with a comma and a space. With nobody online the
            // result is an empty string.
            return string.Join(", ", onlinePlayerNames.ToArray());
        }

        public byte GetPlayerFlags(string playerName)
        {
            OnlinePlayer playerInfo = FindPlayer(playerName);
            if (playerInfo == null)
            {
                return 0;
            }

            return playerInfo.Flags;
        }

        public bool IsPlayerActive(string playerName) => FindPlayer(playerName)?.IsPlayerActive() ?? false;

        public bool IsPlayerInLobby(string playerName) => FindPlayer(playerName)?.IsPlayerInLobby() ?? false;

        public bool IsPlayerRecording(string playerName) => FindPlayer(playerName)?.IsPlayerRecording() ?? false;

        public bool IsPlayerGhost(string playerName) => FindPlayer(playerName)?.IsPlayerGhost() ?? false;

        public bool IsPlayerRacing(string playerName) => FindPlayer(playerName)?.IsPlayerRacing() ?? false;

        public bool IsPlayerParked(string playerName) => FindPlayer(playerName)?.IsPlayerParked() ?? false;
    }
}
