/*
 * Exposes Run as a RunD delegate through Runner; calling it sets up the Demo with the given values
 * and music file, and runs it only when Setup returns true.
 */
using System.Windows.Forms;
using SlimDX;
using SlimDX.DXGI;
using SlimDX.D3DCompiler;
using SlimDX.Windows;
using SlimDX.Direct3D11;
using Resource = SlimDX.Direct3D11.Resource;


namespace Lorvetro {
    internal class BootStrap {
        private Demo Demo;
        private RunD _runRef;
        public BootStrap() {
            _runRef = Run;
            Demo = new Demo();
        }

        public void Run(SetupValues SetupValues) {
            if(Demo.Setup(SetupValues, "data/oyneimorket2010.mp3", true)) {
                Demo.Run();
            }
        }

        public RunD Runner {
            get { return _runRef; }
        }

    }
}
