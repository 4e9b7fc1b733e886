// Stand-in for SlimDX.Direct3D11 (the renderer and its device are not to be had here): it keeps
// what the demo hands it and draws nothing. The effect knows the techniques and variables that
// its effect file declares, and refuses the others, as the real one does.
using System;
using System.Collections.Generic;
using SlimDX.D3DCompiler;
using SlimDX.DXGI;

namespace SlimDX.Direct3D11
{
    [Flags]
    public enum BindFlags { VertexBuffer = 1, IndexBuffer = 2, ConstantBuffer = 4, ShaderResource = 8, RenderTarget = 32, DepthStencil = 64 }
    public enum ResourceUsage { Default, Immutable }
    [Flags]
    public enum CpuAccessFlags { None = 0 }
    [Flags]
    public enum ResourceOptionFlags { None = 0 }
    [Flags]
    public enum DepthStencilClearFlags { Depth = 1, Stencil = 2 }
    [Flags]
    public enum FilterFlags { Box = 5 }
    [Flags]
    public enum DepthStencilViewFlags { None = 0 }
    public enum PrimitiveTopology { TriangleList = 4 }
    public enum DriverType { Hardware = 1 }
    [Flags]
    public enum DeviceCreationFlags { None = 0 }
    public enum ShaderResourceViewDimension { Texture2D = 4 }
    public enum RenderTargetViewDimension { Texture2D = 4 }
    public enum DepthStencilViewDimension { Texture2D = 3 }

    public class Device : IDisposable
    {
        public DeviceContext ImmediateContext { get; } = new DeviceContext();

        public static void CreateWithSwapChain(DriverType driverType, DeviceCreationFlags flags, SwapChainDescription description,
                                               out Device device, out SwapChain swapChain)
        {
            if (description.OutputHandle == IntPtr.Zero) throw new ArgumentException("The swap chain has no window.");
            device = new Device();
            swapChain = new SwapChain(device, description);
        }

        public void Dispose() { }
    }

    public abstract class Resource : IDisposable
    {
        public static T FromSwapChain<T>(SwapChain swapChain, int index) where T : Resource
        {
            // The index is ignored, and every call gives back the same back buffer object that was
            // made with the swap chain.
            return (T)(Resource)swapChain.BackBuffer;
        }

        public virtual void Dispose() { }
    }

    public struct Texture2DDescription
    {
        public int Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public struct ImageLoadInformation
    {
        public Format Format;
        public BindFlags BindFlags;
        public ResourceUsage Usage;
        public int MipLevels;
        public FilterFlags MipFilterFlags;

        public static ImageLoadInformation FromDefaults()
        {
            return new ImageLoadInformation { BindFlags = BindFlags.ShaderResource, MipFilterFlags = FilterFlags.Box };
        }
    }

    public class Texture2D : Resource
    {
        internal Texture2DDescription Description { get; private set; }
        internal byte[] FileBytes { get; private set; }

        public Texture2D(Device device, Texture2DDescription description)
        {
            // The description is kept unchecked, where the real device refuses, for instance, a
            // zero width or height.
            Description = description;
        }

        /// <summary>Reads the image file, so a missing one fails here.</summary>
        public static Texture2D FromFile(Device device, string fileName, ImageLoadInformation loadInfo)
        {
            // Only the bytes are read and nothing is decoded, so any readable file is taken and
            // the description gets no width or height from it.
            byte[] bytes = System.IO.File.ReadAllBytes(fileName);
            return new Texture2D(device, new Texture2DDescription { Format = loadInfo.Format, BindFlags = loadInfo.BindFlags, Usage = loadInfo.Usage }) { FileBytes = bytes };
        }
    }

    public class BufferDescription
    {
        internal int SizeInBytes, StructureByteStride;
        internal ResourceUsage Usage;
        internal BindFlags BindFlags;

        public BufferDescription(int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags cpuAccessFlags,
                                 ResourceOptionFlags optionFlags, int structureByteStride)
        {
            SizeInBytes = sizeInBytes;
            Usage = usage;
            BindFlags = bindFlags;
            StructureByteStride = structureByteStride;
        }
    }

    public class Buffer : Resource
    {
        internal BufferDescription Description { get; private set; }
        internal byte[] Data { get; private set; }

