/*
 * Wraps a single-mip Direct3D 11 2D texture, which is either created empty with the caller's bind
 * flags or loaded from an image file. It hands out shader resource, render target and depth
 * stencil views for that texture. Each view is created on its first property read, from the device
 * stored at construction, and then cached. Depth-stencil textures get a typeless resource format
 * and a readable shader-view format, both chosen by the mapping helpers.
 */
using System;
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using System.Diagnostics;

namespace Lorvetro
{
    public class Texture : IDisposable
    {
        /// <summary>
        /// Only the sized constructor sets these; the file-loading constructor leaves both at zero.
        /// </summary>
        public int width, height;
        /// <summary>
        /// Holds the format as passed in, not the typeless one the resource may use, and view
        /// descriptions are built from it. It is zero when a file is loaded without an override.
        /// </summary>
        private SlimDX.DXGI.Format format;
        private SlimDX.Direct3D11.Texture2D texture;
        private SlimDX.Direct3D11.Device device;
        private SlimDX.Direct3D11.ShaderResourceView textureView;
        private SlimDX.Direct3D11.RenderTargetView renderTargetView;
        private SlimDX.Direct3D11.DepthStencilView depthStencilView;
        /// <summary>
        /// The sized constructor fills this in, and TexView uses it when it creates the shader
        /// view.
        /// </summary>
        private SlimDX.Direct3D11.ShaderResourceViewDescription srDesc;

        public SlimDX.Direct3D11.ShaderResourceView TexView
        {
            get
            {
                // stupid resource eviction crap
                if (textureView == null)
                {
                    // A failure is only traced, so the property returns null and the next read
                    // tries again.
                    try
                    {
                        textureView = new ShaderResourceView(device, texture, srDesc);
                    }
                    catch (System.Exception e)
                    {
                        Trace.Write(e);
                    }
                }
                return textureView;
            }
        }

        public SlimDX.Direct3D11.RenderTargetView RtView
        {
            //Have to provide renderTargetViewDescription
            get {
                // Created on first read. A failure is shown in a message box and traced, and
                // leaves the property returning null until a later read succeeds.
                if (renderTargetView == null)
                {
                    
                    try
                    {
                        RenderTargetViewDescription r = new RenderTargetViewDescription();
                        r.ArraySize = 1;
                        r.DepthSliceCount = 0;
                        r.Dimension = RenderTargetViewDimension.Texture2D;
                        r.ElementOffset = 0;
                        // Uses the byte size from formatSize, for example 8 for
                        // R16G16B16A16_Float. A format outside its list throws, and the catch
                        // below handles it.
                        r.ElementWidth = formatSize(this.format);
                        r.FirstArraySlice = 0;
                        r.FirstDepthSlice = 0;
                        r.Format = this.format;
                        r.MipSlice = 0;

                        renderTargetView = new RenderTargetView(device, texture, r);
                    }
                    catch (System.Exception e)
                    {
                        System.Windows.Forms.MessageBox.Show(e.Message + (e.InnerException != null ? e.InnerException.Message : ""));
                        Trace.Write(e);
                    }
                }
                return renderTargetView;
            }
        }

        public SlimDX.Direct3D11.DepthStencilView DsView
        {
            get
            {
                // Creation is not inside a try here, so any failure goes on to the caller.
                if (depthStencilView == null)
                {
                    DepthStencilViewDescription ds = new DepthStencilViewDescription();
                    ds.ArraySize = 1;
                    ds.Dimension = DepthStencilViewDimension.Texture2D;
                    ds.FirstArraySlice = 0;
                    ds.Flags = DepthStencilViewFlags.None;
                    ds.MipSlice = 0;
                    // The typed depth format reads the typeless resource that the constructor
                    // creates for depth-stencil bind flags.
                    ds.Format = this.format;

                    depthStencilView = new DepthStencilView(device, texture, ds);
                }
                return depthStencilView;
            }
        }

        /// <summary>
        /// Maps a format to the typeless one the resource is created with, so the same memory can
        /// be viewed as depth and as shader input. Any format not listed throws.
        /// </summary>
        private Format typeLessTextureView(Format fmt)
        {
            // this would normally be where we check through a platform/hardware capability
            // list to determine which one to use. This is just a hardcoded patch for now
            switch (fmt)
            {
                case Format.D32_Float:
                    return Format.R32_Typeless;
                case Format.D24_UNorm_S8_UInt:
                    return Format.R24G8_Typeless;
                case Format.R8G8B8A8_UNorm:
                    return Format.R8G8B8A8_Typeless;
                case Format.B8G8R8A8_UNorm:
                    return Format.B8G8R8A8_Typeless;
                case Format.R16G16B16A16_Float:
                    return Format.R16G16B16A16_Typeless;
                default:
                    throw new System.Exception("Sagaen om Isfolket exception");
            }
        }

