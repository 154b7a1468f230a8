namespace Telemetry.Core.Services;

/// <summary>One field of a game's raw data block: name, CLR type, unit ("" when none) and byte offset (-1 when the block has no fixed layout).</summary>
public sealed record RawField(string Name, Type Type, string Unit, int Offset);