        /// <summary>Takes SizeInBytes bytes from the stream, which must hold them.</summary>
        public Buffer(Device device, DataStream data, BufferDescription description)
        {
            if (description.SizeInBytes <= 0 || data.Bytes.Length < description.SizeInBytes)
                throw new ArgumentException("The buffer's data does not fill its " + description.SizeInBytes + " bytes.");
            Description = description;
            Data = new byte[description.SizeInBytes];
            Array.Copy(data.Bytes, Data, Data.Length);
        }
    }

    public struct ShaderResourceViewDescription
    {
        public Format Format;
        public ShaderResourceViewDimension Dimension;
        public int MipLevels, MostDetailedMip;
    }

    public struct RenderTargetViewDescription
    {
        public Format Format;
        public RenderTargetViewDimension Dimension;
        public int ArraySize, DepthSliceCount, ElementOffset, ElementWidth, FirstArraySlice, FirstDepthSlice, MipSlice;
    }

    public struct DepthStencilViewDescription
    {
        public Format Format;
        public DepthStencilViewDimension Dimension;
        public DepthStencilViewFlags Flags;
        public int ArraySize, FirstArraySlice, MipSlice;
    }

    public abstract class ResourceView : IDisposable
    {
        internal Resource Resource { get; private set; }

        protected ResourceView(Resource resource)
        {
            if (resource == null) throw new ArgumentNullException("resource");
            Resource = resource;
        }

        public void Dispose() { }
    }

    public class ShaderResourceView : ResourceView
    {
        /// <summary>
        /// Both constructors ignore the description; the real ones build the view from it and fail
        /// when it does not fit the resource.
        /// </summary>
        public ShaderResourceView(Device device, Resource resource) : base(resource) { }
        public ShaderResourceView(Device device, Resource resource, ShaderResourceViewDescription description) : base(resource) { }
    }

    public class RenderTargetView : ResourceView
    {
        public RenderTargetView(Device device, Resource resource) : base(resource) { }
        public RenderTargetView(Device device, Resource resource, RenderTargetViewDescription description) : base(resource) { }
    }

    public class DepthStencilView : ResourceView
    {
        public DepthStencilView(Device device, Resource resource, DepthStencilViewDescription description) : base(resource) { }
    }

    public struct Viewport
    {
        internal float X, Y;
        public float Width, Height;
        public Viewport(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
    }

    public struct InputElement
    {
        internal string SemanticName;
        internal int SemanticIndex, AlignedByteOffset, Slot;
        internal Format Format;

        public InputElement(string name, int index, Format format, int offset, int slot)
        {
            SemanticName = name; SemanticIndex = index; Format = format; AlignedByteOffset = offset; Slot = slot;
        }
    }

    public class InputLayout : IDisposable
    {
        internal InputElement[] Elements { get; private set; }

        public InputLayout(Device device, ShaderSignature signature, InputElement[] elements)
        {
            // Only the signature's presence is checked; the real device also matches each element
            // against the shader's inputs and fails on a mismatch.
            if (signature == null) throw new ArgumentNullException("signature");
            Elements = elements;
        }

        public void Dispose() { }
    }

    public struct VertexBufferBinding
    {
        public Buffer Buffer { get; private set; }
        internal int Stride { get; private set; }
        internal int Offset { get; private set; }

        public VertexBufferBinding(Buffer buffer, int stride, int offset) : this() { Buffer = buffer; Stride = stride; Offset = offset; }
    }

    public class InputAssemblerWrapper
    {
        public InputLayout InputLayout { get; set; }
        public PrimitiveTopology PrimitiveTopology { get; set; }
        internal Buffer IndexBuffer;
        internal VertexBufferBinding[] VertexBuffers = new VertexBufferBinding[0];

        /// <summary>
        /// The format and offset are not kept, so DrawIndexed below counts each index as 4 bytes.
        /// </summary>
        public void SetIndexBuffer(Buffer indexBuffer, Format format, int offset) { IndexBuffer = indexBuffer; }
        public void SetVertexBuffers(int firstSlot, params VertexBufferBinding[] bindings) { VertexBuffers = bindings ?? new VertexBufferBinding[0]; }
    }

    public class RasterizerWrapper
    {
        internal Viewport[] Viewports = new Viewport[0];
        public void SetViewports(params Viewport[] viewports) { Viewports = viewports; }
    }

    public class OutputMergerWrapper
    {
        internal RenderTargetView[] RenderTargets = new RenderTargetView[0];
        internal DepthStencilView DepthStencil;