        /// <summary>
        /// Maps a format to the one used by the shader resource view; it differs from
        /// typeLessTextureView for the depth formats, which a view reads as typed colour.
        /// </summary>
        private Format typeLessShaderView(Format fmt)
        {
            // this would normally be where we check through a platform/hardware capability
            // list to determine which one to use. This is just a hardcoded patch for now
            switch (fmt)
            {
                case Format.D32_Float:
                    return Format.R32_Float;
                case Format.D24_UNorm_S8_UInt:
                    return Format.R24_UNorm_X8_Typeless;
                case Format.R8G8B8A8_UNorm:
                    return Format.R8G8B8A8_Typeless;
                case Format.B8G8R8A8_UNorm:
                    return Format.B8G8R8A8_Typeless;
                case Format.R16G16B16A16_Float:
                    return Format.R16G16B16A16_Typeless;
                default:
                    throw new System.Exception("Hotell Caesarion exception");
            }
        }

        /// <summary>
        /// Bytes per element: 4 for the 32-bit formats and 8 for four 16-bit floats. Any other
        /// format throws.
        /// </summary>
        private int formatSize(Format fmt)
        {
            switch (fmt)
            {
                case Format.D32_Float:
                    return 4;
                case Format.R8G8B8A8_UNorm:
                case Format.B8G8R8A8_UNorm:
                    return 4;
                case Format.R16G16B16A16_Float:
                    return 8;
                default:
                    throw new System.Exception("Østkantfolk exception");
            }
        }

        /// <summary>
        /// Creates an empty single-sample texture with one mip level and no CPU access. Its views
        /// stay null until first read.
        /// </summary>
        public Texture(SlimDX.Direct3D11.Device device, SlimDX.DXGI.Format format, int width, int height, BindFlags bf)
        {
            this.format = format;
            this.width = width;
            this.height = height;

            Texture2DDescription desc = new Texture2DDescription();
            desc.ArraySize = 1;
            desc.CpuAccessFlags = CpuAccessFlags.None;
            desc.BindFlags = bf;
            desc.OptionFlags = ResourceOptionFlags.None;
            desc.Usage = ResourceUsage.Default;
            // For depth-stencil use, D24_UNorm_S8_UInt becomes R24G8_Typeless, so the depth view
            // and the shader view can read the same memory differently.
            desc.Format = bf.HasFlag(BindFlags.DepthStencil) ? typeLessTextureView(this.format) : this.format;
            desc.Width = this.width;
            desc.Height = this.height;
            desc.SampleDescription = new SampleDescription(1, 0);
            desc.MipLevels = 1;
            texture = new Texture2D(device, desc);
            
            textureView = null;
            renderTargetView = null;
            depthStencilView = null;
            this.device = device;

            srDesc = new ShaderResourceViewDescription();
            // The shader view reads the depth part: D32_Float becomes R32_Float. Formats that are
            // not depth formats are used as given.
            srDesc.Format = bf.HasFlag(BindFlags.DepthStencil) ? typeLessShaderView(this.format) : this.format;
            srDesc.Dimension = ShaderResourceViewDimension.Texture2D;
            srDesc.MipLevels = 1;
            srDesc.MostDetailedMip = 0;
        }

        /// <summary>
        /// Loads an immutable, shader-only texture from an image file, with a full mip chain built
        /// by a box filter. The shader view is created at once.
        /// </summary>
        public Texture(SlimDX.Direct3D11.Device device, string texName, SlimDX.DXGI.Format formatOverride = 0)
        {
            format = formatOverride;
            // hardcode some defaults
            ImageLoadInformation li = ImageLoadInformation.FromDefaults();
            // With a zero override, the format stays the one chosen by the load defaults.
            if (format != 0) li.Format = format;
            li.BindFlags = BindFlags.ShaderResource;
            li.Usage = ResourceUsage.Immutable;
            li.MipLevels = 0;
            li.MipFilterFlags = FilterFlags.Box;
            texture = Texture2D.FromFile(device, texName, li);
            textureView = new ShaderResourceView(device, texture);
            
            renderTargetView = null;
            depthStencilView = null;

            this.device = device;
        }

            
        /// <summary>
        /// Releases any views that exist and the texture. Views that were never read stay null and
        /// are skipped.
        /// </summary>
        public void Dispose()
        {
            if (textureView != null) textureView.Dispose();
            if (texture != null) texture.Dispose();
            if (renderTargetView != null) renderTargetView.Dispose();
            if (depthStencilView != null) depthStencilView.Dispose();
        }
    }
}
