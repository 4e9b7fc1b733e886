/*
 * Connects the sync Device to a loopback listener and plays the editor's end of the wire protocol
 * by hand. Editor listens before the device connects and checks and answers the greeting on a
 * task. Int, Key and Send build big-endian command messages, Read takes back what the device
 * sends, and each update(0) applies the commands that have arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Lorvetro.Tests
{
    /// <summary>The test stands in for the sync editor, on a loopback port of its own.</summary>
    public class DeviceTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once the listener is
        /// started.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        ushort Port { get { return (ushort)((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>Accepts the demo, checks its greeting and answers with the given one.</summary>
        Task<NetworkStream> Editor(string answer)
        {
            // Start runs on the calling thread, so the port is open before server_connect, however
            // late the task accepts.
            listener.Start();
            return Task.Run(() =>
            {
                NetworkStream s = listener.AcceptTcpClient().GetStream();
                Assert.Equal("hello, synctracker!", Encoding.UTF8.GetString(Read(s, 19)));
                s.Write(Encoding.UTF8.GetBytes(answer), 0, answer.Length);
                return s;
            });
        }

        static byte[] Read(Stream s, int count)
        {
            byte[] bytes = new byte[count];
            for (int got = 0; got < count; )
                got += s.Read(bytes, got, count - got);
            return bytes;
        }

        static byte[] Int(int value) { return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)); }

        static void Send(Stream s, params byte[][] parts)
        {
            byte[] message = parts.SelectMany(p => p).ToArray();
            s.Write(message, 0, message.Length);
            // The pause lets the bytes arrive before the next update reads them.
            Thread.Sleep(200);
        }

        static byte[] Key(int track, int row, float value, Key.KeyType type)
        {
            // A set-key message is 14 bytes: command 0, then track, row and the float's bit
            // pattern as big-endian ints, then the type byte.
            return new byte[] { 0 }.Concat(Int(track)).Concat(Int(row)).Concat(Int(BitConverter.ToInt32(BitConverter.GetBytes(value), 0))).Concat(new[] { (byte)type }).ToArray();
        }

        [Fact]
        public void TheEditorSetsKeysMovesAndPausesTheMusicAndSavesTheTracks()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(root, "data"));
            // Saving runs from src/bin/Release, and the asserts below find the track files in
            // root/data.
            Directory.CreateDirectory(Path.Combine(root, "src", "bin", "Release"));

            Audio audio = AudioTests.Music();
            Device device = new Device("sync", audio, Demo.Mode.SYNC);
            Task<NetworkStream> editor = Editor("hello, demo!");
            Assert.True(device.server_connect("localhost", Port));
            NetworkStream ed = editor.Result;

            device.sync_get_track("sun");
            Track fade = device.sync_get_track("fade");
            // Each track request is command 2, index, name length and name: 12 bytes for sun at
            // index 0 and 13 for fade at index 1.
            Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 0, 0, 0, 3, (byte)'s', (byte)'u', (byte)'n', 2, 0, 0, 0, 1, 0, 0, 0, 4, (byte)'f', (byte)'a', (byte)'d', (byte)'e' }, Read(ed, 25));

            // Fade, track 1, gets keys at rows 0, 10 and 20; then row 10 is deleted (command 1),
            // row 52 is set (command 3) and pause 0 resumes the music (command 4).
            Send(ed, Key(1, 0, 1.5f, Lorvetro.Key.KeyType.KeyLinear), Key(1, 10, 9.0f, Lorvetro.Key.KeyType.KeyStep), Key(1, 20, 3.5f, Lorvetro.Key.KeyType.KeyStep),
                 new byte[] { 1 }, Int(1), Int(10), new byte[] { 3 }, Int(52), new byte[] { 4, 0 });
            device.update(0);

            // With row 10 gone, row 10 is halfway along the linear key from 1.5 at row 0 to 3.5 at
            // row 20, giving 2.5.
            Assert.Equal(2.5f, fade.sync_get_val(10), 4);
            Assert.True(audio.IsPlaying);
            Assert.InRange(audio.bass_get_row(), 52.0, 60.0);
            // The device reports row 52 back as command 3 with the row.
            Assert.Equal(new byte[] { 3 }.Concat(Int(52)), Read(ed, 5));

            // Pause 1 stops the music, then command 5 saves the tracks.
            Send(ed, new byte[] { 4, 1, 5 });
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path.Combine(root, "src", "bin", "Release"));
            try { device.update(0); }
            finally { Directory.SetCurrentDirectory(cwd); }

            Assert.False(audio.IsPlaying);
            Track saved = new Track("fade");
            saved.load_data(Path.Combine(root, "data", "fade.track"));
            Assert.Equal(new[] { 0, 20 }, saved.keys.Select(k => k.Row));
            Assert.True(File.Exists(Path.Combine(root, "data", "sun.track")));
            Directory.Delete(root, true);
        }

        [Fact]
        public void AWrongGreetingOrNoEditorFailsTheConnection()
        {
            Task<NetworkStream> editor = Editor("hello, world");
            // The listener answers with the wrong greeting, so this connect fails; once it is
            // stopped the second connect finds nothing to accept.
            Assert.False(new Device("sync", AudioTests.Music(), Demo.Mode.SYNC).server_connect("localhost", Port));
            editor.Wait();
            listener.Stop();
            Assert.False(new Device("sync", AudioTests.Music(), Demo.Mode.SYNC).server_connect("localhost", Port));
        }

        [Fact]
        public void WhenTheEditorIsGoneFramesGoOnWhileTheReconnectFails()
        {
            Audio audio = AudioTests.Music();
            Device device = new Device("sync", audio, Demo.Mode.SYNC);
            Task<NetworkStream> editor = Editor("hello, demo!");
            Assert.True(device.server_connect("localhost", Port));
            editor.Result.Close();
            listener.Stop();

            audio.Play();
            for (int frame = 0; frame < 5; frame++)
            {
                Thread.Sleep(100);
                device.update(0);
            }
        }

        [Fact]
        public void CompoModeConnectsWithoutANetworkAndLoadsTheTrackFiles()
        {
            DemoTests.Values(Demo.Mode.COMPO);
            Device device = new Device("sync", AudioTests.Music(), Demo.Mode.COMPO);
            // No listener is started here, yet compo mode connects and reads the shipped track for
            // probes.
            Assert.True(device.server_connect("localhost", Port));
            Assert.Equal(3.0f, device.sync_get_track("probes").sync_get_val(100));
            device.update(0);
        }
    }
}
