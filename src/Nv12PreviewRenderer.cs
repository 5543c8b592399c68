/*
 * Runs a background thread that owns a D3D11 device and a composition swap chain bound to a
 * SwapChainPanel, waits on the shared frame reader, copies each NV12 frame's luma and chroma
 * planes into two dynamic textures and draws them with a fullscreen triangle whose pixel shader
 * converts to RGB. The UI thread talks to the loop only through interlocked fields: Resize stores
 * a packed size and a flag, SetSuspended toggles blanking, and Dispose sets the stop event. Status
 * strings flow back through SetState, posted to the dispatcher. Device loss rebuilds every GPU
 * object on the render thread.
 */
using System;
using System.Threading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WinUI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using SharpGen.Runtime;
using D3DCompiler = Vortice.D3DCompiler.Compiler;
using ISwapChainPanelNative = Vortice.WinUI.ISwapChainPanelNative;

namespace CalneLio;

/// <summary>
/// Studio preview path: reads NV12 from the shared SHM contract (zero-copy pointer,
/// no format conversion in managed code) and draws it on a SwapChainPanel via D3D11.
/// YUV→RGB happens on the GPU. Never touches public frame consumer state.
/// </summary>
public sealed partial class Nv12PreviewRenderer : IDisposable
{
    private readonly SharedFrameReader _reader = new();
    /// <summary>
    /// The single shutdown signal; every wait on the render thread takes it, so Dispose can cut any
    /// sleep short.
    /// </summary>
    private readonly ManualResetEvent _stop = new(false);
    private SwapChainPanel? _panel;
    private DispatcherQueue? _dispatcher;
    private Action<string?>? _onState;
    private Thread? _thread;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGISwapChain1? _swapChain;
    private ID3D11RenderTargetView? _rtv;
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _ps;
    private ID3D11SamplerState? _sampler;
    private ID3D11Buffer? _cbuffer;
    private ID3D11Texture2D? _luma;        // R8   W×H
    private ID3D11Texture2D? _chroma;      // RG8  W/2×H/2
    private ID3D11ShaderResourceView? _lumaSrv;
    private ID3D11ShaderResourceView? _chromaSrv;
    private int _texWidth, _texHeight;
    /// <summary>
    /// Back-buffer size in pixels, starting at 1 so the swap chain description and the aspect
    /// division never see 0.
    /// </summary>
    private int _bbWidth = 1, _bbHeight = 1;
    private long _pendingSize;             // packed, (w<<32)|h
    private int _resizePending;
    private int _suspend;
    /// <summary>
    /// Touched only by the render thread: set once a suspension's black frame is presented, so it
    /// is drawn once per suspension.
    /// </summary>
    private bool _suspendBlanked;
    private double _compositionScaleX = 1;
    private double _compositionScaleY = 1;
    /// <summary>
    /// A sentinel no real state equals, so the first SetState call, null included, gets posted.
    /// </summary>
    private string? _lastState = "__init__";

    /// <summary>
    /// Sizes and scales are clamped to at least 1 before the thread starts, so the first swap chain
    /// is never 0×0 and the scale transform never magnifies.
    /// </summary>
    public void Start(SwapChainPanel panel, DispatcherQueue dispatcher, int initialWidth, int initialHeight, double initialScaleX, double initialScaleY, Action<string?> onState)
    {
        _panel = panel;
        _dispatcher = dispatcher;
        _onState = onState;
        _bbWidth = Math.Max(1, initialWidth);
        _bbHeight = Math.Max(1, initialHeight);
        _compositionScaleX = Math.Max(1, initialScaleX);
        _compositionScaleY = Math.Max(1, initialScaleY);
        _thread = new Thread(RenderLoop) { IsBackground = true, Name = "TaldaDex preview" };
        _thread.Start();
    }

    public void SetSuspended(bool suspended) => Interlocked.Exchange(ref _suspend, suspended ? 1 : 0);

    public void Resize(int width, int height, double scaleX, double scaleY)
    {
        // Scale is stored now but reaches the swap chain only when ApplyPendingResize runs on the
        // render thread, and only if the size also changed.
        Volatile.Write(ref _compositionScaleX, Math.Max(1, scaleX));
        Volatile.Write(ref _compositionScaleY, Math.Max(1, scaleY));
        // Packs both sizes into one long so the render thread reads a matching pair atomically;
        // 1920×1080 becomes (1920<<32)|1080, and the uint cast keeps the height from
        // sign-extending into the width bits.
        long packed = ((long)Math.Max(1, width) << 32) | (uint)Math.Max(1, height);
        Interlocked.Exchange(ref _pendingSize, packed);
        Interlocked.Exchange(ref _resizePending, 1);
    }

