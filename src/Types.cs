/*
 * Shared types: a constant buffer laid out byte for byte for a shader, antialiasing sample counts,
 * a playback-control interface and a callback delegate.
 */
using System;
using SlimDX;
using System.Runtime.InteropServices;

namespace Lorvetro
{
    /// <summary>
    /// Explicit offsets fix the layout: two 64-byte matrices, then six 16-byte vectors, for 224
    /// bytes in total, a multiple of 16 as constant buffers require.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ConstantBuffer
    {
        [FieldOffset( 0)] public Matrix modelViewProjection;
        [FieldOffset( 64)] public Matrix modelView;
        [FieldOffset( 128)] public Vector4 billUp;
        [FieldOffset( 144)] public Vector4 billRight;
        [FieldOffset( 160)] public Vector4 timeAmpRtwRth;
        [FieldOffset( 176)] public Vector4 nearFarZ;
        [FieldOffset( 192)] public Color4 scaleBias;
        [FieldOffset(208)] public Vector4 sunBlurOverlay;
    }

    public enum FSAA
    {
        /// <summary>
        /// Each value equals its sample count.
        /// </summary>
        ONE = 1,
        TWO = 2,
        FOUR = 4,
        EIGHT = 8
    }

    interface ISyncTrackable
    {        
        void Pause(Boolean b);
        void SetRow(int row);
        void IsPlaying();
    }

    /// <summary>
    /// A delegate that is called by run.
    /// </summary>
    public delegate void RunD(SetupValues SetupValues);

}
