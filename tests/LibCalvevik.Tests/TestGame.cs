using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LibCalvevik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibCalvevik.Tests
{
    /// <summary>
    /// A temporary game folder (one holding motor.exe) that Game.Folder points at while a test runs.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        public string Folder { get; }

        public TestGame()
        {
            Folder = Path.Combine(Path.GetTempPath(), "calvevik-" + Guid.NewGuid().ToString("N"));
            foreach (string sub in new[] { "Game", "Demos", "HiScores", "AddressBook", "League", @"League\Profiles", "Data", "Movies", @"Sounds\CarHorns" })
                Directory.CreateDirectory(Path.Combine(Folder, sub));
            File.WriteAllBytes(Path.Combine(Folder, "motor.exe"), new byte[0]);
            Game.Folder = Folder;
            Profiles.activeProfile = null;
        }

        /// <summary>
        /// A port on 127.0.0.1 where nothing listens, for a stand-in server (or for none).
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string PathOf(string relativePath) => Folder + @"\" + relativePath;

        public string Write(string relativePath, string text)
        {
            File.WriteAllText(PathOf(relativePath), text);
            return PathOf(relativePath);
        }

        /// <summary>
        /// A mono 16-bit PCM WAV of 22050 Hz holding a few silent samples.
        /// </summary>
        public string WriteWav(string relativePath)
        {
            using (var writer = new BinaryWriter(File.Create(PathOf(relativePath))))
            {
                writer.Write("RIFF".ToCharArray()); writer.Write(44); writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(22050);
                writer.Write(44100); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data".ToCharArray()); writer.Write(8); writer.Write(new byte[8]);
            }
            return PathOf(relativePath);
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