    private void SetState(string? state)
    {
        // Drops repeats, so the loop can report the same waiting state every pass without flooding
        // the dispatcher; null means frames are being shown.
        if (state == _lastState) return;
        _lastState = state;
        _dispatcher?.TryEnqueue(() => _onState?.Invoke(state));
    }

    private void RenderLoop()
    {
        try
        {
            // A failure here is reported and ends the thread; unlike later device loss it is not
            // retried.
            CreateDeviceAndSwapChain();
        }
        catch (Exception ex)
        {
            SetState($"Preview GPU init failed: {ex.Message}");
            return;
        }

        while (!_stop.WaitOne(0))
        {
            try
            {
                // A failed re-creation leaves no device; it is tried again before anything uses it.
                if (_device is null) { RecreateDevice(); continue; }
                // Runs before the suspend and reader checks, so a resize takes effect even while
                // blanked or waiting for frames.
                ApplyPendingResize();

                // While suspended, one black frame is presented and the loop then polls every 250
                // ms without touching the reader.
                if (Volatile.Read(ref _suspend) != 0)
                {
                    if (!_suspendBlanked)
                    {
                        _context!.ClearRenderTargetView(_rtv!, new Color4(0, 0, 0, 1));
                        _swapChain!.Present(1, 0);
                        _suspendBlanked = true;
                    }
                    if (_stop.WaitOne(250)) break;
                    continue;
                }

                _suspendBlanked = false;

                // Opening is retried every 500 ms until TryOpen succeeds.
                if (!_reader.IsOpen && !_reader.TryOpen(out _))
                {
                    SetState("Waiting for producer…");
                    if (_stop.WaitOne(500)) break;
                    continue;
                }

                // A Stop result ends the thread, Timeout reports waiting and loops again, and any
                // other result falls through to render.
                switch (_reader.Wait(_stop, 250))
                {
                    case SharedFrameReader.WaitResult.Stop:
                        return;
                    case SharedFrameReader.WaitResult.Timeout:
                        SetState("Waiting for camera…");
                        continue;
                }

                RenderFrame();
            }
            catch (SharpGenException e) when (IsDeviceLost(e.ResultCode))
            {
                SetState("Reconnecting…");
                RecreateDevice();
            }
            catch (Exception ex)
            {
                SetState($"Preview error: {ex.Message}");
                if (_stop.WaitOne(250)) break;
            }
        }
    }

    private unsafe void RenderFrame()
    {
        // The sequence read before the copy and compared after it detects a producer write that
        // overlapped the upload.
        int before = _reader.Sequence;
        if (!_reader.TryGetActive(out FrameInfo info, out int slot, out byte* src))
        {
            SetState("Starting…");
            return;
        }

        EnsureTextures(info.Width, info.Height);
        UploadNv12(src, info);

        // Validate coherent snapshot before committing to the GPU.
        if (_reader.ActiveSlot != slot || _reader.Sequence != before) return;

        Draw(info);
        SetState(null);
    }

    private void EnsureTextures(int width, int height)
    {
        // Textures are rebuilt only when the frame size changes, so steady frames just map and
        // copy.
        if (_luma is not null && width == _texWidth && height == _texHeight) return;

        DisposeTextures();

        var luma = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Dynamic,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.Write
        };
        // Half size on both axes with two channels matches NV12's interleaved UV plane: a 1280×720
        // frame gets a 640×360 RG8 texture. Dynamic usage with CPU write lets UploadNv12 map both
        // with WriteDiscard.
        var chroma = luma with
        {
            Width = (uint)(width / 2),
            Height = (uint)(height / 2),
            Format = Format.R8G8_UNorm
        };

