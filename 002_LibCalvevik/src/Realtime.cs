/*
 * Holds race timing models for races, laps and sectors, numeric protocol message codes, and event
 * argument types for chat, lobby and player-id events raised for a ServerConnection. Also holds a
 * process-wide table of connections keyed by session id. Sector's constructors derive a sector's
 * net time from running race timestamps.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Timers;

namespace LibCalvevik
{
    public class Race
    {
        /// <summary>
        /// Gets or sets current race time.
        /// </summary>
        public decimal Time { get; set; }

        public List<Lap> laps { get; set; } = new List<Lap>();
    }


    public class Lap
    {
        public decimal Time { get; set; }
        public decimal RaceTimeSoFar { get; set; }
        public List<decimal> Checkpoints { get; set; } = new List<decimal>();
        public string GearPattern { get; set; }
        public int GearShifts { get; set; }
        public List<Sector> Sectors { get; set; } = new List<Sector>();
    }

    public class Sector
    {
        public decimal RaceTimestamp { get; set; }
        public decimal NetTime { get; set; }
        public int Ranking { get; set; }

        public decimal SplitTimeFromAhead { get; set; }

        public decimal SplitTimeFromFirst { get; set; }

        public Sector() { }

        /// <summary>
        /// Sets the net time directly; RaceTimestamp stays 0.
        /// </summary>
        public Sector(decimal netTime)
        {
            this.NetTime = netTime;
        }

        /// <summary>
        /// Takes the running timestamp in milliseconds and converts it to seconds through float
        /// before chaining, so 65432 becomes about 65.432.
        /// </summary>
        public Sector(int raceTimestamp, decimal previousTimestamp) : this((decimal)(raceTimestamp / 1000.0f), previousTimestamp) { }

        /// <summary>
        /// previousTimestamp is the running time at the previous sector boundary. For example,
        /// 65.432 and 40.100 give a NetTime of 25.332.
        /// </summary>
        public Sector(decimal raceTimestamp, decimal previousTimestamp)
        {
            this.RaceTimestamp = raceTimestamp;

            //no data for race start timestamp, can't measure net sector time
            if (this.RaceTimestamp == 0)
            {
                // -1 cannot come from a later timestamp minus an earlier one, so it marks a net
                // time that is unknown.
                this.NetTime = -1;
            }
            //net sector time is running timestamp - prev running timestamp
            else
            {
                this.NetTime = this.RaceTimestamp - previousTimestamp;
            }
        }
    }

    public class Protocol
    {
        /// <summary>
        /// Message type codes sent as short values: 4 and 5 for the want-data and data messages, 6
        /// for the player list.
        /// </summary>
        public static short MHST_WANTDATA = 4;
        public static short MHST_DATA = 5;
        public static short DINT_PLAYERLIST = 6;
    }

    public class ChatMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the connection the message came from, so one handler attached to several servers
        /// can tell them apart.
        /// </summary>
        public ServerConnection ServerConnection;

        public string MessageText;
        public Color MessageColor;

        public ChatMessageEventArgs(ServerConnection conn, string message, Color color)
        {
            this.ServerConnection = conn;
            this.MessageText = message;
            this.MessageColor = color;
        }
    }

    public class LobbyUpdateEventArgs : EventArgs
    {
        public ServerConnection ServerConnection;

        public OnlineSession LobbyInfo;

        public LobbyUpdateEventArgs(ServerConnection conn, OnlineSession info)
        {
            this.ServerConnection = conn;
            this.LobbyInfo = info;
        }
    }

    public class PlayerIDAssignmentEventArgs : EventArgs
    {
        public ServerConnection ServerConnection;

        public int IdAssigned;

        public PlayerIDAssignmentEventArgs(ServerConnection conn, int id)
        {
            this.ServerConnection = conn;
            this.IdAssigned = id;
        }
    }

    /// <summary>
    /// The static dictionary is one table shared by all code in the process. Add throws on a
    /// duplicate session id, while the indexer replaces the existing entry.
    /// </summary>
    public class ServerConnections
    {
        //sessionid, connection
        public static Dictionary<string, ServerConnection> Connections { get; set; } = new Dictionary<string, ServerConnection>();
    }
}
