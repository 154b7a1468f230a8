#pragma warning disable CS0169 // padding fields: read by the marshaller only
namespace Talredex.Telemetry.SharedMemory.Structs;

using System.Runtime.InteropServices;

/// <summary>
/// AC EVO's static page (208 bytes, pack 4). Strings are NUL-terminated 1-byte arrays of 33. Only
/// the fields the mapper reads are named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct SPageFileStaticEvo {
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] private byte[] _versions;          // 0
    public AcEvoSessionType Session;                                                          // 32
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] SessionName;         // 36
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 67)] private byte[] _eventToPosition;   // 69
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] Track;               // 136
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] TrackConfiguration;  // 169
    public float TrackLengthM;                                                                // 204
}
