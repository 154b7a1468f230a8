using Talredex.Telemetry.Hub;
using Talredex.Telemetry.SharedMemory.Structs;

namespace Talredex.Telemetry.SharedMemory;

/// <summary>
/// Assetto Corsa Competizione: the physics, graphics and static pages, translated into the Evo
/// shapes by <see cref="AccBufferParser"/>. Keeps the raw pages while recording.
/// </summary>
public sealed class AccSharedMemoryReader : MappedPagesReader, IRawFrameSource
{
    int _session = -1;

    public AccSharedMemoryReader(ReaderOptions options)
        : base(@"Local\acpmf_physics", @"Local\acpmf_graphics", @"Local\acpmf_static") { }

    /// <summary>While true, each read keeps its raw page in the LastRaw* properties.</summary>
    public bool CaptureRawBuffers { get; set; }
    public byte[]? LastRawPhysics { get; private set; }
    public byte[]? LastRawGraphics { get; private set; }
    public byte[]? LastRawStatic { get; private set; }

    public override bool TryReadPhysics(out SPageFilePhysicsEvo physics)
    {
        var page = ReadPage(0, AccBufferParser.PhysicsSize);
        if (CaptureRawBuffers) LastRawPhysics = page;
        physics = page is null ? default : AccBufferParser.ParsePhysics(page);
        return page is not null;
    }

    public override bool TryReadGraphics(out SPageFileGraphicEvo graphics) => TryReadGraphicsBoth(out graphics, out _);

    /// <summary>One read of the graphics page, both as the Evo shape and as ACC's own struct.</summary>
    public bool TryReadGraphicsBoth(out SPageFileGraphicEvo graphics, out AccGraphics acc)
    {
        var page = ReadPage(1, AccBufferParser.GraphicsSize);
        if (CaptureRawBuffers) LastRawGraphics = page;
        acc = page is null ? default : AccBufferParser.ParseAccGraphics(page);
        graphics = AccBufferParser.ToEvo(acc);
        if (page is not null) _session = acc.Session;
        return page is not null;
    }

    /// <summary>The static page; its session type comes from the last graphics read, as ACC's
    /// static page has none.</summary>
    public override bool TryReadStatic(out SPageFileStaticEvo staticData)
    {
        var page = ReadPage(2, AccBufferParser.StaticSize);
        if (CaptureRawBuffers) LastRawStatic = page;
        staticData = AccBufferParser.ParseStatic(page ?? []);
        staticData.Session = (AcEvoSessionType)_session;
        return page is not null;
    }
}
