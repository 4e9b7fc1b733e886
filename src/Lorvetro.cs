/*
 * Holds three helpers for the render side. Audio loads a music file fully into a pinned byte
 * array, plays it through a BASS memory stream and converts playback time to and from tracker rows
 * at a fixed 130 bpm with 8 rows per beat. Camera keeps eye, target and yaw, pitch and roll
 * angles, and builds left-handed view, world and projection matrices on each read. Glow blurs a
 * render target by alternating passes between two 16-bit float textures, then composites the
 * result with a final pass.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net.Sockets;
using Un4seen.Bass;
using Buffer = SlimDX.Direct3D11.Buffer;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.Windows;
using Resource = SlimDX.Direct3D11.Resource;
using ResourceOptionFlags = SlimDX.Direct3D11.ResourceOptionFlags;
using System.Media;

namespace Lorvetro
{
    public class Audio
    {
        private const double bpm = 130;
        private const int rpb = 8;
        /// <summary>
        /// Rows per second: 130 / 60 * 8 ≈ 17.33, so row 52 lies at 3.0 seconds.
        /// </summary>
        private const double row_rate = (bpm / 60) * rpb;

        private GCHandle _hGCFile;
        private int stream; // BASS stream handle
        private int fileLength;

        /// <summary>
        /// Static, so the last Play failure is shared by every instance; it changes only when Play
        /// fails.
        /// </summary>
        private static BASSError err;
        public BASSError Err
        {
            get
            {
                return err;
            }
        }

        public Audio(string fileName, int replayRate = 44100)
        {
            FileStream fs = File.OpenRead(fileName);
            fileLength = (int)fs.Length;
            byte[] file = new byte[fileLength];
            fs.Read(file, 0, fileLength);
            fs.Close();

            // Pinned because the stream reads the file straight from this memory for as long as
            // the stream exists; stop releases the pin after freeing the stream.
            _hGCFile = GCHandle.Alloc(file, GCHandleType.Pinned);

            // initialize BASS
            Bass.BASS_Init(-1, replayRate, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero);

            // create a stream
            stream = Bass.BASS_StreamCreateFile(_hGCFile.AddrOfPinnedObject(), 0, fileLength, BASSFlag.BASS_SAMPLE_FLOAT);
        }

        public bool Play()
        {
            // Returns false both when the stream was never created (handle 0) and when playing
            // fails, recording the BASS error code in either case.
            if (stream != 0)
            {
                if (Bass.BASS_ChannelPlay(stream, false))
                    return true;
            }

            err = Bass.BASS_ErrorGetCode();
            return false;
        }

        /// <summary>
        /// Frees the stream and then the pinned buffer, so the stream must not be played or seeked
        /// after this call.
        /// </summary>
        public void stop()
        {
            Bass.BASS_ChannelStop(stream);
            Bass.BASS_StreamFree(stream);
            _hGCFile.Free();
        }
        public void pause(bool b=true)
        {
            if (b)
            {
                Bass.BASS_ChannelPause(stream); 
            }
            else
            {
                // Restart is false, so playback resumes from the paused position.
                Bass.BASS_ChannelPlay(stream, false);
            }
        }

        public void bass_set_row(int row)
        {
            // Row to seconds, then to a byte offset in this stream's format; for example, row 52
            // gives 3.0 s and the byte position of 3 seconds.
            long pos = Bass.BASS_ChannelSeconds2Bytes(stream, row / row_rate);
            Bass.BASS_ChannelSetPosition(stream, pos, BASSMode.BASS_POS_BYTE);
        }

        public double bass_get_row()
        {
            long pos = Bass.BASS_ChannelGetPosition(stream, BASSMode.BASS_POS_BYTE);
            double time = Bass.BASS_ChannelBytes2Seconds(stream, pos);

            // Fractional row; at 1.5 s this is 26.0, and callers floor it.
            return time * row_rate;
        }

        public float bass_get_time()
        {
            long pos = Bass.BASS_ChannelGetPosition(stream, BASSMode.BASS_POS_BYTE);
            double time = Bass.BASS_ChannelBytes2Seconds(stream, pos);

            return (float)time;
        }

        public long Position
        {
            get 
            {
                // Uses BASS's default position mode, bytes, the same unit bass_set_row seeks with.
                return Bass.BASS_ChannelGetPosition(stream); 
            }
            set
            {
                Bass.BASS_ChannelSetPosition(stream, value);
            }
        }

        public bool IsPlaying
        {
            get
            {
                // Paused, stopped and stalled channels all report false.
                return Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_PLAYING;
            }
        }
    }
    class Camera
    {
        private Vector3 eye;
        private Vector3 target;
        
        private Vector3 up = Vector3.UnitY;
        private float yaw = 0f;
        private float pitch = 0f;
        private float roll = 0f;
        /// <summary>
        /// Vertical field of view in radians, used with aspect 1.25 and a depth range of 0.1 to 100
        /// in Projection.
        /// </summary>
        private float fov = 1.05f;
        private float aspect = 1.25f;
        private float near = 0.1f;
        private float far = 100.0f;

        public Camera()
        {
            eye = new Vector3(0, 1.0f, -5);
            target = new Vector3(0, 1.0f, 0);
        }

        public Camera(Vector3 e, Vector3 t)
        {
            eye = e;
            target = t;
        }

        /// <summary>
        /// The rotation vector maps X to yaw, Y to pitch and Z to roll, which feed World.
        /// </summary>
        public Camera(Vector3 e, Vector3 t, Vector3 rotate) : this(e,t)
        {
            yaw = rotate.X;
            pitch = rotate.Y;
            roll = rotate.Z;
        }

        public Vector3 Eye
        {
            get { return eye; }
            set { eye = value; }
        }
        public Vector3 Target
        {
            get { return target; }
            set { target = value; }
        }

        public Matrix View
        {
            get { return Matrix.LookAtLH(eye, target, up); }
        }

        public Matrix World
        {
            get { return Matrix.RotationYawPitchRoll(yaw, pitch, roll); }
        }

        public Matrix Projection
        {
            get { return Matrix.PerspectiveFovLH(fov, aspect, near, far); }
        }

        public float Yaw
        {
            set { yaw = value; }
        }
        public float Pitch
        {
            set { pitch = value; }
        }
        public float Roll
        {
            set { roll = value; }
        }
    }

    public class Glow : IDisposable
    {
        Texture sepGlow1;
        Texture sepGlow2;

        Mesh quad;
        Effect fx;

        public Glow(ref SlimDX.Direct3D11.Device d3d, Effect eff, int w, int h)
        {
            fx = eff;

            sepGlow1 = new Texture(d3d, Format.R16G16B16A16_Float, w, h, BindFlags.RenderTarget | BindFlags.ShaderResource);
            sepGlow2 = new Texture(d3d, Format.R16G16B16A16_Float, w, h, BindFlags.RenderTarget | BindFlags.ShaderResource);

            quad = new Mesh();
            quad.Quad();
        }

        public void Prepare(ref RenderContext ctx, ref Texture mainRt)
        {
            // The projection is set to identity for the full-screen quad passes and restored at
            // the end, so the caller's projection is unchanged afterwards.
            Matrix tmp = ctx.proj;
            ctx.proj = Matrix.Identity;

            EffectTechnique downSampleTechnique = fx.GetTechniqueByName("SeparableGlowDownSample");
            EffectTechnique horizontalTechnique = fx.GetTechniqueByName("SeparableGlowH");
            EffectTechnique verticalTechnique = fx.GetTechniqueByName("SeparableGlowV");

            ctx.SetRenderTarget(sepGlow1, true);
            quad.DrawMesh(ctx, fx, downSampleTechnique, mainRt, Matrix.Identity);
            // ClearState resets the context's bindings, so the texture just drawn into is no
            // longer bound as a target when the next pass reads it as input.
            ctx.d3d.ImmediateContext.ClearState();

            // Ten iterations of two horizontal passes each (20 in all) alternate between the
            // textures, and each iteration ends in sepGlow1. The vertical loop does the same, so
            // the finished glow is in sepGlow1.
            for (int i = 0; i < 10; i++)
            {	// Passes
                ctx.SetRenderTarget(sepGlow2, true);
                quad.DrawMesh(ctx, fx, horizontalTechnique, sepGlow1, Matrix.Identity);
                ctx.d3d.ImmediateContext.ClearState();
                ctx.SetRenderTarget(sepGlow1, true);
                quad.DrawMesh(ctx, fx, horizontalTechnique, sepGlow2, Matrix.Identity);
                ctx.d3d.ImmediateContext.ClearState();
            }

            for (int i = 0; i < 10; i++)
            {	// Passes
                ctx.SetRenderTarget(sepGlow2, false);
                quad.DrawMesh(ctx, fx, verticalTechnique, sepGlow1, Matrix.Identity);
                ctx.d3d.ImmediateContext.ClearState();
                ctx.SetRenderTarget(sepGlow1, false);
                quad.DrawMesh(ctx, fx, verticalTechnique, sepGlow2, Matrix.Identity);
                ctx.d3d.ImmediateContext.ClearState();
            }

            ctx.proj = tmp;
        }

        /// <summary>
        /// Holds the blurred result only after Prepare has run.
        /// </summary>
        public Texture GlowTex() { return sepGlow1;  }

        public void Draw(RenderContext ctx)
        {
            quad.DrawMesh(ctx, fx, fx.GetTechniqueByName("SeparableGlowLastPass"), sepGlow1, Matrix.Identity);
        }

        public void Dispose()
        {
            if (sepGlow1 != null) sepGlow1.Dispose();
            if (sepGlow2 != null) sepGlow2.Dispose();
            // This also disposes the effect passed to the constructor, so the caller must not use
            // or dispose that effect afterwards.
            if (fx != null) fx.Dispose();
            if (quad != null) quad.Dispose();
        }
    }
}
