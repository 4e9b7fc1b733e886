using SlimDX.DXGI;

namespace Lorvetro
{
    /// <summary>
    /// The display and run settings that BootStrap hands to Demo and Engine.
    /// </summary>
    public struct SetupValues
    {
        public ModeDescription Mode;
        public bool WindowMode;
        /// <summary>The sample count of the swap chain.</summary>
        public int FSAA;
        public Demo.Mode DemoMode;
    }
}
