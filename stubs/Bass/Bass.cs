// Stand-in for BASS (Un4seen.Bass, not to be had here). The sound device is a stand-in: a stream
// made from a file in memory is a channel whose byte position advances with real time while it
// plays, as stereo float samples at the rate BASS_Init was given. Nothing is decoded or sounded.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Un4seen.Bass
{
    [Flags]
    public enum BASSInit { BASS_DEVICE_DEFAULT = 0 }
    [Flags]
    public enum BASSFlag { BASS_SAMPLE_FLOAT = 256 }
    public enum BASSMode { BASS_POS_BYTE = 0 }
    public enum BASSActive { BASS_ACTIVE_STOPPED = 0, BASS_ACTIVE_PLAYING = 1, BASS_ACTIVE_PAUSED = 3 }
    public enum BASSError { BASS_OK = 0, BASS_ERROR_FILEOPEN = 2, BASS_ERROR_HANDLE = 5, BASS_ERROR_POSITION = 7, BASS_ERROR_INIT = 8, BASS_ERROR_ALREADY = 14 }

    public static class Bass
    {
        const int BytesPerFrame = 2 * sizeof(float);

        class Channel
        {
            public int Rate;
            public BASSActive State;
            public long Start;              // the byte position when the clock last started
            public readonly Stopwatch Clock = new Stopwatch();

            public long Position
            {
                get { return Start + (long)(Clock.Elapsed.TotalSeconds * Rate) * BytesPerFrame; }
            }
        }

        static readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();
        static int initRate;
        static int nextHandle = 1;
        static BASSError error;

        static bool Fail(BASSError code) { error = code; return false; }

        static bool Find(int handle, out Channel channel)
        {
            lock (channels)
            {
                if (channels.TryGetValue(handle, out channel)) { error = BASSError.BASS_OK; return true; }
            }
            return Fail(BASSError.BASS_ERROR_HANDLE);
        }

        public static BASSError BASS_ErrorGetCode() { return error; }

        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            if (initRate != 0) return Fail(BASSError.BASS_ERROR_ALREADY);
            initRate = freq;
            error = BASSError.BASS_OK;
            return true;
        }

        /// <summary>A stopped channel at position 0; 0 when BASS has no device or there is no data.</summary>
        public static int BASS_StreamCreateFile(IntPtr memory, long offset, long length, BASSFlag flags)
        {
            if (initRate == 0) { Fail(BASSError.BASS_ERROR_INIT); return 0; }
            if (memory == IntPtr.Zero || length <= 0) { Fail(BASSError.BASS_ERROR_FILEOPEN); return 0; }
            lock (channels)
            {
                channels[nextHandle] = new Channel { Rate = initRate };
                error = BASSError.BASS_OK;
                return nextHandle++;
            }
        }

        /// <summary>Starts or resumes; with restart the position goes back to 0.</summary>
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            Channel c;
            if (!Find(handle, out c)) return false;
            c.Start = restart ? 0 : c.Position;
            c.Clock.Restart();
            c.State = BASSActive.BASS_ACTIVE_PLAYING;
            return true;
        }

        static bool Halt(int handle, BASSActive state)
        {
            Channel c;
            if (!Find(handle, out c)) return false;
            c.Start = c.Position;
            c.Clock.Reset();
            c.State = state;
            return true;
        }

        public static bool BASS_ChannelPause(int handle) { return Halt(handle, BASSActive.BASS_ACTIVE_PAUSED); }
        public static bool BASS_ChannelStop(int handle) { return Halt(handle, BASSActive.BASS_ACTIVE_STOPPED); }

        /// <summary>Frees a stream: its handle is no longer valid.</summary>
        public static bool BASS_StreamFree(int handle)
        {
            lock (channels)
            {
                if (channels.Remove(handle)) { error = BASSError.BASS_OK; return true; }
            }
            return Fail(BASSError.BASS_ERROR_HANDLE);
        }

        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            Channel c;
            return Find(handle, out c) ? c.State : BASSActive.BASS_ACTIVE_STOPPED;
        }

        public static long BASS_ChannelGetPosition(int handle, BASSMode mode = BASSMode.BASS_POS_BYTE)
        {
            Channel c;
            return Find(handle, out c) ? c.Position : -1;
        }

        /// <summary>Seeks to the whole sample frame at or before pos; a playing channel plays on from there.</summary>
        public static bool BASS_ChannelSetPosition(int handle, long pos, BASSMode mode = BASSMode.BASS_POS_BYTE)
        {
            Channel c;
            if (!Find(handle, out c)) return false;
            if (pos < 0) return Fail(BASSError.BASS_ERROR_POSITION);
            c.Start = pos - pos % BytesPerFrame;
            if (c.State == BASSActive.BASS_ACTIVE_PLAYING) c.Clock.Restart();
            return true;
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            Channel c;
            return Find(handle, out c) ? (long)(pos * c.Rate) * BytesPerFrame : -1;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            Channel c;
            return Find(handle, out c) ? (double)pos / (c.Rate * BytesPerFrame) : -1;
        }
    }
}
