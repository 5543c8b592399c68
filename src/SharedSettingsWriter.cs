/*
 * RetouchSettings carries the retouch sliders plus sharpen, tone, mask bypass and perspective
 * strength, and SharedSettingsWriter mirrors one such set into a 56-byte named block, trying the
 * Global name before the Local one. TryOpen keeps the block's sequence when magic and version
 * match; otherwise it stamps the header and writes a default RetouchSettings. Each Write stores
 * every payload field, then increments the sequence after a memory barrier, so a reader comparing
 * sequences can tell a new set has arrived.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace CalneLio;

/// <summary>
/// Retouch parameters mirrored into the shared settings block.
/// </summary>
public sealed class RetouchSettings
{
    /// <summary>
    /// These field initializers are also the defaults TryOpen writes into a freshly stamped block.
    /// </summary>
    public float ClearSkin = 0.75f, EyeBags = 0.25f, Wrinkles = 0.65f, Teeth = 0.45f, EyeWhite = 0.22f, EyeSharp = 0.25f, Gain = 1f;
    public bool MaskBypass;
    public float Sharpen;
    public uint Tone;
    public float PerspectiveStrength = SettingsStore.DefaultPerspectiveStrength;
    /// <summary>
    /// Every field is a value type, so this shallow copy is independent of the original.
    /// </summary>
    public RetouchSettings Clone() => (RetouchSettings)MemberwiseClone();
}

public sealed class SharedSettingsWriter : IDisposable
{
    private const string MappingName = @"Global\TaldaDexRetouchSettings.v6";
    private const string MappingLocalName = @"Local\TaldaDexRetouchSettings.v6";
    private const uint Magic = 0x43435253;
    private const uint Version = 6;
    /// <summary>
    /// The last field, the perspective float at 52, ends at 56.
    /// </summary>
    private const int MappingBytes = 56;

    private const int OffSequence = 8;
    private const int OffClearSkin = 12;
    private const int OffEyeBags = 16;
    private const int OffWrinkles = 20;
    private const int OffTeeth = 24;
    private const int OffEyeWhite = 28;
    private const int OffEyeSharp = 32;
    private const int OffGain = 36;
    private const int OffMaskBypass = 40;
    private const int OffSharpen = 44;
    private const int OffTone = 48;
    private const int OffPerspectiveStrength = 52;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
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
                var magic = _view.ReadUInt32(0);
                var version = _view.ReadUInt32(4);
                if (magic != Magic || version != Version)
                {
                    _view.Write(0, Magic);
                    _view.Write(4, Version);
                    _sequence = 0;
                    // _view is already set here, so this writes the defaults and moves the
                    // sequence from 0 to 1.
                    Write(new RetouchSettings()); // defaults
                }
                else
                {
                    // Later writes continue from the shared value, so readers see the sequence
                    // keep rising.
                    _sequence = _view.ReadInt32(OffSequence);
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

    public void Write(RetouchSettings s)
    {
        // Before TryOpen succeeds, writes are silently dropped.
        if (_view is null) return;
        var acc = _view;
        acc.Write(OffClearSkin, s.ClearSkin);
        acc.Write(OffEyeBags, s.EyeBags);
        acc.Write(OffWrinkles, s.Wrinkles);
        acc.Write(OffTeeth, s.Teeth);
        acc.Write(OffEyeWhite, s.EyeWhite);
        acc.Write(OffEyeSharp, s.EyeSharp);
        acc.Write(OffGain, s.Gain);
        // The flag is stored as a 4-byte 1 or 0.
        acc.Write(OffMaskBypass, s.MaskBypass ? 1u : 0u);
        acc.Write(OffSharpen, s.Sharpen);
        acc.Write(OffTone, s.Tone);
        acc.Write(OffPerspectiveStrength, s.PerspectiveStrength);
        // Payload before the sequence bump.
        Thread.MemoryBarrier();
        _sequence++;
        acc.Write(OffSequence, _sequence);
    }

    public void Dispose()
    {
        _view?.Dispose();
        _view = null;
        _mmf?.Dispose();
        _mmf = null;
    }
}
