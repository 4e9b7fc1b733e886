// Stand-in for SlimDX.DXGI (the display device is not to be had here): the swap chain keeps its
// description and a back buffer, and Present shows nothing but waits for the next 60 Hz frame.
using System;
using System.Diagnostics;
using System.Threading;
using SlimDX.Direct3D11;

namespace SlimDX.DXGI
{
    public enum Format
    {
        Unknown = 0, R32G32B32A32_Float = 2, R32G32B32_Float = 6, R16G16B16A16_Typeless = 9, R16G16B16A16_Float = 10,
        R32G32_Float = 16, R8G8B8A8_Typeless = 27, R8G8B8A8_UNorm = 28, R32_Typeless = 39, D32_Float = 40, R32_Float = 41, R32_UInt = 42,
        R24G8_Typeless = 44, D24_UNorm_S8_UInt = 45, R24_UNorm_X8_Typeless = 46, B8G8R8A8_UNorm = 87, B8G8R8A8_Typeless = 90
    }
    public enum DisplayModeScaling { Unspecified }
    public enum DisplayModeScanlineOrdering { Unspecified }
    public enum SwapEffect { Discard }
    [Flags]
    public enum Usage { RenderTargetOutput = 32 }
    [Flags]
    public enum SwapChainFlags { AllowModeSwitch = 2 }
    [Flags]
    public enum PresentFlags { None = 0 }
    [Flags]
    public enum WindowAssociationFlags { None = 0 }

    public struct SampleDescription
    {
        internal int Count, Quality;
        public SampleDescription(int count, int quality) { Count = count; Quality = quality; }
    }

    public struct ModeDescription
    {
        public int Width, Height;
        public Format Format;
        public DisplayModeScaling Scaling;
        public DisplayModeScanlineOrdering ScanlineOrdering;
    }

    public struct SwapChainDescription
    {
        public int BufferCount;
        public ModeDescription ModeDescription;
        public bool IsWindowed;
        public IntPtr OutputHandle;
        public SampleDescription SampleDescription;
        public SwapEffect SwapEffect;
        public Usage Usage;
        public SwapChainFlags Flags;
    }

    public class Output { }

    public class Factory : IDisposable
    {
        /// <summary>
        /// Does nothing here, where the real factory uses these flags to set which window keys,
        /// such as Alt+Enter, DXGI handles.
        /// </summary>
        public void SetWindowAssociation(IntPtr handle, WindowAssociationFlags flags) { }
        public void Dispose() { }
    }

    public class SwapChain : IDisposable
    {
        const double FrameSeconds = 1.0 / 60.0;
        readonly Stopwatch clock = Stopwatch.StartNew();

        public SlimDX.Direct3D11.Device Device { get; private set; }
        internal SwapChainDescription Description { get; private set; }
        internal bool IsFullScreen { get; private set; }
        internal Texture2D BackBuffer { get; private set; }

        internal SwapChain(SlimDX.Direct3D11.Device device, SwapChainDescription description)
        {
            Device = device;
            Description = description;
            BackBuffer = new Texture2D(device, new Texture2DDescription
            {
                Width = description.ModeDescription.Width, Height = description.ModeDescription.Height,
                Format = description.ModeDescription.Format, BindFlags = BindFlags.RenderTarget, SampleDescription = description.SampleDescription
            });
        }

        /// <summary>
        /// Only records the flag, where the real swap chain moves the output into or out of full
        /// screen.
        /// </summary>
        public void SetFullScreenState(bool isFullScreen, Output target) { IsFullScreen = isFullScreen; }

        public void ResizeTarget(ModeDescription mode)
        {
            // Only the stored mode changes: no window or display is resized, and the back buffer
            // keeps its first size.
            SwapChainDescription d = Description;
            d.ModeDescription = mode;
            Description = d;
        }

        /// <summary>With a sync interval, waits for that many 60 Hz frames to begin.</summary>
        public void Present(int syncInterval, PresentFlags flags)
        {
            if (syncInterval <= 0) return;
            double now = clock.Elapsed.TotalSeconds;
            double next = (Math.Floor(now / FrameSeconds) + syncInterval) * FrameSeconds;
            Thread.Sleep(TimeSpan.FromSeconds(next - now));
        }

        public void Dispose() { }
    }
}
