/*
 * Builds the music player, an optional sync-tracker link and the render engine in Setup, then Run
 * plays the music from a paused start, blocks in the engine's render loop and stops the music when
 * it returns. Setup must run before Run.
 */
using System;
using SlimDX;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.Windows;
using MessageBox = System.Windows.Forms.MessageBox;
using Resource = SlimDX.Direct3D11.Resource;
using ResourceOptionFlags = SlimDX.Direct3D11.ResourceOptionFlags;

using System.Windows.Forms;
using Un4seen.Bass;

using Buffer = SlimDX.Direct3D11.Buffer;


namespace Lorvetro
{
    public class Demo
    {
        public enum Mode { COMPO, SYNC };
        Audio _audio;
        Engine _engine;
        Device _device;
        

        readonly string HOST = "localhost";
        readonly ushort PORT = 1338;

        public Demo() { }
        
        public bool Setup(SetupValues SetupValues,string MusicPath, bool EnableTracker = true)
        { 
            bool success = true;

            //Audio Setup
            Cursor.Hide();
            _audio = new Audio(MusicPath);

            // Without the tracker, _device stays null, the engine receives null and no connection
            // is attempted.
            if(EnableTracker) _device = new Device("sync", _audio, SetupValues.DemoMode);
            _engine = new Engine(SetupValues, _audio, _device);

            // Setup Rocket
            if (_device != null) success &= _device.server_connect(HOST, PORT);

            return success;
        }

        public void Run()
        {
            _audio.Play();              // Start Music
            // Paused right after starting, so the render loop begins with the music halted until
            // something resumes it.
            _audio.pause();             // Start Paused

            _engine.Render(_audio);     // Start Render Loop

            // This also frees the stream and its pinned file buffer.
            _audio.stop();
        }
    }  
}
