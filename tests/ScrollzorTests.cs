/*
 * Builds the scrolltext from the font files under data. One test draws it once on a hardware
 * Direct3D 11 device bound to a form that is never shown, and passes if nothing throws. The other
 * leaves out one letter's files and expects construction to fail.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SlimDX.D3DCompiler;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using Xunit;

namespace Lorvetro.Tests
{
    public class ScrollzorTests
    {
        [Fact]
        public void TheScrolltextIsBuiltFromTheShippedFontsAndDrawn()
        {
            // Called only to move to the test binaries, so the shader, texture and font paths
            // resolve.
            DemoTests.Values(Demo.Mode.COMPO);
            using (Form form = new Form())
            {
                SlimDX.Direct3D11.Device device;
                SwapChain swapChain;
                SlimDX.Direct3D11.Device.CreateWithSwapChain(DriverType.Hardware, DeviceCreationFlags.None,
                    new SwapChainDescription { OutputHandle = form.Handle, SampleDescription = new SampleDescription(1, 0) }, out device, out swapChain);
                RenderContext ctx = new RenderContext(ref device);
                Effect effect = new Effect(device, ShaderBytecode.CompileFromFile("shaders/TexTri.fx", "fx_5_0", ShaderFlags.None, EffectFlags.None));

                using (Texture detail = new Texture(device, "data/hex.png", Format.Unknown))
                using (Scrollzor text = new Scrollzor())
                {
                    text.Draw(ctx, 2.0f, detail, effect, effect.GetTechniqueByName("RenderLit"));
                }
            }
        }

        [Fact]
        public void AMissingLetterFailsTheScrolltext()
        {
            string shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            foreach (string file in Directory.GetFiles(shipped, "font_*"))
                if (!Path.GetFileName(file).StartsWith("font_l-"))
                    File.Copy(file, Path.Combine(dir, "data", Path.GetFileName(file)));

            Directory.SetCurrentDirectory(dir);
            try { Assert.Throws<FileNotFoundException>(() => new Scrollzor()); }
            finally { Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); Directory.Delete(dir, true); }
        }
    }
}
