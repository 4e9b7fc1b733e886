/*
 * Holds the Direct3D 11 device and per-frame render state: bound targets, their size, projection,
 * time values and a constant-buffer value. Every SetRenderTarget overload goes through one routine
 * that sizes the viewport, binds the views on the immediate context and optionally clears them.
 * The Set* helpers write fields of cb, and defaultConstants fills matrix and timing fields, so
 * values set earlier travel with it.
 */
using System;
using SlimDX;
using Resource = SlimDX.Direct3D11.Resource;
using SlimDX.Direct3D11;
using System.Runtime.CompilerServices;

namespace Lorvetro {

    public class RenderContext : IDisposable {
        public SlimDX.Direct3D11.Device d3d;
        private RenderTargetView rtv;
        private DepthStencilView dsv;
        private byte clearStencil = 0;
        public int rtw = 1920;
        public int rth = 1080;
        public Matrix proj;
        public float musicTime;
        public float time;
        private Viewport vp = new Viewport(0.0f, 0.0f, 1920.0f, 1080.0f);
        private Color4 clearColor = new Color4(0.0f, 0.1f, 0.11f, 0.12f);
        private float clearDepth = 1.0f;
        private ConstantBuffer cb;
        public RenderContext(ref SlimDX.Direct3D11.Device dev) {
            d3d = dev;
        }

        /// <summary>
        /// Disposes the device as well, so the context owns the device handed to its constructor;
        /// the views disposed are the ones bound last.
        /// </summary>
        public void Dispose() {
            if(rtv != null)
                rtv.Dispose();
            if(dsv != null)
                dsv.Dispose();
            if(d3d != null)
                d3d.Dispose();
        }

        /// <summary>
        /// Width and height update both the viewport and rtw/rth, which defaultConstants later
        /// packs into the constant buffer.
        /// </summary>
        private void InitRenderTargetInternal(RenderTargetView rtView, DepthStencilView dsView, int width, int height, bool clear) {
            vp.Width = width;
            vp.Height = height;
            rtw = width;
            rth = height;
            dsv = dsView;
            rtv = rtView;
            d3d.ImmediateContext.Rasterizer.SetViewports(vp);
            if(dsv == null)
                d3d.ImmediateContext.OutputMerger.SetTargets(rtv);
            else {
                d3d.ImmediateContext.OutputMerger.SetTargets(dsv, rtv);
                // Depth and stencil are cleared only when a depth view is bound; the color target
                // is cleared whenever clear is true.
                if(clear)
                    d3d.ImmediateContext.ClearDepthStencilView(dsv, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, clearDepth, clearStencil);
            }
            if(clear)
                d3d.ImmediateContext.ClearRenderTargetView(rtv, clearColor);
        }

        public void SetRenderTarget(RenderTargetView rtv, DepthStencilView dsv, int width, int height, bool clear = true) {
            InitRenderTargetInternal(rtv, dsv, width, height, clear);
        }

        public void SetRenderTarget(Texture tex, Texture depthTex, bool clear = true) {
            DepthStencilView dsv = null;
            // A null depth texture leaves dsv null, so only the color target is bound and cleared.
            if(depthTex != null)
                dsv = depthTex.DsView;

            InitRenderTargetInternal(tex.RtView, dsv, tex.width, tex.height, clear);
        }

        public void SetRenderTarget(Texture tex, bool clear = true) {
            InitRenderTargetInternal(tex.RtView, null, tex.width, tex.height, clear);
        }

        public void SetClearColor(float r, float g, float b, float a) {
            clearColor.Red = r;
            clearColor.Green = g;
            clearColor.Blue = b;
            clearColor.Alpha = a;
        }

        public void SetScaleBias(float sr, float sg, float sb, float bias) {
            cb.scaleBias.Red = sr;
            cb.scaleBias.Green = sg;
            cb.scaleBias.Blue = sb;
            cb.scaleBias.Alpha = bias;
        }

        public void SetSunBlurOverlay(float sun, float blur, float overlay) {
            cb.sunBlurOverlay.X = sun;
            cb.sunBlurOverlay.Y = blur;
            cb.sunBlurOverlay.Z = overlay;
            cb.sunBlurOverlay.W = 0;
        }

        public void defaultConstants(out ConstantBuffer cbout, ref Matrix modelView) {
            // Row-vector order: model-view is applied first, then the projection.
            cb.modelViewProjection = modelView * proj;
            cb.modelView = modelView;
            cb.billUp = cb.billRight = new Vector4(0.0f);
            cb.timeAmpRtwRth = new Vector4(time, 1.0f, rtw, rth);
            // Near and far are fixed at 1 and 100 here, whatever proj holds.
            cb.nearFarZ = new Vector4(1.0f, 100.0f, 0.0f, 0.0f);

            cbout = cb;
        }
    }
}
