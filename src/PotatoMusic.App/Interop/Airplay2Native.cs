using System.Runtime.InteropServices;

namespace PotatoMusic.App.Interop;

/// <summary>
/// Entry points of the native AirPlay receiver engine "fg2" (cdecl). The layouts below are the
/// contract with fg2.h; change both together.
/// </summary>
internal static class Airplay2Native
{
    private const string Library = "fg2";

    /// <summary>Starts the receiver. Both structs are copied; returns 0 on failure (see fg2_last_error).</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fg2_start(ref Fg2Options options, ref Fg2Callbacks callbacks);

    /// <summary>0 once the engine thread has ended within timeoutMs; non-zero means it still runs
    /// and the handle and callbacks must stay alive.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fg2_stop(nint handle, uint timeoutMs);

    /// <summary>UTF-8 text of the last start failure (owned by the library).</summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fg2_last_error();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fg2_disconnect(nint handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fg2_set_advertising(nint handle, int enabled);
}

/// <summary>fg2_options: 144 bytes, no padding.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Fg2Options
{
    public uint StructSize;
    /// <summary>UTF-8, NUL-terminated.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] ServerName;
    public uint RaopPort;
    public uint AirplayPort;
    public int AutoApprovePairing;
}

/// <summary>fg2_callbacks: User then nine function pointers, each may be called from engine threads.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Fg2Callbacks
{
    public nint User;
    public nint OnConnected;     // ConnectedCallback
    public nint OnDisconnected;  // ConnectedCallback
    public nint OnAudio;         // AudioCallback
    public nint OnMetadata;      // BufferCallback (DMAP)
    public nint OnCoverArt;      // BufferCallback (JPEG/PNG)
    public nint OnProgress;      // ProgressCallback
    public nint OnVolume;        // VolumeCallback
    public nint OnPairing;       // PairingCallback
    public nint OnLog;           // LogCallback
}

/// <summary>fg2_audio_frame: 64-bit fields first, so no padding inside on any target.
/// Data is only valid during the callback.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Fg2AudioFrame
{
    /// <summary>RTP timestamp of the first frame (the low 32 bits are the wire value).</summary>
    public ulong Pts;
    /// <summary>Microseconds until the first frame should sound.</summary>
    public long PlayDelayUs;
    /// <summary>Interleaved PCM.</summary>
    public nint Data;
    public uint DataLen;
    public uint SampleRate;
    public int Channels;
    public int BitsPerSample;
}

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ConnectedCallback(nint user, nint name, nint deviceId);

/// <summary>frame points to an Fg2AudioFrame.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void AudioCallback(nint user, nint frame);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void BufferCallback(nint user, nint buffer, int length);

/// <summary>RTP timestamps (in samples) of the track's start, the play head and the track's end.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ProgressCallback(nint user, uint start, uint current, uint end);

/// <summary>AirPlay volume in dB (-30..0, -144 = mute).</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void VolumeCallback(nint user, float db);

/// <summary>Strings are UTF-8; return non-zero to accept the pairing.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int PairingCallback(nint user, nint name, nint deviceId, nint fingerprint);

/// <summary>level: 0 debug, 1 info, 2 warning, 3 error; message is UTF-8.</summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void LogCallback(nint user, int level, nint message);
