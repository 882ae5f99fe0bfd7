using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// A connection to one game lobby server over TCP.
    ///
    /// Wire layout (little-endian). Every message is a frame: Int16 message code, Int16 frame
    /// length (header included), then the payload.
    ///   MHST_WANTDATA (4), client to server, no payload: asks for the lobby data.
    ///   MHST_DATA (5) and DINT_PLAYERLIST (6), server to client: the lobby. TrackName 16 bytes,
    ///     GameMode, Laps, MaxPlayers, UnlockedCars (one byte each), then 13 player slots of
    ///     SLOT_LENGTH bytes: PlayerName 24, TeamName 8, CarName 16, Flags, Transmission,
    ///     CurrentPosition, CurrentLap (one byte each), RacesDone Int16, Score Int16,
    ///     PlayerColor Int32 (0x00RRGGBB). An empty slot has an empty name. DATA answers
    ///     WANTDATA; DINT_PLAYERLIST is sent to every joined player when the lobby changes.
    ///   JOIN (1), client to server: PlayerName 24, TeamName 8, CarName 16, Flags,
    ///     Transmission, PlayerColor Int32.
    ///   PLAYERID (2), server to client: the Int32 id given to the player that joined.
    ///   CHAT (3), client to server: the text; server to client: Int32 colour (0x00RRGGBB),
    ///     then the text ("Name: text" for chat, a notice otherwise).
    ///   LEAVE (7), client to server, no payload.
    /// Strings are ASCII, padded with 0x00 to their field length.
    /// </summary>
    public class ServerConnection : IDisposable
    {
        public const short JOIN = 1;
        public const short PLAYERID = 2;
        public const short CHAT = 3;
        public const short LEAVE = 7;
        public const int HEADER_LENGTH = 4;
        public const int LOBBY_LENGTH = 20;
        public const int SLOT_LENGTH = 60;
        private const int TIMEOUT_MS = 3000;
        private const int PING_INTERVAL_MS = 10000;

        private readonly string address;
        private readonly int port;
        private readonly object lobbyLock = new object();
        private TcpClient lobbyClient;
        private bool disposed;

        public string Name { get; set; }
        /// <summary>
        /// The nickname that the connection joins the lobby with.
        /// </summary>
        public string pName { get; set; }
        public string SessionID { get; } = Guid.NewGuid().ToString();
        /// <summary>
        /// True once the server has given this connection a player id, until it leaves.
        /// </summary>
        public bool Established { get; private set; }
        public OnlineSession LobbyInfo { get; set; }
        public List<ChatMessageEventArgs> ChatHistory { get; } = new List<ChatMessageEventArgs>();
        public HashSet<string> PlayersSeen { get; } = new HashSet<string>();
        public Thread PingThread { get; set; }
        public object ServerListViewItem { get; set; }

        public event EventHandler<LobbyUpdateEventArgs> ServerLobbyReplied;
        public event EventHandler<ChatMessageEventArgs> ChatMessageReceived;
        public event EventHandler<PlayerIDAssignmentEventArgs> PlayerIDAssigned;
        public event EventHandler<LobbyUpdateEventArgs> LobbyInfoUpdated;

        public ServerConnection(string name, string address, int port, string nickname)
        {
            Name = name;
            this.address = address;
            this.port = port;
            pName = nickname;
            lock (ServerConnections.Connections)
                ServerConnections.Connections[SessionID] = this;
        }

        /// <summary>
        /// Asks once for the lobby data on a connection of its own. Null when the server does not
        /// answer within the timeout.
        /// </summary>
        public OnlineSession GetLobbyInfoOnce()
        {
            try
            {
                using (TcpClient client = Connect())
                {
                    NetworkStream stream = client.GetStream();
                    WriteFrame(stream, Protocol.MHST_WANTDATA, new byte[0]);
                    while (true)
                    {
                        KeyValuePair<short, byte[]> frame = ReadFrame(stream);
                        if (frame.Key == Protocol.MHST_DATA)
                            return ParseLobby(frame.Key, frame.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), $"{address}:{port}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The ping thread's body: asks for the lobby data until the connection is disposed and
        /// reports every answer, a null LobbyInfo when there was none.
        /// </summary>
        public void RequestLobbyInfoLoop()
        {
            while (!disposed)
            {
                LobbyInfo = GetLobbyInfoOnce();
                ServerLobbyReplied?.Invoke(this, new LobbyUpdateEventArgs(this, LobbyInfo));
                Thread.Sleep(PING_INTERVAL_MS);
            }
        }

        public void RequestLobbyInfo_Legacy()
        {
            OnlineSession info = GetLobbyInfoOnce();
            if (info == null) return;
            LobbyInfo = info;
            LobbyInfoUpdated?.Invoke(this, new LobbyUpdateEventArgs(this, info));
        }

        /// <summary>
        /// Joins the lobby on a lasting connection, with the active profile's team, car and
        /// colour. Does nothing while already joined.
        /// </summary>
        public void EnterLobby()
        {
            TcpClient client;
            lock (lobbyLock)
            {
                if (lobbyClient != null) return;
                client = lobbyClient = Connect();
                lobbyClient.ReceiveTimeout = 0;
            }
            Profile profile = Profiles.activeProfile;
            byte[] join = (pName ?? "").ToByteArray(24).Take(24)
                .Concat((profile?.TeamName ?? "").ToByteArray(8).Take(8))
                .Concat((profile?.CarName ?? "").ToByteArray(16).Take(16))
                .Concat(new byte[] { 0x02, (byte)(profile?.CarTransmission == "Manual" ? 0 : 1) })
                .Concat(((profile?.PlayerColor.ToArgb() ?? 0) & 0xFFFFFF).ToByteArray()).ToArray();
            // The reader starts first, so a join that fails to send also ends in its cleanup.
            Thread reader = new Thread(() => ReadLobby(client)) { IsBackground = true };
            reader.Start();
            Send(JOIN, join);
        }

        public void LeaveLobby()
        {
            TcpClient client;
            lock (lobbyLock)
            {
                client = lobbyClient;
                lobbyClient = null;
                Established = false;
            }
            if (client == null) return;
            try { WriteFrame(client.GetStream(), LEAVE, new byte[0]); } catch (Exception) { }
            client.Close();
        }

        public void Leave()
        {
            LeaveLobby();
        }

        public void SendChat(string text)
        {
            Send(CHAT, text.ToByteArray());
        }

        public void Dispose()
        {
            disposed = true;
            LeaveLobby();
        }

        private TcpClient Connect()
        {
            TcpClient client = new TcpClient { ReceiveTimeout = TIMEOUT_MS, SendTimeout = TIMEOUT_MS };
            try
            {
                if (!client.ConnectAsync(address, port).Wait(TIMEOUT_MS))
                    throw new TimeoutException("No answer from the server.");
            }
            catch (Exception)
            {
                client.Close();
                throw;
            }
            return client;
        }

        private void Send(short messageCode, byte[] payload)
        {
            TcpClient client = lobbyClient;
            if (client == null) throw new InvalidOperationException("Not in the lobby.");
            lock (client) WriteFrame(client.GetStream(), messageCode, payload);
        }

        /// <summary>
        /// The lobby connection's reader thread, until the server or LeaveLobby closes it.
        /// </summary>
        private void ReadLobby(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    KeyValuePair<short, byte[]> frame = ReadFrame(stream);
                    byte[] payload = frame.Value;
                    if (frame.Key == PLAYERID)
                    {
                        Established = true;
                        PlayerIDAssigned?.Invoke(this, new PlayerIDAssignmentEventArgs(this, payload.ReadInt32(0)));
                    }
                    else if (frame.Key == CHAT)
                    {
                        int rgb = payload.ReadInt32(0);
                        var args = new ChatMessageEventArgs(this, payload.Skip(4).ToArray().ToASCIIString(), Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF));
                        lock (ChatHistory)
                        {
                            ChatHistory.Add(args);
                            ChatMessageReceived?.Invoke(this, args);
                        }
                    }
                    else if (frame.Key == Protocol.DINT_PLAYERLIST || frame.Key == Protocol.MHST_DATA)
                    {
                        LobbyInfo = ParseLobby(frame.Key, payload);
                        LobbyInfoUpdated?.Invoke(this, new LobbyUpdateEventArgs(this, LobbyInfo));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), $"{address}:{port}: {ex.Message}");
            }
            lock (lobbyLock)
            {
                if (lobbyClient == client)
                {
                    lobbyClient = null;
                    Established = false;
                }
            }
            client.Close();
        }

        public static void WriteFrame(Stream stream, short messageCode, byte[] payload)
        {
            byte[] frame = BitConverter.GetBytes(messageCode)
                .Concat(BitConverter.GetBytes((short)(HEADER_LENGTH + payload.Length)))
                .Concat(payload).ToArray();
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Reads one whole frame; its message code and payload.
        /// </summary>
        public static KeyValuePair<short, byte[]> ReadFrame(Stream stream)
        {
            byte[] header = ReadExactly(stream, HEADER_LENGTH);
            short length = (short)header.ReadInt16(2);
            return new KeyValuePair<short, byte[]>((short)header.ReadInt16(0), ReadExactly(stream, length - HEADER_LENGTH));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException("The server closed the connection.");
                read += n;
            }
            return buffer;
        }

        private static OnlineSession ParseLobby(short messageType, byte[] data)
        {
            OnlineLobby lobby = new OnlineLobby
            {
                MessageType = messageType,
                Size = (short)(HEADER_LENGTH + data.Length),
                TrackName = data.ReadString(0, 16),
                GameMode = data[16],
                Laps = data[17],
                MaxPlayers = data[18],
                UnlockedCars = data[19]
            };
            for (int i = 0; i < lobby.Players.Length; i++)
            {
                int slot = LOBBY_LENGTH + i * SLOT_LENGTH;
                string playerName = data.ReadString(slot, 24);
                if (string.IsNullOrEmpty(playerName)) continue;
                lobby.Players[i] = new OnlinePlayer
                {
                    PlayerName = playerName,
                    TeamName = data.ReadString(slot + 24, 8),
                    CarName = data.ReadString(slot + 32, 16),
                    Flags = data[slot + 48],
                    Transmission = (Car.Transmission)data[slot + 49],
                    CurrentPosition = data[slot + 50],
                    CurrentLap = data[slot + 51],
                    RacesDone = data.ReadInt16(slot + 52),
                    Score = data.ReadInt16(slot + 54),
                    PlayerColor = data.ReadInt32(slot + 56)
                };
            }
            return new OnlineSession { PlayerList = lobby };
        }
    }
}
