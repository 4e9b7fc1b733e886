using System;
using SlimDX.DXGI;

namespace Lorvetro
{
    static class Program
    {
        /// <summary>
        /// Windowed at 1280x720 with one sample; the first argument "sync" plays with the sync editor.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            SetupValues values = new SetupValues();
            values.Mode = new ModeDescription { Width = 1280, Height = 720, Format = Format.R8G8B8A8_UNorm };
            values.WindowMode = true;
            values.FSAA = (int)FSAA.ONE;
            values.DemoMode = args.Length > 0 && args[0] == "sync" ? Demo.Mode.SYNC : Demo.Mode.COMPO;
            new BootStrap().Runner(values);
        }
    }
}