        public void SetTargets(params RenderTargetView[] targets) { SetTargets(null, targets); }
        public void SetTargets(DepthStencilView depth, params RenderTargetView[] targets) { DepthStencil = depth; RenderTargets = targets; }
    }

    public class ShaderWrapper
    {
        internal Buffer[] ConstantBuffers = new Buffer[14];
        public void SetConstantBuffer(Buffer buffer, int slot) { ConstantBuffers[slot] = buffer; }
    }

    public class DeviceContext
    {
        public InputAssemblerWrapper InputAssembler { get; private set; }
        public RasterizerWrapper Rasterizer { get; private set; }
        public OutputMergerWrapper OutputMerger { get; private set; }
        public ShaderWrapper VertexShader { get; private set; }
        public ShaderWrapper PixelShader { get; private set; }
        internal EffectPass AppliedPass;

        public DeviceContext() { ClearState(); }

        public void ClearState()
        {
            InputAssembler = new InputAssemblerWrapper();
            Rasterizer = new RasterizerWrapper();
            OutputMerger = new OutputMergerWrapper();
            VertexShader = new ShaderWrapper();
            PixelShader = new ShaderWrapper();
            AppliedPass = null;
        }

        public void Flush() { }
        public void ClearRenderTargetView(RenderTargetView view, Color4 color) { }
        public void ClearDepthStencilView(DepthStencilView view, DepthStencilClearFlags flags, float depth, byte stencil) { }

        /// <summary>Draws nothing, but refuses a draw that the bound state could not make.</summary>
        public void DrawIndexed(int indexCount, int startIndex, int baseVertex)
        {
            if (AppliedPass == null || InputAssembler.InputLayout == null || InputAssembler.IndexBuffer == null)
                throw new InvalidOperationException("A draw needs an applied pass, an input layout and an index buffer.");
            // The real device throws nothing on a draw; missing state or indices past the buffer's
            // end are at most reported by its debug layer.
            if ((startIndex + indexCount) * 4 > InputAssembler.IndexBuffer.Description.SizeInBytes)
                throw new ArgumentOutOfRangeException("indexCount");
        }
    }

    public class EffectPassDescription
    {
        public ShaderSignature Signature { get; internal set; }
    }

    public class EffectPass
    {
        readonly EffectTechnique technique;
        internal EffectPass(EffectTechnique technique) { this.technique = technique; }

        public EffectPassDescription Description
        {
            get { return new EffectPassDescription { Signature = technique.IsValid ? new ShaderSignature() : null }; }
        }

        public void Apply(DeviceContext context)
        {
            if (!technique.IsValid) throw new InvalidOperationException("The effect has no technique " + technique.Name + ".");
            context.AppliedPass = this;
        }
    }

    public class EffectTechnique
    {
        internal string Name { get; private set; }
        internal bool IsValid { get; private set; }
        internal EffectTechnique(string name, bool valid) { Name = name; IsValid = valid; }

        /// <summary>
        /// The index is ignored, so any index gives a pass, where the real technique gives an
        /// invalid one past its last pass.
        /// </summary>
        public EffectPass GetPassByIndex(int index) { return new EffectPass(this); }
    }

    public class EffectResourceVariable
    {
        readonly EffectVariable variable;
        internal EffectResourceVariable(EffectVariable variable) { this.variable = variable; }
        internal ShaderResourceView Resource;

        public void SetResource(ShaderResourceView view)
        {
            if (!variable.IsValid) throw new InvalidOperationException("The effect has no variable " + variable.Name + ".");
            Resource = view;
        }
    }

    public class EffectVariable
    {
        internal string Name { get; private set; }
        internal bool IsValid { get; private set; }
        internal EffectVariable(string name, bool valid) { Name = name; IsValid = valid; }

        /// <summary>
        /// Any declared variable counts as a resource here, even a plain number, which the real
        /// AsResource would give as invalid.
        /// </summary>
        public EffectResourceVariable AsResource() { return new EffectResourceVariable(this); }
    }

    public class Effect : IDisposable
    {
        readonly ShaderBytecode code;
        public Effect(Device device, ShaderBytecode byteCode) { code = byteCode; }

        /// <summary>A name that the effect file does not declare gives an invalid technique.</summary>
        public EffectTechnique GetTechniqueByName(string name) { return new EffectTechnique(name, code.Techniques.Contains(name)); }

        public EffectVariable GetVariableByName(string name) { return new EffectVariable(name, code.Variables.Contains(name)); }

        public void Dispose() { }
    }
}