        _luma = _device!.CreateTexture2D(luma);
        _chroma = _device.CreateTexture2D(chroma);
        _lumaSrv = _device.CreateShaderResourceView(_luma);
        _chromaSrv = _device.CreateShaderResourceView(_chroma);
        _texWidth = width;
        _texHeight = height;
    }

    private unsafe void UploadNv12(byte* srcBase, in FrameInfo info)
    {
        int width = info.Width;
        int height = info.Height;
        int stride = info.Stride;

        var mapped = _context!.Map(_luma!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        // Copied row by row because the source stride and the texture RowPitch can each exceed the
        // width; only width bytes per row hold pixels.
        for (int row = 0; row < height; row++)
        {
            Buffer.MemoryCopy(srcBase + (long)row * stride,
                              (byte*)mapped.DataPointer + row * mapped.RowPitch,
                              width, width);
        }
        _context.Unmap(_luma!, 0);

        // The UV plane follows the Y plane at the same stride: for 1280×720 with stride 1280 it
        // starts at byte 921600 and spans 360 rows.
        byte* uvBase = srcBase + (long)height * stride;
        int chromaRows = height / 2;
        var mappedUv = _context.Map(_chroma!, 0, MapMode.WriteDiscard, Vortice.Direct3D11.MapFlags.None);
        for (int row = 0; row < chromaRows; row++)
        {
            Buffer.MemoryCopy(uvBase + (long)row * stride,
                              (byte*)mappedUv.DataPointer + row * mappedUv.RowPitch,
                              width, width); // width == W/2 RG pairs == W bytes
        }
        _context.Unmap(_chroma!, 0);
    }

    private void Draw(in FrameInfo info)
    {
        // Letterbox/fit to preserve aspect.
        float texAspect = info.Width / (float)info.Height;
        float viewAspect = _bbWidth / (float)_bbHeight;
        float vw, vh;
        // Fits the frame inside the back buffer: 1280×720 in an 800×800 panel gives viewAspect 1 <
        // 1.78, so vw=800, vh=450, and centering yields vx=0, vy=175.
        if (viewAspect > texAspect)
        {
            vh = _bbHeight;
            vw = vh * texAspect;
        }
        else
        {
            vw = _bbWidth;
            vh = vw / texAspect;
        }
        float vx = (_bbWidth - vw) * 0.5f;
        float vy = (_bbHeight - vh) * 0.5f;

        // Rebound every frame because ApplyPendingResize unbinds the render target before
        // resizing.
        _context!.OMSetRenderTargets(_rtv!);
        _context.ClearRenderTargetView(_rtv!, new Color4(0, 0, 0, 1));
        _context.RSSetViewport(vx, vy, vw, vh, 0, 1);
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vs);
        _context.PSSetShader(_ps);
        _context.PSSetShaderResource(0, _lumaSrv);
        _context.PSSetShaderResource(1, _chromaSrv);
        _context.PSSetSampler(0, _sampler);
        // The constant buffer picks BT.709 or BT.601 and full or limited range; in limited range
        // luma 16/255 maps to 0 and 235/255 to 1.
        _context.PSSetConstantBuffer(0, _cbuffer);
        // No vertex buffer is bound: ids 0, 1, 2 give uv (0,0), (2,0), (0,2) and positions (-1,1),
        // (3,1), (-1,-3), one triangle covering the viewport whose visible part sees uv 0 to 1,
        // then mirrored in x.
        _context.Draw(3, 0);

        // VSync-paced. DWM composes.
        _swapChain!.Present(1, 0);
    }

    // ---- D3D setup ----

    private void CreateDeviceAndSwapChain()
    {
        var flags = DeviceCreationFlags.BgraSupport;
        FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };

        var result = D3D11.D3D11CreateDevice(null, DriverType.Hardware, flags, levels,
            out ID3D11Device? device, out ID3D11DeviceContext? context);
        if (result.Failure)
        {
            // Software/WARP fallback when no hardware device is available.
            D3D11.D3D11CreateDevice(null, DriverType.Warp, flags, levels, out device, out context).CheckError();
        }
        _device = device;
        _context = context;

        // The factory comes from the device's own adapter, so the swap chain is created on that
        // adapter, WARP included.
        using var dxgiDevice = _device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();

        // A composition swap chain takes a flip swap effect and Stretch scaling; its size comes
        // from _bbWidth and _bbHeight.
        var desc = new SwapChainDescription1
        {
            Width = (uint)_bbWidth,
            Height = (uint)_bbHeight,
            Format = Format.B8G8R8A8_UNorm,
            Stereo = false,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = 2,
            Scaling = Scaling.Stretch,
            SwapEffect = SwapEffect.FlipSequential,
            AlphaMode = AlphaMode.Ignore
        };

        _swapChain = factory.CreateSwapChainForComposition(_device, desc);
        // When IDXGISwapChain2 is unavailable, no scale transform is applied.
        _swapChain2 = _swapChain.QueryInterfaceOrNull<IDXGISwapChain2>();
        ApplySwapChainTransform();

        CreateRenderTarget();
        CreateShadersAndState();
        AttachToPanel();

        // Presents black at once so the panel shows no uninitialized content before the first
        // frame.
        _context!.ClearRenderTargetView(_rtv!, new Color4(0, 0, 0, 1));
        _swapChain.Present(1, 0);
    }

    private IDXGISwapChain2? _swapChain2;

    private void CreateRenderTarget()
    {
        using var backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
        _rtv = _device!.CreateRenderTargetView(backBuffer);
    }

    private byte[] CompileShader(string source, string entry, string profile)
    {
        // On failure the compiler's error text is used when present, else the result text, and the
        // exception reaches whoever is building the device.
        var result = D3DCompiler.Compile(source, entry, "preview.hlsl", profile,
            out var blob, out var errors);
        if (result.Failure || blob is null)
        {
            string msg = errors?.AsString() ?? result.ToString();
            errors?.Dispose();
            throw new InvalidOperationException($"{entry} compile failed: {msg}");
        }
        byte[] bytes = blob.AsBytes();
        blob.Dispose();
        errors?.Dispose();
        return bytes;
    }

    private void AttachToPanel()
    {
        var chain = _swapChain!;
        var panel = _panel!;
        // SetSwapChain is posted to the UI thread; failures there are reported through SetState
        // instead of reaching the render thread.
        _dispatcher!.TryEnqueue(() =>
        {
            try
            {
                using var panelObj = new ComObject(panel); // AddRef's the panel → COM IUnknown
                using var nativePanel = panelObj.QueryInterfaceOrNull<ISwapChainPanelNative>();
                if (nativePanel is null)
                {
                    SetState("SwapChainPanel interop unavailable");
                    return;
                }
                nativePanel.SetSwapChain(chain);
            }
            catch (Exception ex)
            {
                SetState($"Preview bind failed: {ex.Message}");
            }
        });
    }

    private void ApplyPendingResize()
    {
        // The flag is cleared first, so several Resize calls between passes collapse into one and
        // only the latest packed size applies.
        if (Interlocked.Exchange(ref _resizePending, 0) == 0 || _swapChain is null) return;

        long packed = Interlocked.Read(ref _pendingSize);
        int width = (int)(packed >> 32);
        int height = (int)(packed & 0xFFFFFFFF);
        if (width == _bbWidth && height == _bbHeight) return;

        _bbWidth = width;
        _bbHeight = height;

        // Every reference to a back buffer, the context's binding included, must be released
        // before ResizeBuffers, or the call fails.
        _context!.UnsetRenderTargets();
        _rtv?.Dispose();
        _rtv = null;

        // Keeps two buffers and the BGRA format; only the size changes, and a black frame is
        // presented right after the new view is made.
        _swapChain.ResizeBuffers(2, (uint)width, (uint)height, Format.B8G8R8A8_UNorm, SwapChainFlags.None);
        ApplySwapChainTransform();
        CreateRenderTarget();

        _context!.ClearRenderTargetView(_rtv!, new Color4(0, 0, 0, 1));
        _swapChain.Present(1, 0);
    }

    private static bool IsDeviceLost(Result result) =>
        result == Vortice.DXGI.ResultCode.DeviceRemoved || result == Vortice.DXGI.ResultCode.DeviceReset;

    /// <summary>
    /// After a failure it waits up to 1 s and returns to the loop with the device objects null, so
    /// the loop's next pass tries again.
    /// </summary>
    private void RecreateDevice()
    {
        // Everything is released first so no object from the lost device carries into the new one.
        DisposeGpu();
        try
        {
            CreateDeviceAndSwapChain();
        }
        catch (Exception ex)
        {
            DisposeGpu();
            SetState($"Preview GPU re-init failed: {ex.Message}");
            _stop.WaitOne(1000);
        }
    }

    private void DisposeTextures()
    {
        // Views go before their textures; the zeroed size makes EnsureTextures rebuild on the next
        // frame.
        _lumaSrv?.Dispose(); _lumaSrv = null;
        _chromaSrv?.Dispose(); _chromaSrv = null;
        _luma?.Dispose(); _luma = null;
        _chroma?.Dispose(); _chroma = null;
        _texWidth = _texHeight = 0;
    }

    private void DisposeGpu()
    {
        // Each field is nulled after release, so a second call does nothing more, and the null
        // _device tells the loop to try again.
        DisposeTextures();
        _cbuffer?.Dispose(); _cbuffer = null;
        _sampler?.Dispose(); _sampler = null;
        _ps?.Dispose(); _ps = null;
        _vs?.Dispose(); _vs = null;
        _rtv?.Dispose(); _rtv = null;
        _swapChain2?.Dispose(); _swapChain2 = null;
        _swapChain?.Dispose(); _swapChain = null;
        _context?.Dispose(); _context = null;
        _device?.Dispose(); _device = null;
    }

    private void ApplySwapChainTransform()
    {
        if (_swapChain2 is null) return;
        // Scales are clamped to at least 1 and inverted: at 1.5 the matrix scales each axis by
        // 1/1.5, about 0.667.
        float sx = (float)Math.Max(1, Volatile.Read(ref _compositionScaleX));
        float sy = (float)Math.Max(1, Volatile.Read(ref _compositionScaleY));
        _swapChain2.MatrixTransform = System.Numerics.Matrix3x2.CreateScale(1f / sx, 1f / sy);
    }

    public void Dispose()
    {
        // The thread gets up to 2 s to leave its loop before the GPU objects are released here.
        _stop.Set();
        _thread?.Join(2000);

        // Swap chain must be detached on the UI thread before release.
        if (_panel is not null && _dispatcher is not null)
        {
            var panel = _panel;
            // Waits up to 1 s for the UI-thread detach; errors there are swallowed and finally
            // sets the event either way.
            var done = new ManualResetEventSlim(false);
            _dispatcher.TryEnqueue(() =>
            {
                try
                {
                    using var panelObj = new ComObject(panel);
                    using var nativePanel = panelObj.QueryInterfaceOrNull<ISwapChainPanelNative>();
                    nativePanel?.SetSwapChain(null);
                }
                catch { }
                finally { done.Set(); }
            });
            done.Wait(1000);
        }

        DisposeGpu();
        _reader.Dispose();
        _stop.Dispose();
    }

    // Embedded VS/PS so the controller's executable has no runtime asset dependency.
    // Fullscreen triangle by SV_VertexID (no vertex buffer).
    private const string VertexShaderSource = @"
