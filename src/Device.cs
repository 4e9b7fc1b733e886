/*
 * Speaks a sync-tracker editor's TCP protocol: server_connect exchanges greeting strings,
 * sync_get_track creates each named track once in the shared Sync store and fills it, and update
 * drains every pending command byte and reports the music's current row back. All integers on the
 * wire are big-endian 32-bit values. In COMPO mode no socket is ever opened: connecting reports
 * success, tracks load from files and update returns at once. Outside COMPO mode server_connect
 * must run before update, because update reads the socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.Windows;
using Resource = SlimDX.Direct3D11.Resource;
using ResourceOptionFlags = SlimDX.Direct3D11.ResourceOptionFlags;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

namespace Lorvetro
{
    /// <summary>
    /// Data Driven Signal Creator
    ///
    /// This Class is Useful for Abstracting away what Device Data will drive
    /// rendering and musical events.
    /// </summary>
    public class Device
    {

        // [Server] Commands
        private const byte SET_KEY = 0;
        private const byte DELETE_KEY = 1;
        private const byte GET_TRACK = 2;
        private const byte SET_ROW = 3;
        private const byte PAUSE = 4;
        private const byte SAVE_TRACKS = 5;

        /// <summary>
        /// Handshake strings: the client sends CLIENT_GREET's bytes, and the connection is accepted
        /// only if the next SERVER_GREET-length bytes match SERVER_GREET exactly.
        /// </summary>
        private static readonly string CLIENT_GREET = "hello, synctracker!";
        private static readonly string SERVER_GREET = "hello, demo!";

        /// <name>Private Members</name>
        /// <remarks>
        /// Defines the Sync Base Data used to track with the sync_tracker.
        /// </remarks>
        private String sbase;
        private Sync data;
        private TcpClient sock;
        Audio audio;
        /// <summary>
        /// Last row sent to the editor; update sends SET_ROW only when the current row differs from
        /// it.
        /// </summary>
        int row;
        /// <summary>
        /// True in COMPO mode, where all network traffic is skipped.
        /// </summary>
        bool compo;

        public Device(String sbase, Audio audio, Demo.Mode runMode)
        {
            this.sbase = sbase;
            this.data = new Sync();
            this.sock = null;
            this.audio = audio;
            this.row = 0;

            compo = false;
            if (runMode == Demo.Mode.COMPO)
                compo = true;
        }

        public bool server_connect(String host, UInt16 nport)
        {

            // In Compo Mode, we do not sync to server, as
            // Simulate Being Connected.
            if (compo)
                return true; 

            try
            {
                sock = new TcpClient(host, nport);
            }
            catch
            {
                Console.WriteLine("Ouch: Network connection failed!");
                return false;
            }
            NetworkStream ns = sock.GetStream();
            byte[] server_greet = new byte[SERVER_GREET.Length];


            // Exchange Protocol Header
            ns.Write(str2bytes(CLIENT_GREET, CLIENT_GREET.Length), 0, CLIENT_GREET.Length);
            read_all(ns, server_greet, SERVER_GREET.Length);
            // If the peer closes early, read_all leaves the rest of the buffer zero, so the text
            // cannot match and the socket is closed.
            string s = new string(bytes2char(server_greet));

            //succesfull connect.
            if (s == SERVER_GREET)
            {
                return true;
            }

            sock.Client.Close();
            return false;
        }

        public Track sync_get_track(String name)
        {
            // FindTrack gives a negative index for an unknown name. The index found or created is
            // also the track's id in GET_TRACK, SET_KEY and DELETE_KEY messages.
            int idx = data.FindTrack(name);

            if (idx >= 0)
            {
                return data.Tracks[idx];
            }
            else
            {
                idx = data.CreateTrack(name);
                Track track = data.Tracks[idx];
                if( compo ) {
                    // In COMPO mode, keys come from data/<name>.track relative to the working
                    // directory. Otherwise the track starts empty and its keys arrive later as
                    // SET_KEY messages handled in update.
                    track.load_data("data/" + name + ".track");
                }else{
                    request_track_data(name, idx);
                }
                return track;
            }
        }

        /// <summary>
        /// GET_TRACK message: the command byte, a big-endian track index, a big-endian name length
        /// in UTF-8 bytes, then the name bytes.
        /// </summary>
        private void request_track_data(String name, int idx)
        {
            byte[] n = int2bytes(idx);
            int len = Encoding.UTF8.GetByteCount(name);
            byte[] sz = int2bytes(len);
            // Sized by the UTF-8 byte count, not the character count; for example, a 4-character
            // name with one two-byte character gives len 5.
            byte[] str = str2bytes(name, len);

            NetworkStream s = sock.GetStream();
            s.WriteByte(GET_TRACK);
            s.Write(n, 0, 4);
            s.Write(sz, 0, 4);
            s.Write(str, 0, len);
        }

        /// <summary>
        /// Clears every known track's keys and asks the newly connected editor for each track again
        /// under the same index, so a reconnection repopulates all tracks.
        /// </summary>
        private void purge_and_rerequest()
        {

             // Replace Sync Data
            foreach (Track track in data.Tracks)
            {
                string name = track.name;
                int idx = data.FindTrack(name);
                track.keys.Clear();
                request_track_data(name, idx);
            }
        }


        /// <summary>
        /// Reconnects after the editor has gone: closes the old client, runs the handshake again
        /// and re-requests all tracks only if the new socket is connected.
        /// </summary>
        private void sync_connect(String host = "localhost", UInt16 port = 1338)
        {
            //shutdown old socket: it is no longer connected but still holds its handle
            sock.Close();

            // Create New Server Connection
            server_connect(host, port);

            // strip old track, so that we dont overwrite
            if (!sock.Connected) return;
            purge_and_rerequest();
        }

        public void update(int r)
        {
            if (compo) return;

            // Connect to SyncTracker if not Connected
            // Note: Timing between sending msgs
            if (!sock.Connected)
            {
                sync_connect();
                // The editor is still away: try again on the next frame.
                if (!sock.Connected) return;
            }

            NetworkStream s = sock.GetStream();
            // -1 marks that no SET_ROW arrived during this call; otherwise it holds the row the
            // editor asked for.
            int recv_row = -1;

            // Process All Pending MSGs from Client / Daemon
            while (s.DataAvailable)
            {
                byte cmd = (byte)s.ReadByte();
                switch (cmd)
                {
                    case SET_KEY:
                        handle_set_key_cmd();
                        break;
                    case DELETE_KEY:
                        handle_del_key_cmd();
                        break;
                    case SET_ROW:
                        {
                            byte[] row_buf = new byte[4];
                            read_all(sock.GetStream(), row_buf, 4);
                            // The editor's row is applied at once as a seek into the music.
                            recv_row = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(row_buf, 0));
                            set_row(recv_row);
                        }
                        break;
                    case PAUSE:
                        {
                            byte flag = (byte)sock.GetStream().ReadByte();
                            // Any nonzero flag pauses the music; zero resumes it.
                            if (flag > 0)
                            {
                                Pause(true);
                            }
                            else
                            {
                                Pause(false);
                            }
                        }
                        break;
                    case SAVE_TRACKS:
                        save_tracks();
                        break;
                }
            }

            if (audio.IsPlaying)
            {
                if (recv_row == -1)
                    recv_row =(int)Math.Floor(audio.bass_get_row());

                // A row that came from SET_ROW is echoed back too, but only if it differs from the
                // last row sent. Nothing is sent while the music is not playing.
                if (sock.Connected && row != recv_row)
                {
                    int rowx = IPAddress.HostToNetworkOrder(recv_row);
                    try
                    {
                        s.WriteByte(SET_ROW);
                        s.Write(BitConverter.GetBytes(rowx), 0, 4);
                        // Stored only after both writes succeed, so a failed send is tried again
                        // with the same row later.
                        row = recv_row;
                    }
                    catch (System.IO.IOException)
                    {
                        // The editor has gone; the socket is no longer connected, so the next
                        // update reconnects.
                    }
                }
            }
        }

        private void save_tracks()
        {
            foreach (Track t in data.Tracks)
            {
                // Each track is written to a file named after it, under a relative path three
                // levels above the working directory.
                t.save_data("../../../data/" + t.name + ".track");
            }
        }

        private void handle_del_key_cmd()
        {
        
            int track;
            byte[] data = new byte[4]; 
    
            NetworkStream ns = sock.GetStream();
            // DELETE_KEY payload: the big-endian track index and then the row, both read through
            // one reused 4-byte buffer.
            read_all(ns, data, 4);
            track = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 0));
            read_all(ns, data, 4);
            int row = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, 0));
            this.data.Tracks[track].sync_del_key(row);
        }

        private void handle_set_key_cmd()
        {
            /* Read Message Payload */
            int track, row;
            byte[] data_buf;
            Key k;

            NetworkStream ns = sock.GetStream();
            data_buf = new byte[13];
            // SET_KEY payload of 13 bytes: the track index (bytes 0-3), the row (4-7) and the
            // value bits (8-11), all big-endian, then the key type byte at 12.
            read_all(ns, data_buf, 13);

            track = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data_buf, 0));
            row = BitConverter.ToInt32(data_buf, 4);
            row = IPAddress.NetworkToHostOrder(row);

            uint bits;
            float val;

            bits = BitConverter.ToUInt32(data_buf, 8);
            // The value arrives as the big-endian bit pattern of a 32-bit float. Its bytes are
            // swapped to host order through an int and then reinterpreted as a float, not
            // numerically converted.
            bits = (uint)IPAddress.NetworkToHostOrder((int)bits);

            byte[] bits_buf = BitConverter.GetBytes(bits);
            val = BitConverter.ToSingle(bits_buf, 0);

            Key.KeyType type = (Key.KeyType)data_buf[12];
            k = new Key(row, val, type);


            // The track index is used directly; it is the index that sync_get_track sent in
            // GET_TRACK for that track.
            Track t = this.data.Tracks[track];
            t.sync_set_key(k);
        }

        #region Obsolete Bass API Write Access (Seek)
        /// <summary>
        /// Pause and set_row carry the editor's PAUSE and SET_ROW commands through to the audio
        /// player.
        /// </summary>
        public void Pause(bool flag)
        {
            audio.pause(flag);
        }
        public void set_row(int row)
        {
            audio.bass_set_row(row);
        }
        public bool bass_is_playing()
        {
            return audio.IsPlaying;
        }

        #endregion
        /// <comment>
        /// Misc Utility Functions
        /// </comment>
        /// 

        private byte[] int2bytes(int i)
        {
            // Big-endian bytes of i; for example, 5 becomes 00 00 00 05.
            byte[] b = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(i));
            return b;
        }
        private byte[] str2bytes(string s, int len)
        {
            // len must be at least the encoded byte count or CopyTo throws; shorter text leaves
            // trailing zero bytes.
            byte[] b = new byte[len];
            UTF8Encoding encoding = new UTF8Encoding();
            encoding.GetBytes(s).CopyTo(b, 0);
            return b;
        }
        private char[] bytes2char(byte[] s)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetChars(s);
        }
        /// <summary>
        /// Reads until len bytes have come, as a message may arrive in several segments; stops
        /// early only when the connection has closed.
        /// </summary>
        private void read_all(NetworkStream ns, byte[] b, int len)
        {
            for (int got = 0, n; got < len; got += n)
                if ((n = ns.Read(b, got, len - got)) == 0) return;
        }
    }
}
