// A stand-in for the game's lobby server, which is not rebuilt here. It speaks the wire layout
// written at the top of LibCalvevik's ServerConnection.cs, on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Extensions;
using LibCalvevik;

namespace Stubs
{
    /// <summary>
    /// A stand-in for the game's lobby server: answers lobby requests from the players that
    /// joined, gives each joining player an id, relays chat to every joined player and announces
    /// a leave. Start(port) listens on 127.0.0.1; Stop() closes every connection.
    /// </summary>
    public class LobbyServer : IDisposable
    {
        private static readonly Color LEAVE_COLOR = Color.FromArgb(224, 104, 32);

        private class Player
        {
            public int Id;
            public TcpClient Client;
            public string Name, Team, Car;
            public byte Flags, Transmission;
            public int Color;
        }

        // Every field below is guarded by lock (slots).
        private readonly Player[] slots = new Player[13];
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private int lastPlayerId;
        private TcpListener listener;

        public string TrackName { get; set; } = "Ruhrstadt";
        public byte GameMode { get; set; }
        public byte Laps { get; set; } = 3;
        public byte UnlockedCars { get; set; }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener?.Stop();
            lock (slots)
                foreach (TcpClient client in clients.ToList())
                    client.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (slots) clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // Stop() closed the listener.
        }

        /// <summary>
        /// One client's connection, until it leaves, disconnects or the server stops.
        /// </summary>
        private void Serve(TcpClient client)
        {
            Player player = null;
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    KeyValuePair<short, byte[]> frame = ServerConnection.ReadFrame(stream);
                    byte[] data = frame.Value;
                    if (frame.Key == ServerConnection.LEAVE)
                        break;
                    lock (slots)
                    {
                        if (frame.Key == Protocol.MHST_WANTDATA)
                        {
                            Send(client, Protocol.MHST_DATA, LobbyData());
                        }
                        else if (frame.Key == ServerConnection.JOIN && player == null)
                        {
                            int slot = Array.IndexOf(slots, null);
                            if (slot < 0) break; // The lobby is full.
                            player = new Player
                            {
                                Id = ++lastPlayerId,
                                Client = client,
                                Name = data.ReadString(0, 24),
                                Team = data.ReadString(24, 8),
                                Car = data.ReadString(32, 16),
                                Flags = data[48],
                                Transmission = data[49],
                                Color = data.ReadInt32(50)
                            };
                            slots[slot] = player;
                            Send(client, ServerConnection.PLAYERID, player.Id.ToByteArray());
                            Broadcast(Protocol.DINT_PLAYERLIST, LobbyData());
                        }
                        else if (frame.Key == ServerConnection.CHAT && player != null)
                        {
                            Broadcast(ServerConnection.CHAT, ChatData(player.Color, player.Name + ": " + data.ToASCIIString()));
                        }
                    }
                }
            }
            catch (Exception) { } // The client or Stop() closed the connection.
            lock (slots)
            {
                clients.Remove(client);
                if (player != null)
                {
                    slots[Array.IndexOf(slots, player)] = null;
                    Broadcast(ServerConnection.CHAT, ChatData(LEAVE_COLOR.ToArgb() & 0xFFFFFF, player.Name + " left the lobby."));
                    Broadcast(Protocol.DINT_PLAYERLIST, LobbyData());
                }
            }
            client.Close();
        }

        private void Broadcast(short messageCode, byte[] payload)
        {
            foreach (Player player in slots.Where(p => p != null))
                Send(player.Client, messageCode, payload);
        }

        private static void Send(TcpClient client, short messageCode, byte[] payload)
        {
            try { ServerConnection.WriteFrame(client.GetStream(), messageCode, payload); }
            catch (Exception) { } // A client that went away is dropped by its own Serve thread.
        }

        private static byte[] ChatData(int color, string text)
        {
            return color.ToByteArray().Concat(text.ToByteArray()).ToArray();
        }

        /// <summary>
        /// The lobby as MHST_DATA and DINT_PLAYERLIST carry it. No race runs here, so position,
        /// lap, races done and score stay 0.
        /// </summary>
        private byte[] LobbyData()
        {
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(Field(TrackName, 16));
                writer.Write(new byte[] { GameMode, Laps, (byte)slots.Length, UnlockedCars });
                foreach (Player player in slots)
                {
                    if (player == null)
                    {
                        writer.Write(new byte[ServerConnection.SLOT_LENGTH]);
                        continue;
                    }
                    writer.Write(Field(player.Name, 24));
                    writer.Write(Field(player.Team, 8));
                    writer.Write(Field(player.Car, 16));
                    writer.Write(new byte[] { player.Flags, player.Transmission, 0, 0 });
                    writer.Write((short)0);
                    writer.Write((short)0);
                    writer.Write(player.Color);
                }
                writer.Flush();
                return memory.ToArray();
            }
        }

        private static byte[] Field(string text, int length)
        {
            return (text ?? "").ToByteArray(length).Take(length).ToArray();
        }
    }
}
