/*
 * Keeps this process's preview render demand in a named read-write control block, trying the
 * Global name before the Local one. TryOpen takes over the block's request sequence when magic and
 * version match; otherwise it resets the header, external and preview fields, setting the preview
 * demand to 1280x720 at 30/1 fps. HeartbeatAndMeasure refreshes the request tick and preview
 * fields, bumps the shared sequence and reports how many bumps others made since this instance
 * last looked; MeasureForeignBumps only counts. StopPreviewDemand withdraws the demand and
 * IsExternalDemandFresh checks another party's selection tick. Until TryOpen succeeds, each method
 * returns 0 or false or does nothing.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace CalneLio;

/// <summary>
/// Writes the preview demand and heartbeat into the shared virtual-camera
/// control block.
/// </summary>
public sealed class SharedControlWriter : IDisposable
{
    private const string MappingName = @"Global\TaldaDexVcamControl.v2";
    private const string MappingLocalName = @"Local\TaldaDexVcamControl.v2";
    private const uint Magic = 0x43435643;
    private const uint Version = 2;
    /// <summary>
    /// The last field, the 8-byte preview selection tick at 72, ends at 80.
    /// </summary>
    private const int MappingBytes = 80;

    private const int OffMagic = 0;
    private const int OffVersion = 4;
    private const int OffRequestSequence = 8;
    private const int OffCameraIndex = 12;
    private const int OffLastRequestTick = 16;
    private const int OffLastStreamStartTick = 24;
    private const int OffExternalWidth = 32;
    private const int OffExternalHeight = 36;
    private const int OffExternalFpsNumerator = 40;
    private const int OffExternalFpsDenominator = 44;
    private const int OffExternalSelectionTick = 48;
    // Preview demand fields written by this process.
    private const int OffPreviewWidth = 56;
    private const int OffPreviewHeight = 60;
    private const int OffPreviewFpsNumerator = 64;
    private const int OffPreviewFpsDenominator = 68;
    private const int OffPreviewSelectionTick = 72;

    private const uint PreviewWidth = 1280;
    private const uint PreviewHeight = 720;
    private const uint PreviewFpsNumerator = 30;
    private const uint PreviewFpsDenominator = 1;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    /// <summary>
    /// Last request sequence this instance read or wrote; the baseline for counting bumps by
    /// others.
    /// </summary>
    private int _sequence;

    public bool IsAvailable => _view is not null;

    public bool TryOpen(out string? error)
    {
        error = null;
        foreach (var name in new[] { MappingName, MappingLocalName })
        {
            try
            {
                _mmf = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
                _view = _mmf.CreateViewAccessor(0, MappingBytes, MemoryMappedFileAccess.ReadWrite);
                if (_view.ReadUInt32(OffMagic) != Magic || _view.ReadUInt32(OffVersion) != Version)
                {
                    _view.Write(OffMagic, Magic);
                    _view.Write(OffVersion, Version);
                    _view.Write(OffRequestSequence, 0);
                    _view.Write(OffCameraIndex, 0u);
                    _view.Write(OffLastRequestTick, 0UL);
                    _view.Write(OffLastStreamStartTick, 0UL);
                    _view.Write(OffExternalWidth, 0u);
                    _view.Write(OffExternalHeight, 0u);
                    _view.Write(OffExternalFpsNumerator, 0u);
                    _view.Write(OffExternalFpsDenominator, 0u);
                    _view.Write(OffExternalSelectionTick, 0UL);
                    _view.Write(OffPreviewWidth, PreviewWidth);
                    _view.Write(OffPreviewHeight, PreviewHeight);
                    _view.Write(OffPreviewFpsNumerator, PreviewFpsNumerator);
                    _view.Write(OffPreviewFpsDenominator, PreviewFpsDenominator);
                    _sequence = 0;
                }
                else
                {
                    // Taking over the current value keeps earlier bumps from being counted as
                    // foreign on the first measurement.
                    _sequence = _view.ReadInt32(OffRequestSequence);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Dispose();
            }
        }
        return false;
    }

    public void Heartbeat() => HeartbeatAndMeasure();

    /// <summary>Silence this render demand. Only the preview fields are
    /// touched; an external demand remains untouched.</summary>
    public void StopPreviewDemand(bool explicitOff)
    {
        if (_view is null) return;
        if (explicitOff)
            _view.Write(OffPreviewWidth, 0u);
        _view.Write(OffPreviewSelectionTick, 0UL);
        Thread.MemoryBarrier();
    }

    /// <summary>True while an external render demand is recent.</summary>
    public bool IsExternalDemandFresh(ulong maxAgeMs = 2500)
    {
        if (_view is null) return false;
        var selectionTick = _view.ReadUInt64(OffExternalSelectionTick);
        var now = (ulong)Environment.TickCount64;
        // Fresh means nonzero, not ahead of now, and at most maxAgeMs old, e.g. now 10000 with
        // tick 8000 is 2000 ms old and fresh, tick 7000 is not.
        return selectionTick != 0 && now >= selectionTick && now - selectionTick <= maxAgeMs;
    }

    /// <summary>Returns the request-sequence bumps since the previous
    /// reading.</summary>
    public int MeasureForeignBumps()
    {
        if (_view is null) return 0;
        var sequence = _view.ReadInt32(OffRequestSequence);
        // E.g. baseline 10 and shared 13 return 3 and move the baseline to 13; a drop such as
        // after a block reset returns 0.
        var delta = sequence - _sequence;
        _sequence = sequence;
        return Math.Max(0, delta);
    }

    /// <summary>Writes the heartbeat and preview demand, bumps the request
    /// sequence, and returns the bumps by others since the previous call.</summary>
    public int HeartbeatAndMeasure()
    {
        if (_view is null) return 0;
        var sequence = _view.ReadInt32(OffRequestSequence);
        // Measured before this call's own bump; since the baseline becomes sequence + 1, this
        // writer's bump is not counted next time, e.g. baseline 5 and shared 7 return 2 and write
        // 8.
        var delta = sequence - _sequence;
        var now = (ulong)Environment.TickCount64;
        _view.Write(OffLastRequestTick, now);
        _view.Write(OffPreviewWidth, PreviewWidth);
        _view.Write(OffPreviewHeight, PreviewHeight);
        _view.Write(OffPreviewFpsNumerator, PreviewFpsNumerator);
        _view.Write(OffPreviewFpsDenominator, PreviewFpsDenominator);
        _view.Write(OffPreviewSelectionTick, now);
        // Orders the demand fields before the sequence write, so a reader seeing the new sequence
        // also sees them.
        Thread.MemoryBarrier();
        _sequence = sequence + 1;
        _view.Write(OffRequestSequence, _sequence);
        return Math.Max(0, delta);
    }

    public void Dispose()
    {
        _view?.Dispose();
        _view = null;
        _mmf?.Dispose();
        _mmf = null;
    }
}
