/*
 * Hosts a native AirPlay receiver engine and turns its callbacks into typed packets that are
 * delivered on a background task. Start builds a table of function pointers from delegates kept in
 * _delegates, passes a GCHandle to this instance as the user pointer, and starts the engine. Each
 * static callback uses that pointer to find its owner, copies the native memory into managed
 * arrays, and writes a packet into a bounded channel without waiting. One pump task drains the
 * channel and raises PacketReceived. The delegates and the GCHandle are released only after
 * fg2_stop succeeds; if it fails they stay alive and every later Start is refused.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using PotatoMusic.App.Interop;
using static PotatoMusic.App.Interop.Airplay2Native;
using PotatoMusic.Core.Capture;
using PotatoMusic.Core.Support;

namespace PotatoMusic.App.Services;

public sealed class ReceiverService : IAsyncDisposable
{
    /// <summary>
    /// Because callbacks use TryWrite, any packet arriving while 256 are already queued is counted
    /// as dropped rather than waited on.
    /// </summary>
    private const int QueueCapacity = 256;
    /// <summary>
    /// Size caps checked before allocating: 8 MiB for one audio frame and 16 MiB for a metadata or
    /// cover buffer.
    /// </summary>
    private const int MaxPcmBytes = 8 * 1024 * 1024;
    private const int MaxMetaBytes = 16 * 1024 * 1024;

    // StopAsync completes the channel, so every Start opens a fresh one.
    private Channel<ReceiverPacket> _queue = NewQueue();

    /// <summary>
    /// SingleReader matches the one pump task, and SingleWriter is false so callbacks on any thread
    /// may write.
    /// </summary>
    private static Channel<ReceiverPacket> NewQueue() => Channel.CreateBounded<ReceiverPacket>(
        new BoundedChannelOptions(QueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });

    /// <summary>
    /// These references keep the delegates from being collected while native code still holds
    /// function pointers made from them.
    /// </summary>
    private readonly List<Delegate> _delegates = new();
    /// <summary>
    /// Guards Start and the handle swap in StopAsync, so the check-and-set of _handle happens as
    /// one step.
    /// </summary>
    private readonly object _lifecycle = new();
    /// <summary>
    /// Keeps this instance reachable and gives native code an opaque pointer that every callback
    /// passes back.
    /// </summary>
    private GCHandle _self;
    private Fg2Callbacks _callbacks;
    private nint _handle;
    private Task? _pump;
    private CancellationTokenSource? _pumpCts;
    private volatile ReceiverPhase _phase = ReceiverPhase.Idle;
    /// <summary>
    /// Set when fg2_stop reports failure; nothing shown here clears it, so Start keeps refusing
    /// after that.
    /// </summary>
    private volatile bool _leaked;
    private long _dropped;
    /// <summary>
    /// Counts unsupported audio frames so that only the first one is logged.
    /// </summary>
    private int _invalidFrames;

    public event Action<ReceiverPacket>? PacketReceived;

    public ReceiverPhase Phase => _phase;
    /// <summary>
    /// Turns false as soon as StopAsync takes the handle, before the native stop has finished.
    /// </summary>
    public bool IsRunning => _handle != 0;
    public string? LastError { get; private set; }
    public long DroppedPackets => Interlocked.Read(ref _dropped);

    /// <summary>
    /// Returns true at once if already running. It returns false with a localized error after an
    /// earlier stop timeout, a library load failure, or a zero handle, and every failure path frees
    /// the GCHandle, clears the delegates and resets the phase to Idle.
    /// </summary>
    public bool Start(string serverName, int raopPort, int airplayPort, bool autoApprove,
        out string? error)
    {
        lock (_lifecycle)
        {
            error = null;
            if (_handle != 0) return true;
            if (_leaked)
            {
                error = Localization.Loc.T("receiver.error.stop_timeout_previous");
                LastError = error;
                return false;
            }

            _phase = ReceiverPhase.Starting;
            // StopAsync completed the previous writer, so writes to the old channel would fail.
            _queue = NewQueue();
            _self = GCHandle.Alloc(this);
            var user = GCHandle.ToIntPtr(_self);

            // 保留委托引用直到 fg2_stop 成功返回。
            ConnectedCallback onConnected = OnConnectedNative;
            ConnectedCallback onDisconnected = OnDisconnectedNative;
            AudioCallback onAudio = OnAudioNative;
            BufferCallback onMeta = OnMetadataNative;
            BufferCallback onCover = OnCoverArtNative;
            ProgressCallback onProgress = OnProgressNative;
            VolumeCallback onVolume = OnVolumeNative;
            PairingCallback onPairing = OnPairingNative;
            LogCallback onLog = OnLogNative;
            // Cleared first so that repeated starts do not accumulate stale delegates.
            _delegates.Clear();
            _delegates.AddRange([onConnected, onDisconnected, onAudio, onMeta, onCover,
                                 onProgress, onVolume, onPairing, onLog]);

            _callbacks = new Fg2Callbacks
            {
                User = user,
                OnConnected = Marshal.GetFunctionPointerForDelegate(onConnected),
                OnDisconnected = Marshal.GetFunctionPointerForDelegate(onDisconnected),
                OnAudio = Marshal.GetFunctionPointerForDelegate(onAudio),
                OnMetadata = Marshal.GetFunctionPointerForDelegate(onMeta),
                OnCoverArt = Marshal.GetFunctionPointerForDelegate(onCover),
                OnProgress = Marshal.GetFunctionPointerForDelegate(onProgress),
                OnVolume = Marshal.GetFunctionPointerForDelegate(onVolume),
                OnPairing = Marshal.GetFunctionPointerForDelegate(onPairing),
                OnLog = Marshal.GetFunctionPointerForDelegate(onLog),
            };

            // The buffer is zero-filled and at most 127 bytes are copied, so the last byte stays
            // zero. A 200-byte UTF-8 name is cut to 127 bytes, possibly in the middle of a
            // character, and a null name becomes empty.
            var nameBuffer = new byte[128];
            var nameBytes = Encoding.UTF8.GetBytes(serverName ?? "");
            Array.Copy(nameBytes, nameBuffer, Math.Min(nameBytes.Length, nameBuffer.Length - 1));

            var options = new Fg2Options
            {
                StructSize = (uint)Marshal.SizeOf<Fg2Options>(),
                ServerName = nameBuffer,
                RaopPort = (uint)raopPort,
                AirplayPort = (uint)airplayPort,
                AutoApprovePairing = autoApprove ? 1 : 0
            };

            nint handle;
            try
            {
                // Only load and binding failures are caught here; a zero handle is handled below.
                handle = fg2_start(ref options, ref _callbacks);
            }
            catch (Exception ex) when (ex is DllNotFoundException
                or EntryPointNotFoundException or BadImageFormatException)
            {
                _self.Free();
                _delegates.Clear();
                _phase = ReceiverPhase.Idle;
                error = Localization.Loc.T("receiver.error.dll_missing", ex.Message);
                LastError = error;
                Log.Error(error);
                return false;
            }

            if (handle == 0)
            {
                // The engine's reason is read before cleanup; a blank reason selects the generic
                // message.
                var reason = Marshal.PtrToStringUTF8(fg2_last_error());
                _self.Free();
                _delegates.Clear();
                _phase = ReceiverPhase.Idle;
                error = string.IsNullOrWhiteSpace(reason)
                    ? Localization.Loc.T("receiver.error.start_failed_generic")
                    : Localization.Loc.T("receiver.error.start_failed", reason);
                LastError = error;
                Log.Error(error);
                return false;
            }

            _handle = handle;
            _pumpCts = new CancellationTokenSource();
            // A pump is created only when none exists.
            _pump ??= Task.Run(() => PumpAsync(_pumpCts.Token));
            _phase = ReceiverPhase.Running;
            LastError = null;
            Log.Info($"AirPlay 接收器已启动（{serverName}，RAOP {raopPort}，AirPlay {airplayPort}）");
            return true;
        }
    }

    /// <summary>
    /// Clears _handle under the lock so that Disconnect, SetAdvertising and a second StopAsync see
    /// nothing running. The timeout is clamped to 100–60000 ms: 5 s gives 5000, zero gives 100, and
    /// two minutes gives 60000.
    /// </summary>
    public async Task<bool> StopAsync(TimeSpan timeout)
    {
        nint handle;
        lock (_lifecycle)
        {
            if (_handle == 0)
            {
                _phase = ReceiverPhase.Idle;
                return true;
            }
            _phase = ReceiverPhase.Stopping;
            handle = _handle;
            _handle = 0;
        }

        var ms = (uint)Math.Clamp(timeout.TotalMilliseconds, 100, 60000);
        var rc = await Task.Run(() => fg2_stop(handle, ms)).ConfigureAwait(false);
        if (rc != 0)
        {
            // 工作线程仍持有引擎：保留句柄、回调与 GCHandle，防止 use-after-free。
            _leaked = true;
            _phase = ReceiverPhase.Idle;
            LastError = Localization.Loc.T("receiver.error.stop_timeout");
            Log.Warn(LastError);
            return false;
        }

        // Completing the writer lets the pump deliver packets still queued and then end, so
        // awaiting it finishes instead of hanging.
        _queue.Writer.TryComplete();
        if (_pump is { } pump)
        {
            try { await pump.ConfigureAwait(false); }
            catch (Exception ex) { Log.Warn($"接收队列收尾异常: {ex.Message}"); }
            _pump = null;
        }
        _pumpCts?.Cancel();
        _pumpCts?.Dispose();
        _pumpCts = null;
        // Safe to release only here, because fg2_stop succeeded and the engine will not call the
        // pointers again.
        _delegates.Clear();
        if (_self.IsAllocated) _self.Free();
        _phase = ReceiverPhase.Idle;
        Log.Info("AirPlay 接收器已停止");
        return true;
    }

    /// <summary>
    /// The handle is read once into a local, so a concurrent stop that zeroes the field cannot
    /// change which handle is used; with no handle the call does nothing.
    /// </summary>
    public void Disconnect()
    {
        var handle = _handle;
        if (handle != 0) fg2_disconnect(handle);
    }

    public void SetAdvertising(bool enabled)
    {
        var handle = _handle;
        if (handle != 0) fg2_set_advertising(handle, enabled ? 1 : 0);
    }

    /// <summary>
    /// Allows five seconds for the stop and discards its result.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync(TimeSpan.FromSeconds(5))
        .ConfigureAwait(false);

    /// <summary>
    /// Each handler exception is logged and swallowed so that one failing subscriber cannot end the
    /// loop; cancellation ends it quietly.
    /// </summary>
    private async Task PumpAsync(CancellationToken token)
    {
        try
        {
            await foreach (var packet in _queue.Reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                try { PacketReceived?.Invoke(packet); }
                catch (Exception ex) { Log.Error($"接收事件处理异常: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A zero user pointer yields null, which every callback treats as "ignore".
    /// </summary>
    private static ReceiverService? Owner(nint user)
        => user == 0 ? null : GCHandle.FromIntPtr(user).Target as ReceiverService;

    private static string? Text(nint pointer) => pointer == 0 ? null : Marshal.PtrToStringUTF8(pointer);

    // 接收队列满时丢弃并计数（与音频帧背压一致）。
    private void Enqueue(ReceiverPacket packet)
    {
        if (!_queue.Writer.TryWrite(packet)) Interlocked.Increment(ref _dropped);
    }

    /// <summary>
    /// Null native strings become empty strings so the packet fields are never null.
    /// </summary>
    private static void OnConnectedNative(nint user, nint nameP, nint deviceP)
    {
        var self = Owner(user);
        if (self is null) return;
        var name = Text(nameP) ?? "";
        var deviceId = Text(deviceP) ?? "";
        Log.Info($"投送端已连接：{name}（{deviceId}）");
        self.Enqueue(new ConnectionPacket(true, name, deviceId));
    }

    private static void OnDisconnectedNative(nint user, nint nameP, nint deviceP)
    {
        var self = Owner(user);
        if (self is null) return;
        var name = Text(nameP) ?? "";
        var deviceId = Text(deviceP) ?? "";
        Log.Info($"投送端已断开：{name}（{deviceId}）");
        self.Enqueue(new ConnectionPacket(false, name, deviceId));
    }

    private static void OnAudioNative(nint user, nint framePointer)
    {
        var self = Owner(user);
        if (self is null || framePointer == 0) return;
        var frame = Marshal.PtrToStructure<Fg2AudioFrame>(framePointer);
        // Null data, empty frames and frames over MaxPcmBytes are dropped silently, without
        // counting.
        if (frame.Data == 0 || frame.DataLen == 0 || frame.DataLen > MaxPcmBytes) return;

        // Only 16-bit mono or stereo at 8000–192000 Hz passes. A 44100 Hz stereo 16-bit frame is
        // kept, while a 24-bit or six-channel frame is dropped. Increment returns 1 only for the
        // first rejection.
        if (frame.BitsPerSample != 16 || frame.Channels < 1 || frame.Channels > 2
            || frame.SampleRate < 8000 || frame.SampleRate > 192000)
        {
            if (Interlocked.Increment(ref self._invalidFrames) == 1)
            {
                Log.Warn($"忽略不支持的音频帧：{frame.SampleRate}Hz/{frame.Channels}ch/{frame.BitsPerSample}bit");
            }
            return;
        }

        // The frame is copied into an array owned by the packet, and Pts is narrowed to uint.
        var data = new byte[frame.DataLen];
        Marshal.Copy(frame.Data, data, 0, data.Length);
        self.Enqueue(new PcmPacket(new AudioFormat((int)frame.SampleRate, frame.Channels, 16),
            data, (uint)frame.Pts, frame.PlayDelayUs));
    }

    private static void OnMetadataNative(nint user, nint buffer, int length)
    {
        var self = Owner(user);
        if (self is null) return;
        var bytes = Copy(buffer, length);
        if (bytes is not null) self.Enqueue(new MetadataPacket(bytes));
    }

    private static void OnCoverArtNative(nint user, nint buffer, int length)
    {
        var self = Owner(user);
        if (self is null) return;
        var bytes = Copy(buffer, length);
        if (bytes is not null) self.Enqueue(new CoverArtPacket(bytes));
    }

    /// <summary>
    /// Returns null for a zero pointer or a length that is not positive or exceeds MaxMetaBytes, so
    /// callers skip queueing.
    /// </summary>
    private static byte[]? Copy(nint buffer, int length)
    {
        if (buffer == 0 || length <= 0 || length > MaxMetaBytes) return null;
        var bytes = new byte[length];
        Marshal.Copy(buffer, bytes, 0, length);
        return bytes;
    }

    /// <summary>
    /// Progress values are forwarded unchanged.
    /// </summary>
    private static void OnProgressNative(nint user, uint start, uint current, uint end)
        => Owner(user)?.Enqueue(new ProgressPacket(start, current, end));

    private static void OnVolumeNative(nint user, float db) => Owner(user)?.Enqueue(new VolumePacket(db));

    /// <summary>
    /// The engine receives 0 when no owner is found and 1 otherwise, even if the full queue dropped
    /// the packet.
    /// </summary>
    private static int OnPairingNative(nint user, nint nameP, nint deviceP, nint fpP)
    {
        var self = Owner(user);
        if (self is null) return 0;
        var name = Text(nameP) ?? "";
        var deviceId = Text(deviceP) ?? "";
        var fp = Text(fpP) ?? "";
        Log.Info($"配对请求：{name}（{deviceId}）指纹 {fp}");
        self.Enqueue(new PairingPacket(name, deviceId, fp));
        return 1;
    }

    /// <summary>
    /// Empty messages are discarded before the owner lookup.
    /// </summary>
    private static void OnLogNative(nint user, int level, nint messageP)
    {
        var message = Text(messageP);
        if (string.IsNullOrEmpty(message)) return;
        Owner(user)?.Enqueue(new LogPacket(level, message));
    }
}

/// <summary>解析后的接收事件（在后台泵线程上分发）。</summary>
public abstract record ReceiverPacket;

/// <summary>
/// PlayDelayUs is passed through from the native frame, and Format always records 16 bits.
/// </summary>
public sealed record PcmPacket(AudioFormat Format, byte[] Data, uint Pts,
    long PlayDelayUs) : ReceiverPacket;

/// <summary>
/// These records carry the raw copied bytes without parsing them.
/// </summary>
public sealed record MetadataPacket(byte[] Dmap) : ReceiverPacket;
public sealed record CoverArtPacket(byte[] Image) : ReceiverPacket;
public sealed record ProgressPacket(uint Start, uint Current, uint End) : ReceiverPacket;
