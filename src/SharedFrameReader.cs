using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace CalneLio;

/// <summary>Geometry of one published NV12 frame; Stride is the byte length of a luma row.</summary>
public readonly record struct FrameInfo(int Width, int Height, int Stride);

/// <summary>
/// Opens the shared retouched-preview frame block read-only (global name
/// first, then local) and waits on its frame-ready event.
/// </summary>
public sealed class SharedFrameReader : IDisposable
{
    public enum WaitResult { Stop = 0, FrameReady = 1, Timeout = 2 }

    /// <summary>
    /// Version-suffixed names keep readers and writers of different layouts from attaching to each
    /// other.
    /// </summary>
    private const string MappingName = @"Global\TaldaDexRetouchFrame.v3";
    private const string MappingLocalName = @"Local\TaldaDexRetouchFrame.v3";
    private const string ReadyEventName = @"Global\TaldaDexRetouchFrameReady.v3";
    private const string ReadyEventLocalName = @"Local\TaldaDexRetouchFrameReady.v3";
    private const uint Magic = 0x43435631;
    private const uint Version = 3;
    private const int HeaderBytes = 80;
    private const int SlotBytes = 32;
    private const int SlotCount = 2;
    private const int MaxWidth = 1920;
    private const int MaxHeight = 1920;
    /// <summary>
    /// 3110400 is 1920*1080*1.5. The mapping is 80 header bytes plus two such payloads: 80 +
    /// 2*3110400 = 6220880.
    /// </summary>
    private const long MaxPayloadBytes = 3110400L;
    private const long MappingBytes = 6220880L;

    private const int OffMagic = 0;
    private const int OffVersion = 4;
    private const int OffSequence = 8;
    private const int OffActiveSlot = 12;
    /// <summary>
    /// Two 32-byte slot headers start here (16..80), followed by the payloads, so a frame can be
    /// written to one slot while the other is read.
    /// </summary>
    private const int OffSlots = 16;
    private const int SlotOffWidth = 0;
    private const int SlotOffHeight = 4;
    private const int SlotOffStride = 8;
    private const int SlotOffFormat = 12;
    private const int SlotOffQpc = 24;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    private unsafe byte* _base;
    private EventWaitHandle? _ready;
    private WaitHandle[]? _waitHandles;

    public unsafe bool IsOpen => _base != null;

    /// <summary>Bumped by the producer on every publish; 0 while the reader is not open.</summary>
    public unsafe int Sequence => _base == null ? 0 : Volatile.Read(ref *(int*)(_base + OffSequence));

    public unsafe int ActiveSlot => _base == null ? -1 : Volatile.Read(ref *(int*)(_base + OffActiveSlot));

    /// <summary>
    /// The active slot's frame and a pointer to its payload. False while not open or when the
    /// header does not describe a frame that fits the mapping.
    /// </summary>
    public unsafe bool TryGetActive(out FrameInfo info, out int slot, out byte* src)
    {
        info = default;
        src = null;
        slot = ActiveSlot;
        if (_base == null || *(uint*)(_base + OffMagic) != Magic || *(uint*)(_base + OffVersion) != Version) return false;
        if (slot < 0 || slot >= SlotCount) return false;
        byte* header = _base + OffSlots + slot * SlotBytes;
        int width = *(int*)(header + SlotOffWidth);
        int height = *(int*)(header + SlotOffHeight);
        int stride = *(int*)(header + SlotOffStride);
        if (width < 1 || width > MaxWidth || height < 1 || height > MaxHeight || stride < width
            || (long)stride * height * 3 / 2 > MaxPayloadBytes) return false;
        info = new FrameInfo(width, height, stride);
        src = _base + HeaderBytes + slot * MaxPayloadBytes;
        return true;
    }

    public unsafe bool TryOpen(out string? error)
    {
        error = null;
        try
        {
            // Only a missing global mapping falls back to the local name. Other errors, such as
            // access denied, fail the open.
            try { _mmf = MemoryMappedFile.OpenExisting(MappingName, MemoryMappedFileRights.Read); }
            catch (FileNotFoundException) { _mmf = MemoryMappedFile.OpenExisting(MappingLocalName, MemoryMappedFileRights.Read); }

            _view = _mmf.CreateViewAccessor(0, MappingBytes, MemoryMappedFileAccess.Read);
            byte* ptr = null;
            // The pointer stays acquired until Dispose releases it, and _base must not be used
            // after that.
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            _base = ptr + _view.PointerOffset;

            try { _ready = EventWaitHandle.OpenExisting(ReadyEventName); }
            catch (WaitHandleCannotBeOpenedException) { _ready = EventWaitHandle.OpenExisting(ReadyEventLocalName); }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// Returns once the frame-ready event fires, the stop event signals, or
    /// the timeout elapses. Stop takes precedence.
    /// </summary>
    public WaitResult Wait(WaitHandle stop, int timeoutMs)
    {
        if (_ready is null)
        {
            // Event unavailable: wait on the stop event only.
            return stop.WaitOne(timeoutMs) ? WaitResult.Stop : WaitResult.Timeout;
        }
        // Stop comes first in the array because WaitAny returns the lowest signaled index, which
        // gives stop precedence.
        _waitHandles ??= [stop, _ready];
        var index = WaitHandle.WaitAny(_waitHandles, timeoutMs);
        return index switch
        {
            0 => WaitResult.Stop,
            1 => WaitResult.FrameReady,
            _ => WaitResult.Timeout,
        };
    }

    public unsafe void Dispose()
    {
        // ReleasePointer must balance the AcquirePointer from TryOpen, and it is called only when
        // that acquire happened.
        if (_base != null && _view != null)
        {
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _base = null;
        }
        _view?.Dispose();
        _view = null;
        _mmf?.Dispose();
        _mmf = null;
        _ready?.Dispose();
        _ready = null;
        _waitHandles = null;
    }
}
