// Stand-in for SlimDX (not to be had here): DataStream, the real bytes of the arrays and
// structs that the demo hands to buffers.
using System;
using System.Runtime.InteropServices;

namespace SlimDX
{
    public class DataStream : IDisposable
    {
        internal byte[] Bytes { get; private set; }
        public long Position { get; set; }

        public DataStream(long sizeInBytes, bool canRead, bool canWrite)
        {
            Bytes = new byte[sizeInBytes];
        }

        /// <summary>A copy of the array's bytes, its elements laid end to end.</summary>
        public DataStream(Array userBuffer, bool canRead, bool canWrite)
        {
            Bytes = new byte[Marshal.SizeOf(userBuffer.GetType().GetElementType()) * userBuffer.Length];
            GCHandle pin = GCHandle.Alloc(userBuffer, GCHandleType.Pinned);
            try { Marshal.Copy(pin.AddrOfPinnedObject(), Bytes, 0, Bytes.Length); }
            finally { pin.Free(); }
        }

        public void Write<T>(T value) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (Position + size > Bytes.Length) throw new System.IO.EndOfStreamException();
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, p, false);
                Marshal.Copy(p, Bytes, (int)Position, size);
            }
            finally { Marshal.FreeHGlobal(p); }
            Position += size;
        }

        public void Close() { }
        public void Dispose() { }
    }
}
