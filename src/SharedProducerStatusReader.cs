/*
 * Reads a producer's status record from a shared memory mapping, trying a global name before a
 * session-local one. TryOpen attaches a read-only 40-byte view, and Read opens it lazily and keeps
 * reusing it, reporting Unknown unless the header and heartbeat both check out.
 */
using System;
using System.IO.MemoryMappedFiles;

namespace CalneLio;

/// <summary>Read-only ABI v1 reader for the producer status mapping.</summary>
public sealed class SharedProducerStatusReader : IDisposable
{
    public enum Status : uint { Unknown=0, Starting, Live, Gated, NoCamera, CameraPermissionDenied, CameraBusy, CaptureFailure, ModelFailure }
    private const string MappingName="Global\\TaldaDexProducerStatus.v1";
    private const string MappingLocalName="Local\\TaldaDexProducerStatus.v1";
    private const uint Magic=0x43435053, Version=1; private const int MappingBytes=40; public const uint FlagCpuFallback=1;
    private MemoryMappedFile? _mmf; private MemoryMappedViewAccessor? _view;
    /// <summary>
    /// On any failure Dispose clears both fields before the next name is tried, so a half-opened
    /// mapping is never kept.
    /// </summary>
    public bool TryOpen(){foreach(var name in new[]{MappingName,MappingLocalName}){try{_mmf=MemoryMappedFile.OpenExisting(name,MemoryMappedFileRights.Read);_view=_mmf.CreateViewAccessor(0,MappingBytes,MemoryMappedFileAccess.Read);return true;}catch(Exception){Dispose();}}return false;}
    /// <summary>
    /// Layout: magic at 0, version at 4, status at 8, flags at 16, tick stamp at 24. Example: now
    /// 10000 and stamp 8000 give age 2000, which is fresh under the 3000 default; a raw status
    /// above 8 reads as Unknown.
    /// </summary>
    public (Status Status,uint Flags) Read(ulong maxAgeMs=3000){if(_view==null&&!TryOpen())return(Status.Unknown,0);var view=_view!; if(view.ReadUInt32(0)!=Magic||view.ReadUInt32(4)!=Version)return(Status.Unknown,0);var ts=view.ReadUInt64(24);var now=(ulong)Environment.TickCount64; if(ts==0||now<ts||now-ts>maxAgeMs)return(Status.Unknown,0); var status=view.ReadUInt32(8);var flags=view.ReadUInt32(16);return((Status)(status<=8?status:0),flags);}
    public void Dispose(){_view?.Dispose();_view=null;_mmf?.Dispose();_mmf=null;}
}
