// Stand-in for the sync editor (the host program that commands the demo in sync mode, not to be
// had here). It listens on 127.0.0.1 for one demo at a time, answers its greeting, prints each
// track the demo asks for and each row it reports, and sends what is typed on standard input:
//   key TRACK ROW VALUE TYPE   set a key (TYPE 0 step, 1 linear, 2 smooth, 3 ramp)
//   del TRACK ROW              delete a key
//   row N                      move the demo to row N
//   pause 1 | pause 0          pause or resume the demo
//   save                       make the demo save its tracks
// TRACK is the index the demo gave when it asked for the track.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SyncEditor
{
    static class Program
    {
        const string ClientGreet = "hello, synctracker!";
        const string ServerGreet = "hello, demo!";
        const byte SetKey = 0, DeleteKey = 1, GetTrack = 2, SetRow = 3, Pause = 4, SaveTracks = 5;

        static NetworkStream demo;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1338;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                byte[] message;
                try { message = Encode(line); }
                catch (FormatException) { message = null; }
                NetworkStream to = demo;
                if (message == null)
                    Console.WriteLine("? key TRACK ROW VALUE TYPE | del TRACK ROW | row N | pause 1|0 | save");
                else if (to == null)
                    Console.WriteLine("no demo is connected");
                else
                    to.Write(message, 0, message.Length);
            }
        }

        static void Serve(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream s = client.GetStream();
                    try
                    {
                        if (Encoding.UTF8.GetString(ReadExactly(s, ClientGreet.Length)) != ClientGreet)
                        {
                            Console.WriteLine("refused a client that did not greet as a demo");
                            continue;
                        }
                        byte[] greet = Encoding.UTF8.GetBytes(ServerGreet);
                        s.Write(greet, 0, greet.Length);
                        Console.WriteLine("demo connected");
                        demo = s;
                        for (int cmd = s.ReadByte(); cmd >= 0; cmd = s.ReadByte())
                        {
                            if (cmd == GetTrack)
                            {
                                int index = ReadInt(s);
                                Console.WriteLine("track " + index + " " + Encoding.UTF8.GetString(ReadExactly(s, ReadInt(s))));
                            }
                            else if (cmd == SetRow)
                                Console.WriteLine("row " + ReadInt(s));
                            else
                                throw new IOException("unknown command " + cmd);
                        }
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    demo = null;
                    Console.WriteLine("demo disconnected");
                }
            }
        }

        /// <summary>A typed line as the demo's handlers read it: big-endian ints and float bits.</summary>
        static byte[] Encode(string line)
        {
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            MemoryStream m = new MemoryStream();
            switch (w.Length > 0 ? w[0] : "")
            {
                case "key" when w.Length == 5:
                    m.WriteByte(SetKey);
                    WriteInt(m, int.Parse(w[1]));
                    WriteInt(m, int.Parse(w[2]));
                    WriteInt(m, BitConverter.ToInt32(BitConverter.GetBytes(float.Parse(w[3], CultureInfo.InvariantCulture)), 0));
                    m.WriteByte(byte.Parse(w[4]));
                    break;
                case "del" when w.Length == 3:
                    m.WriteByte(DeleteKey);
                    WriteInt(m, int.Parse(w[1]));
                    WriteInt(m, int.Parse(w[2]));
                    break;
                case "row" when w.Length == 2:
                    m.WriteByte(SetRow);
                    WriteInt(m, int.Parse(w[1]));
                    break;
                case "pause" when w.Length == 2:
                    m.WriteByte(Pause);
                    m.WriteByte(byte.Parse(w[1]));
                    break;
                case "save" when w.Length == 1:
                    m.WriteByte(SaveTracks);
                    break;
                default:
                    return null;
            }
            return m.ToArray();
        }

        static void WriteInt(Stream s, int value)
        {
            s.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, 4);
        }

        static int ReadInt(Stream s)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadExactly(s, 4), 0));
        }

        static byte[] ReadExactly(Stream s, int count)
        {
            byte[] bytes = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(bytes, got, count - got)) == 0) throw new IOException("the demo closed the connection");
            return bytes;
        }
    }
}
