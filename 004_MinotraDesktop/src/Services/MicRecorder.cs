/*
 * Captures microphone audio into one growing list of 16-bit samples. Start opens the default
 * wave-in device with no callback, queues eight native buffers and starts a background pump
 * thread. The pump polls those buffers, copies each filled one into the list under a lock, updates
 * the peak level and re-queues the buffer. Stop or Dispose clears the spin flag, waits for the
 * pump to exit, then Close releases the device and native memory. Stop hands back a copy of every
 * sample gathered since the last Start.
 */
using System.Runtime.InteropServices;

namespace Minotra.Desktop.Services;

/// <summary>Records the microphone for push-to-talk. winmm waveIn at 24 kHz mono, 16-bit PCM. The buffers
/// are polled every 20 ms rather than signalled through a callback.</summary>
public sealed class MicRecorder : IDisposable
{
    public const int SampleRate = 24000;

    /// <summary>
    /// Eight buffers of 100 ms queue 800 ms of audio, so the 20 ms poll has plenty of room before
    /// the device runs out.
    /// </summary>
    private const int BufferMs = 100, Buffers = 8;
    private nint _hwi;
    private readonly nint[] _hdr = new nint[Buffers];
    private readonly nint[] _data = new nint[Buffers];
    private readonly List<short> _samples = [];
    private Thread? _thread;
    private volatile bool _spin;

    public TimeSpan Length
    {
        // Samples over rate gives seconds, so 48,000 samples read as 2 s.
        get { lock (_samples) return TimeSpan.FromSeconds(_samples.Count / (double)SampleRate); }
    }
    /// <summary>Peak level of the buffer just filled, 0 .. 1.</summary>
    public float Level { get; private set; }
    public bool IsRecording => _spin;

    public void Start()
    {
        // A second Start while recording does nothing and keeps the samples already gathered.
        if (_spin) return;
        lock (_samples) _samples.Clear();
        // Format tag 1 is plain PCM; one channel of 2-byte samples gives a block align of 2 and
        // 48,000 bytes per second.
        var fmt = new WaveFormatEx { wFormatTag = 1, nChannels = 1, nSamplesPerSec = SampleRate,
            wBitsPerSample = 16, nBlockAlign = 2, nAvgBytesPerSec = SampleRate * 2, cbSize = 0 };
        // A zero callback with zero flags asks for no notification, which is why the pump polls.
        var rc = waveInOpen(out _hwi, WaveMapper, ref fmt, 0, 0, 0);
        if (rc != MMSYSERR_NOERROR) throw new InvalidOperationException(rc == WaveBadDevice ? Tx.Get("Err.Mic.NoDevice") : $"waveInOpen → {rc}");

        int hdrSize = Marshal.SizeOf<WaveHdr>();
        // 24000 × 100 / 1000 × 2 = 4800 bytes, that is 2400 samples, matching the pump's copy
        // array.
        int size = SampleRate * BufferMs / 1000 * 2;
        for (int i = 0; i < Buffers; i++)
        {
            _data[i] = Marshal.AllocHGlobal(size);
            _hdr[i] = Marshal.AllocHGlobal(hdrSize);
            var hdr = new WaveHdr { lpData = _data[i], dwBufferLength = size };
            Marshal.StructureToPtr(hdr, _hdr[i], false);
            waveInPrepareHeader(_hwi, _hdr[i], hdrSize);
            waveInAddBuffer(_hwi, _hdr[i], hdrSize);
        }
        _spin = true;
        waveInStart(_hwi);
        _thread = new Thread(Pump) { IsBackground = true, Name = "mic" };
        _thread.Start();
    }

    /// <summary>Stops and hands back 16-bit PCM.</summary>
    public short[] Stop()
    {
        // When not recording, the samples of the last take are returned again, since only Start
        // clears them.
        if (!_spin) { lock (_samples) return _samples.ToArray(); }
        _spin = false;
        // The pump must stop reading the headers before Close frees them.
        _thread?.Join(1000);
        Close();
        lock (_samples) return _samples.ToArray();
    }

    private void Pump()
    {
        int hdrSize = Marshal.SizeOf<WaveHdr>();
        var pcm = new short[SampleRate * BufferMs / 1000];
        while (_spin)
        {
            for (int i = 0; i < Buffers && _spin; i++)
            {
                var h = Marshal.PtrToStructure<WaveHdr>(_hdr[i]);
                // A buffer without the done flag is still being filled by the driver.
                if ((h.dwFlags & WhdrDone) == 0) continue;
                int n = h.dwBytesRecorded / 2;
                Marshal.Copy(_data[i], pcm, 0, n);
                int peak = 0;
                for (int k = 0; k < n; k++) peak = Math.Max(peak, Math.Abs((int)pcm[k]));
                // Dividing by 32768 maps a full-scale sample of -32768 to 1.0.
                Level = peak / 32768f;
                lock (_samples) for (int k = 0; k < n; k++) _samples.Add(pcm[k]);
                // Clearing the flag and count before re-queuing stops the next poll from reading
                // this buffer a second time.
                h.dwFlags &= ~WhdrDone;
                h.dwBytesRecorded = 0;
                Marshal.StructureToPtr(h, _hdr[i], false);
                waveInAddBuffer(_hwi, _hdr[i], hdrSize);
            }
            Thread.Sleep(20);
        }
    }

    private void Close()
    {
        if (_hwi == 0) return;
        int hdrSize = Marshal.SizeOf<WaveHdr>();
        waveInStop(_hwi);
        waveInReset(_hwi);   // hands back what was mid-fill
        for (int i = 0; i < Buffers; i++)
        {
            // Slots already freed hold zero and are skipped, so Close can run more than once.
            if (_hdr[i] != 0)
            {
                waveInUnprepareHeader(_hwi, _hdr[i], hdrSize);
                Marshal.FreeHGlobal(_hdr[i]);
                Marshal.FreeHGlobal(_data[i]);
                _hdr[i] = _data[i] = 0;
            }
        }
        waveInClose(_hwi);
        _hwi = 0;
        Level = 0;
    }

    public void Dispose()
    {
        _spin = false;
        _thread?.Join(500);
        Close();
    }

    // ---- winmm ----------------------------------------------------------------------------------

    private const int MMSYSERR_NOERROR = 0, WaveBadDevice = 2, WaveMapper = -1;
    /// <summary>WHDR_DONE: the driver has finished with the buffer.</summary>
    private const int WhdrDone = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public short wFormatTag, nChannels;
        public int nSamplesPerSec, nAvgBytesPerSec;
        public short nBlockAlign, wBitsPerSample, cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint lpData;
        public int dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public int dwFlags;
        public int dwLoops;
        public nint lpNext, reserved;
    }

    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out nint phwi, int uDeviceId, ref WaveFormatEx pwfx,
        nint dwCallback, nint dwInstance, int fdwOpen);
    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(nint hwi, nint pwh, int cbwh);
    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(nint hwi, nint pwh, int cbwh);
    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(nint hwi, nint pwh, int cbwh);
    [DllImport("winmm.dll")]
    private static extern int waveInStart(nint hwi);
    [DllImport("winmm.dll")]
    private static extern int waveInStop(nint hwi);
    [DllImport("winmm.dll")]
    private static extern int waveInReset(nint hwi);
    [DllImport("winmm.dll")]
    private static extern int waveInClose(nint hwi);
}