struct VSOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
VSOut VSMain(uint id : SV_VertexID)
{
    VSOut o;
    o.uv = float2((id << 1) & 2, id & 2);
    o.pos = float4(o.uv * float2(2, -2) + float2(-1, 1), 0, 1);
    o.uv.x = 1.0 - o.uv.x; // self-view mirror (display only; never in published frames)
    return o;
}";

    // BT.601/709 YUV→RGB on the GPU.
    private const string PixelShaderSource = @"
Texture2D<float>  LumaTex   : register(t0);
Texture2D<float2> ChromaTex : register(t1);
SamplerState      Samp      : register(s0);
cbuffer CB : register(b0) { uint UseBt709; uint FullRange; uint2 _pad; };

float3 YuvToRgb(float y, float u, float v)
{
    if (!FullRange)
    {
        y = (y - 16.0 / 255.0) * (255.0 / 219.0);
        u = (u - 128.0 / 255.0) * (255.0 / 224.0);
        v = (v - 128.0 / 255.0) * (255.0 / 224.0);
    }
    else
    {
        u -= 128.0 / 255.0;
        v -= 128.0 / 255.0;
    }
    float3 rgb;
    if (UseBt709) { rgb.r = y + 1.5748 * v; rgb.g = y - 0.1873 * u - 0.4681 * v; rgb.b = y + 1.8556 * u; }
    else          { rgb.r = y + 1.402  * v; rgb.g = y - 0.3441 * u - 0.7141 * v; rgb.b = y + 1.772  * u; }
    return saturate(rgb);
}

float4 PSMain(float4 pos : SV_Position, float2 uv : TEXCOORD0) : SV_Target
{
    float  y = LumaTex.Sample(Samp, uv).r;
    float2 c = ChromaTex.Sample(Samp, uv).rg; // half-res chroma; sampler upsamples 4:2:0
    return float4(YuvToRgb(y, c.r, c.g), 1.0);
}";
}
