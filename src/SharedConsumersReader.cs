/*
 * Reads a list of up to four virtual-camera consumers from a read-only named shared-memory block,
 * opened lazily on first Read with the Global name tried before the Local one. Read checks magic
 * and version, rejects a snapshot whose update tick is zero, ahead of the clock or older than
 * maxAgeMs, then copies the entries between two reads of the sequence field, retrying up to three
 * times when the sequence changed. Dispose releases the view and mapping, and a later Read opens
 * them again.
 */
using System.IO.MemoryMappedFiles;
using System.Text;

namespace CalneLio;

/// <summary>
/// Reads the shared virtual-camera consumer snapshot, using a sequence
/// double-read to reject torn snapshots.
/// </summary>
public sealed class SharedConsumersReader : IDisposable
{
    private const string MappingName = @"Global\TaldaDexVcamConsumers.v1";
    private const string MappingLocalName = @"Local\TaldaDexVcamConsumers.v1";
    private const uint Magic = 0x4343434F;
    private const uint Version = 1;
    /// <summary>
    /// 24-byte header plus 4 entries of 144 bytes ends at 600, where the 4-byte sequence sits,
    /// giving 608.
    /// </summary>
    private const int MappingBytes = 608;
    private const int OffCount = 8;
    private const int OffUpdatedTick = 16;
    private const int OffEntries = 24;
    private const int EntryBytes = 144;
    private const int EntryOffDisplayName = 0;
    private const int DisplayNameBytes = 64;
    private const int EntryOffRawKey = 64;
    private const int RawKeyBytes = 64;
    private const int OffSequence = 600;
    private const int MaxEntries = 4;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;

    public readonly record struct Consumer(string DisplayName, string RawKey);

    public bool TryOpen()
    {
        foreach (var name in new[] { MappingName, MappingLocalName })
        {
            try
            {
                _mmf = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
                _view = _mmf.CreateViewAccessor(0, MappingBytes, MemoryMappedFileAccess.Read);
                return true;
            }
            catch (Exception) { Dispose(); }
        }
        return false;
    }

    /// <summary>Current consumer list; empty when absent/stale (older than
    /// maxAgeMs) or on a torn snapshot after the retry budget.</summary>
    public IReadOnlyList<Consumer> Read(ulong maxAgeMs = 5000)
    {
        if (_view is null && !TryOpen()) return Array.Empty<Consumer>();
        var acc = _view!;
        if (acc.ReadUInt32(0) != Magic || acc.ReadUInt32(4) != Version)
            return Array.Empty<Consumer>();
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var seq = acc.ReadInt32(OffSequence);
            var tick = acc.ReadUInt64(OffUpdatedTick);
            var now = (ulong)Environment.TickCount64;
            // Ticks are milliseconds from Environment.TickCount64; the now < tick check keeps the
            // unsigned subtraction from wrapping.
            if (tick == 0 || now < tick || now - tick > maxAgeMs)
                return Array.Empty<Consumer>();
            // A bad count is bounded, e.g. 9 reads only 4 entries and a huge value cast to a
            // negative int reads none.
            var count = Math.Clamp((int)acc.ReadUInt32(OffCount), 0, MaxEntries);
            var list = new List<Consumer>(count);
            for (var i = 0; i < count; i++)
            {
                var entry = OffEntries + i * EntryBytes;
                var nameBuf = new byte[DisplayNameBytes];
                acc.ReadArray(entry + EntryOffDisplayName, nameBuf, 0, DisplayNameBytes);
                // The display name is UTF-16 (up to 32 chars) and the key UTF-8; trailing NUL
                // padding is trimmed from both.
                var name = Encoding.Unicode.GetString(nameBuf).TrimEnd('\0');
                var keyBuf = new byte[RawKeyBytes];
                acc.ReadArray(entry + EntryOffRawKey, keyBuf, 0, RawKeyBytes);
                var raw = Encoding.UTF8.GetString(keyBuf).TrimEnd('\0');
                // Entries with both fields empty are skipped; a missing display name falls back to
                // the raw key.
                if (name.Length > 0 || raw.Length > 0)
                    list.Add(new Consumer(name.Length > 0 ? name : raw, raw));
            }
            // An unchanged sequence means the entries were not rewritten while they were being
            // copied.
            if (acc.ReadInt32(OffSequence) == seq) return list;
        }
        return Array.Empty<Consumer>();
    }

    public void Dispose()
    {
        _view?.Dispose();
        _view = null;
        _mmf?.Dispose();
        _mmf = null;
    }
}
