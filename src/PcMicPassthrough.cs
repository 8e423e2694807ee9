/*
 * Captures mono 16-bit PCM from a chosen winmm input device and plays it back live on the default
 * output device. Start opens both devices, queues six pinned capture buffers and starts a
 * background pump thread. The pump polls buffer headers for completion, runs each captured block
 * through gain, speech detection, a noise gate and a soft limiter, and writes the result into a
 * free output slot. The pump then hands the capture buffer back to winmm. Stop, Start and
 * SetMasterVolume share one lock over the device handles and slot arrays, and StopLocked shuts
 * down input, then output, before freeing native memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace SchoolBellSystem
{
    /// <summary>Routes a PC microphone/wireless-receiver input stream to the PC speaker/amplifier output.</summary>
    public class PcMicPassthrough : IDisposable
    {
        private const int CALLBACK_NULL = 0;
        /// <summary>
        /// Flag bits that winmm sets in a header's dwFlags: DONE when it has finished with the
        /// buffer, PREPARED after a successful prepare call.
        /// </summary>
        private const uint WHDR_DONE = 0x00000001;
        private const uint WHDR_PREPARED = 0x00000002;
        /// <summary>
        /// Passing -1 as a device ID lets the system pick its default device; it is also the lowest
        /// device index Start accepts.
        /// </summary>
        private const int WAVE_MAPPER = -1;
        private const ushort WAVE_FORMAT_PCM = 0x0001;

        /// <summary>
        /// Serializes Start, Stop and SetMasterVolume over the handles and slot arrays; the pump
        /// thread never takes it and works on the copies Start passes to it.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        private IntPtr _hWaveIn = IntPtr.Zero;
        private IntPtr _hWaveOut = IntPtr.Zero;
        /// <summary>
        /// Checked by the pump thread on every pass and inside its loops, so clearing it in
        /// StopLocked ends the loop.
        /// </summary>
        private volatile bool _running = false;
        
        private int _deviceIndex = -1;
        /// <summary>
        /// Kept within 0 to 250 and read by the pump thread for every processed block.
        /// </summary>
        private volatile int _gainPercent = 120;
        private volatile bool _noiseGateEnabled = true;
        /// <summary>
        /// Level from 0 to 100, written by the pump thread for each block.
        /// </summary>
        private volatile int _lastVuLevel = 0;
        private double _masterVolume = 0.95;
        private string _lastError = "";
        /// <summary>
        /// Updated with Interlocked because the pump thread adds to it while other threads read it.
        /// </summary>
        private long _totalBytesRouted = 0;

        // Adaptive speech detection state (set from sensitivity).
        private double _speechThreshold = 0.032;
        /// <summary>
        /// Touched by the pump thread inside ProcessAndCopyPcm and reset by Start and StopLocked.
        /// </summary>
        private int _consecutiveSpeechChunks = 0;
        /// <summary>
        /// Unix-epoch milliseconds of the last confirmed speech; 0 means none since the last Start
        /// or Stop.
        /// </summary>
        private long _lastSpeechUtcMs = 0;

        private Thread _pumpThread;

        /// <summary>
        /// Sequential layout must match the native format block field for field; cbSize 0 means no
        /// extra format bytes follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Copies of this header live in unmanaged memory at each slot's HeaderPtr, because winmm
        /// updates dwFlags and dwBytesRecorded there while the buffer is queued; the code re-reads
        /// it with PtrToStructure to see those updates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// szPname is marshalled as a fixed inline buffer of 32 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVEINCAPS
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
        }

        [DllImport("winmm.dll")]
        private static extern uint waveInGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int waveInGetDevCaps(IntPtr uDeviceID, out WAVEINCAPS lpCaps, int cbCaps);

        [DllImport("winmm.dll")]
        private static extern int waveInOpen(out IntPtr hWaveIn, int uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);

        [DllImport("winmm.dll")]
        private static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveInStart(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInReset(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInClose(IntPtr hWaveIn);

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);

        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutReset(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        private static extern int waveOutClose(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        private static extern int waveOutSetVolume(IntPtr hWaveOut, uint dwVolume);

        public bool IsRunning { get { return _running; } }
        public int DeviceIndex { get { return _deviceIndex; } }
        public int GainPercent { get { return _gainPercent; } }
        public bool NoiseGateEnabled { get { return _noiseGateEnabled; } }
        public int LastVuLevel { get { return _lastVuLevel; } }
        /// <summary>
        /// Never returns null, even if _lastError were set to null.
        /// </summary>
        public string LastError { get { return _lastError ?? ""; } }
        public long TotalBytesRouted { get { return Interlocked.Read(ref _totalBytesRouted); } }
        public long LastSpeechUtcMs { get { return Interlocked.Read(ref _lastSpeechUtcMs); } }

        private static long NowUtcMs()
        {
            // Milliseconds since 1970-01-01 UTC, the same clock used to stamp and check
            // _lastSpeechUtcMs.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>Map UI sensitivity -> adaptive speech RMS threshold.</summary>
        public void SetSpeechSensitivity(string sens)
        {
            // Null or unrecognized values fall back to the medium threshold; for example " HIGH "
            // becomes "high" and sets 0.016. A lower threshold makes ProcessAndCopyPcm detect
            // quieter speech.
            string s = (sens ?? "medium").Trim().ToLowerInvariant();
            if (s == "low") _speechThreshold = 0.058;
            else if (s == "high") _speechThreshold = 0.016;
            else _speechThreshold = 0.032;
        }

        /// <summary>True while speech was detected within the last holdMs milliseconds.</summary>
        public bool IsSpeechActive(int holdMs = 1500)
        {
            // Always false while stopped, even if a recent timestamp remains.
            if (!_running) return false;
            long last = Interlocked.Read(ref _lastSpeechUtcMs);
            // Example: last = 10000 and now = 11000 gives 1000 < 1500, so true; a 0 stamp means no
            // speech since the last reset.
            return last > 0 && (NowUtcMs() - last) < holdMs;
        }

        /// <summary>
        /// Returns the default-device entry even when enumeration fails, because exceptions are
        /// swallowed at both the outer and the per-device level.
        /// </summary>
        public static List<PcMicDeviceInfo> GetInputDevices()
        {
            List<PcMicDeviceInfo> list = new List<PcMicDeviceInfo>();
            // Index -1 is WAVE_MAPPER, so selecting this entry lets Start open the system default
            // input.
            list.Add(new PcMicDeviceInfo { Index = -1, Name = "Default PC Microphone / Wireless Receiver" });

            try
            {
                uint numDevs = waveInGetNumDevs();
                int capsSize = Marshal.SizeOf(typeof(WAVEINCAPS));
                for (uint i = 0; i < numDevs; i++)
                {
                    try
                    {
                        WAVEINCAPS caps;
                        // Devices are queried by their zero-based ID; a device whose query fails
                        // is left out of the list.
                        int res = waveInGetDevCaps(new IntPtr((int)i), out caps, capsSize);
                        if (res == 0)
                        {
                            string name = (caps.szPname ?? "").Trim();
                            // A blank driver name gets a one-based label, so device 0 shows as
                            // "Audio Input #1".
                            if (string.IsNullOrEmpty(name)) name = "Audio Input #" + (i + 1);
                            list.Add(new PcMicDeviceInfo { Index = (int)i, Name = name });
                        }
                    }
                    catch {}
                }
            }
            catch {}
            return list;
        }

        public void SetGainPercent(int percent)
        {
            // Example: 300 is stored as 250 and -10 as 0; the pump thread picks up the new value
            // on its next block.
            _gainPercent = Math.Max(0, Math.Min(250, percent));
        }

        public void SetNoiseGate(bool enabled)
        {
            _noiseGateEnabled = enabled;
        }

        public void SetMasterVolume(double vol)
        {
            // The clamped value is stored even while stopped, but it only reaches hardware if an
            // output handle is open.
            _masterVolume = Math.Max(0.0, Math.Min(1.0, vol));
            lock (_lifecycleLock)
            {
                ApplyHardwareVolume(_hWaveOut, _masterVolume);
            }
        }

        /// <summary>
        /// Does nothing when no output device is open, and swallows any exception from the native
        /// call.
        /// </summary>
        private static void ApplyHardwareVolume(IntPtr hWaveOut, double vol)
        {
            try
            {
                if (hWaveOut == IntPtr.Zero) return;
                // Scales 0..1 to 0..65535; for example 0.95 gives round(62258.25) = 62258.
                ushort volWord = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, (int)Math.Round(vol * ushort.MaxValue)));
                // The same level goes into the low word (left channel) and the high word (right
                // channel).
                uint stereoVol = (uint)volWord | ((uint)volWord << 16);
                waveOutSetVolume(hWaveOut, stereoVol);
            }
            catch {}
        }

        /// <summary>Buffer slot wrapper that tracks whether winmm currently owns the buffer.</summary>
        private class BufferSlot
        {
            /// <summary>
            /// Data stays pinned through DataHandle so its address in the header remains valid
            /// while winmm holds it; InUse is true only while the buffer is queued with winmm.
            /// </summary>
            public byte[] Data;
            public GCHandle DataHandle;
            public IntPtr HeaderPtr;
            public bool InUse;
        }
        /// <summary>
        /// Set together by Start and cleared together by StopLocked; the pump thread uses the array
        /// references Start gave it.
        /// </summary>
        private BufferSlot[] _inSlots;
        private BufferSlot[] _outSlots;

        public bool Start(int deviceIndex = -1, int gainPercent = 120, bool noiseGate = true, double masterVolume = 0.95)
        {
            lock (_lifecycleLock)
            {
                // Tears down any earlier session first, so calling Start twice restarts cleanly
                // rather than leaking open handles.
                StopLocked();

                _lastError = "";
                // Any index below -1 is treated as the default device; for example -5 becomes -1.
                _deviceIndex = deviceIndex < WAVE_MAPPER ? WAVE_MAPPER : deviceIndex;
                _gainPercent = Math.Max(0, Math.Min(250, gainPercent));
                _noiseGateEnabled = noiseGate;
                _masterVolume = Math.Max(0.0, Math.Min(1.0, masterVolume));
                _lastVuLevel = 0;
                _consecutiveSpeechChunks = 0;
                Interlocked.Exchange(ref _lastSpeechUtcMs, 0);
                Interlocked.Exchange(ref _totalBytesRouted, 0);

                // At 22050 Hz, 16-bit mono gives 2 bytes per frame and 44100 bytes per second, so
                // each 1024-byte buffer is 512 samples, about 23.2 ms. Input and output share this
                // format, so blocks are copied without conversion.
                WAVEFORMATEX wfx = new WAVEFORMATEX
                {
                    wFormatTag = WAVE_FORMAT_PCM,
                    nChannels = 1,
                    nSamplesPerSec = 22050,
                    wBitsPerSample = 16,
                    nBlockAlign = 1 * (16 / 8),
                    nAvgBytesPerSec = 22050 * 1 * (16 / 8),
                    cbSize = 0
                };

                IntPtr hIn = IntPtr.Zero;
                IntPtr hOut = IntPtr.Zero;

                int resIn = -1;
                // No callback is registered; PumpLoop finds completed buffers by polling
                // WHDR_DONE.
                try { resIn = waveInOpen(out hIn, _deviceIndex, ref wfx, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL); } catch { resIn = -1; }
                if (resIn != 0 || hIn == IntPtr.Zero)
                {
                    _lastError = "No microphone / wireless receiver detected on selected PC input (code " + resIn + ").";
                    return false;
                }

                int resOut = -1;
                // Output always goes to the default playback device, whichever input was chosen.
                try { resOut = waveOutOpen(out hOut, WAVE_MAPPER, ref wfx, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL); } catch { resOut = -1; }
                if (resOut != 0 || hOut == IntPtr.Zero)
                {
                    // Closes the already-open input so a failed output open leaves no device held.
                    try { waveInClose(hIn); } catch {}
                    _lastError = "PC speaker / amplifier output device is unavailable (code " + resOut + ").";
                    return false;
                }

                // Handles are stored in fields only after both opens succeed, so StopLocked never
                // sees a half-open pair.
                _hWaveIn = hIn;
                _hWaveOut = hOut;
                // Apply the master volume to the output device
                ApplyHardwareVolume(_hWaveOut, _masterVolume);

                int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));

                // Pre-submit 6 input buffers so winmm always has PC-mic audio queued
                _inSlots = new BufferSlot[6];
                // If a prepare or add call fails, that slot stays InUse false, and PumpLoop skips
                // it for the rest of the session.
                for (int i = 0; i < 6; i++)
                {
                    BufferSlot slot = CreateSlot(1024, hdrSize);
                    WAVEHDR hdr = new WAVEHDR
                    {
                        lpData = slot.DataHandle.AddrOfPinnedObject(),
                        dwBufferLength = 1024,
                        dwFlags = 0
                    };
                    Marshal.StructureToPtr(hdr, slot.HeaderPtr, false);
                    if (waveInPrepareHeader(_hWaveIn, slot.HeaderPtr, hdrSize) == 0)
                    {
                        if (waveInAddBuffer(_hWaveIn, slot.HeaderPtr, hdrSize) == 0)
                            slot.InUse = true;
                    }
                    _inSlots[i] = slot;
                }

                // Pre-allocate 8 output buffer slots for winmm playback
                _outSlots = new BufferSlot[8];
                for (int i = 0; i < 8; i++)
                {
                    // Output slots are only allocated here; each header is prepared when a
                    // processed block is written into it.
                    _outSlots[i] = CreateSlot(1024, hdrSize);
                }

                // Capture starts after the buffers are queued, so winmm has somewhere to put the
                // first audio.
                int resStart = waveInStart(_hWaveIn);
                if (resStart != 0)
                {
                    // Fields already hold the open handles and slots here, so StopLocked can
                    // reset, close and free them.
                    StopLocked();
                    _lastError = "Could not start PC microphone capture.";
                    return false;
                }

                // Locals are captured so the pump works on this session's handles and pools even
                // after StopLocked clears the fields.
                IntPtr pumpIn = _hWaveIn;
                IntPtr pumpOut = _hWaveOut;
                BufferSlot[] inPool = _inSlots;
                BufferSlot[] outPool = _outSlots;

                // Must be set before the thread starts, or PumpLoop would see false and return at
                // once.
                _running = true;
                _pumpThread = new Thread(() => PumpLoop(pumpIn, pumpOut, inPool, outPool));
                // As a background thread it does not keep the process alive on exit.
                _pumpThread.IsBackground = true;
                _pumpThread.Priority = ThreadPriority.AboveNormal;
                _pumpThread.Start();

                return true;
            }
        }

        private static BufferSlot CreateSlot(int byteCapacity, int hdrSize)
        {
            BufferSlot slot = new BufferSlot();
            slot.Data = new byte[byteCapacity];
            slot.DataHandle = GCHandle.Alloc(slot.Data, GCHandleType.Pinned);
            slot.HeaderPtr = Marshal.AllocHGlobal(hdrSize);
            // AllocHGlobal does not zero its memory, so the header is cleared byte by byte before
            // first use.
            for (int i = 0; i < hdrSize; i++) Marshal.WriteByte(slot.HeaderPtr, i, 0);
            slot.InUse = false;
            return slot;
        }

        private void PumpLoop(IntPtr hIn, IntPtr hOut, BufferSlot[] inPool, BufferSlot[] outPool)
        {
            // Each pass first frees finished output slots so pass 2 can find free ones, then
            // handles every completed capture buffer.
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));

            while (_running)
            {
                bool didWork = false;
                try
                {
                    // PASS 1: reclaim output buffers that winmm has finished playing
                    for (int i = 0; i < outPool.Length; i++)
                    {
                        // Reading the header back from native memory is the only way to see the
                        // flags winmm has set.
                        BufferSlot slot = outPool[i];
                        if (!slot.InUse) continue;
                        WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(slot.HeaderPtr, typeof(WAVEHDR));
                        if ((hdr.dwFlags & WHDR_DONE) != 0)
                        {
                            if ((hdr.dwFlags & WHDR_PREPARED) != 0)
                                waveOutUnprepareHeader(hOut, slot.HeaderPtr, hdrSize);
                            slot.InUse = false;
                        }
                    }

                    // PASS 2: process every completed input buffer and refill it
                    for (int i = 0; i < inPool.Length; i++)
                    {
                        // Leaves the pass quickly once Stop clears the flag, instead of requeuing
                        // more buffers.
                        if (!_running) break;
                        BufferSlot inSlot = inPool[i];
                        if (!inSlot.InUse) continue;
                        WAVEHDR inHdr = (WAVEHDR)Marshal.PtrToStructure(inSlot.HeaderPtr, typeof(WAVEHDR));

                        // A buffer winmm has not finished filling is still owned by winmm and must
                        // not be touched.
                        if ((inHdr.dwFlags & WHDR_DONE) == 0) continue;
                        didWork = true;

                        // Process the completed block if it holds real data
                        int bytes = (int)inHdr.dwBytesRecorded & ~1;
                        // Rounded down to whole 16-bit samples and capped at the slot size; for
                        // example 1023 recorded bytes become 1022.
                        if (bytes > inSlot.Data.Length) bytes = inSlot.Data.Length & ~1;
                        if (bytes >= 2)
                        {
                            // Find a free output buffer slot
                            BufferSlot outSlot = null;
                            // Takes the first free output slot; if all eight are still playing,
                            // this block is dropped, but the capture buffer is still requeued
                            // below.
                            for (int j = 0; j < outPool.Length; j++)
                            {
                                if (!outPool[j].InUse)
                                {
                                    outSlot = outPool[j];
                                    break;
                                }
                            }
                            if (outSlot != null)
                            {
                                // Gain and limiting write into the output slot's own buffer, so
                                // the capture buffer can be refilled at once.
                                ProcessAndCopyPcm(inSlot.Data, outSlot.Data, bytes);
                                Interlocked.Add(ref _totalBytesRouted, bytes);

                                WAVEHDR outHdr = new WAVEHDR
                                {
                                    lpData = outSlot.DataHandle.AddrOfPinnedObject(),
                                    dwBufferLength = (uint)bytes,
                                    dwFlags = 0
                                };
                                // A fresh header with dwFlags 0 is written each time before
                                // preparing it.
                                Marshal.StructureToPtr(outHdr, outSlot.HeaderPtr, false);

                                if (waveOutPrepareHeader(hOut, outSlot.HeaderPtr, hdrSize) == 0)
                                {
                                    // Marked in use before writing; if the write fails the header
                                    // is unprepared and the slot is released again.
                                    outSlot.InUse = true;
                                    if (waveOutWrite(hOut, outSlot.HeaderPtr, hdrSize) != 0)
                                    {
                                        waveOutUnprepareHeader(hOut, outSlot.HeaderPtr, hdrSize);
                                        outSlot.InUse = false;
                                    }
                                }
                            }
                        }

                        // Reclaim input buffer and refill it for continuous capture
                        if ((inHdr.dwFlags & WHDR_PREPARED) != 0)
                            waveInUnprepareHeader(hIn, inSlot.HeaderPtr, hdrSize);
                        // The slot is marked free before the requeue and set back to InUse only if
                        // prepare and add both succeed.
                        inSlot.InUse = false;
                        if (_running)
                        {
                            WAVEHDR newIn = new WAVEHDR
                            {
                                lpData = inSlot.DataHandle.AddrOfPinnedObject(),
                                dwBufferLength = (uint)inSlot.Data.Length,
                                dwFlags = 0
                            };
                            Marshal.StructureToPtr(newIn, inSlot.HeaderPtr, false);
                            if (waveInPrepareHeader(hIn, inSlot.HeaderPtr, hdrSize) == 0)
                            {
                                if (waveInAddBuffer(hIn, inSlot.HeaderPtr, hdrSize) == 0)
                                    inSlot.InUse = true;
                            }
                        }
                    }
                }
                catch {}
                
                // Sleep 4ms only when no microphone frame was ready
                if (!didWork) Thread.Sleep(4);
            }
        }

        /// <summary>Digital Signal Processing in-loop gain and soft-limiter that protects speakers from clipping.</summary>
        private void ProcessAndCopyPcm(byte[] src, byte[] dst, int byteCount)
        {
            // Runs on the pump thread for each completed block, reading gain and gate settings
            // once so one block uses consistent values.
            int sampleCount = byteCount / 2;
            double g = _gainPercent / 100.0;
            bool gate = _noiseGateEnabled;

            // Calculate raw chunk RMS power before applying gain (for speech detection & VU metering)
            double sumSq = 0;
            // Measures RMS on the raw input, before gain, for speech detection and VU metering.
            for (int i = 0; i < sampleCount; i++)
            {
                // Samples are little-endian signed 16-bit: low byte first, and the cast to short
                // restores the sign.
                short s = (short)(src[i * 2] | (src[i * 2 + 1] << 8));
                double v = s / 32768.0;
                sumSq += (v * v);
            }
            // The divisor falls back to 1, so an empty block yields 0 instead of dividing by zero.
            double baseRms = Math.Sqrt(sumSq / (sampleCount > 0 ? sampleCount : 1));
            // Gain below 50% is treated as 0.5 here, so speech is still detected when playback
            // gain is 0.
            double speechRms = baseRms * Math.Max(0.5, g);
            // Example: baseRms 0.05 at gain 120% gives min(1, 0.05 * 5 * 1.2) = 0.3, so the level
            // is 30.
            _lastVuLevel = (int)Math.Round(Math.Min(1.0, baseRms * 5.0 * g) * 100.0);

            // ── Adaptive speech detection ──
            // Requires 3 consecutive loud chunks (≈70 ms @ 23 ms/chunk) to suppress spurious background-noise spikes.
            if (speechRms >= _speechThreshold)
            {
                // At medium sensitivity with gain 1.2, a block with baseRms 0.03 gives speechRms
                // 0.036 >= 0.032 and counts toward the three-block run.
                _consecutiveSpeechChunks++;
                if (_consecutiveSpeechChunks >= 3)
                {
                    Interlocked.Exchange(ref _lastSpeechUtcMs, NowUtcMs());
                }
            }
            else
            {
                _consecutiveSpeechChunks = 0;
            }

            // Noise Gate filter removes environmental mic hiss/static on silence
            if ((gate && baseRms < 0.012) || g <= 0.001)
            {
                // Silence is written when the gate is on and the raw RMS is under 0.012, or when
                // gain is effectively zero; speech detection above has already run.
                Array.Clear(dst, 0, byteCount);
                return;
            }

            // Above 0.92 the signal is compressed with tanh. For example, scaled 1.1 becomes 0.92
            // + tanh(0.54) * 0.07, about 0.955, and output can never exceed 0.99. Negative values
            // mirror this.
            const double threshold = 0.92;
            for (int i = 0; i < sampleCount; i++)
            {
                short rawSample = (short)(src[i * 2] | (src[i * 2 + 1] << 8));
                double scaled = (rawSample / 32768.0) * g;

                // Soft limiting DSP algorithm prevents audible crackling/distortion at extreme preamp gains
                if (scaled > threshold)
                {
                    scaled = threshold + Math.Tanh((scaled - threshold) * 3.0) * 0.07;
                }
                else if (scaled < -threshold)
                {
                    scaled = -threshold + Math.Tanh((scaled + threshold) * 3.0) * 0.07;
                }

                // The hard clamp is kept as a guard after the soft limiter.
                if (scaled > 1.0) scaled = 1.0;
                if (scaled < -1.0) scaled = -1.0;

                // Negatives scale by 32768 and positives by 32767, so full scale maps to -32768
                // and 32767 without overflowing short.
                short outSample = (short)(scaled < 0 ? scaled * 32768.0 : scaled * 32767.0);
                dst[i * 2] = (byte)(outSample & 0xFF);
                dst[i * 2 + 1] = (byte)((outSample >> 8) & 0xFF);
            }
        }

        public void Stop()
        {
            lock (_lifecycleLock)
            {
                StopLocked();
            }
        }

        // Caller must hold _lifecycleLock.
        private void StopLocked()
        {
            // _running is cleared first so the pump exits its loop before the handles it uses are
            // reset and closed.
            _running = false;
            _lastVuLevel = 0;

            _consecutiveSpeechChunks = 0;
            Interlocked.Exchange(ref _lastSpeechUtcMs, 0);

            if (_pumpThread != null)
            {
                // Waits at most 2000 ms for the pump thread to finish.
                try { _pumpThread.Join(2000); } catch { }
                _pumpThread = null;
            }

            // Grab handles and slot arrays while still holding the lifecycle lock.
            IntPtr hIn = _hWaveIn;
            // Fields are cleared under the lock, so a later SetMasterVolume or a second Stop sees
            // no handles and does nothing.
            IntPtr hOut = _hWaveOut;
            BufferSlot[] inSlots = _inSlots;
            BufferSlot[] outSlots = _outSlots;
            _hWaveIn = IntPtr.Zero;
            _hWaveOut = IntPtr.Zero;
            _inSlots = null;
            _outSlots = null;

            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));

            // ── Shut down the wave INPUT device first ──
            if (hIn != IntPtr.Zero)
            {
                // Resetting makes winmm return every queued capture buffer and mark it done.
                try { waveInReset(hIn); } catch { }

                // Wait for winmm to release every pre-queued input buffer.
                if (inSlots != null)
                {
                    // Polls up to 15 times with 15 ms sleeps, about 225 ms, unpreparing each
                    // returned buffer.
                    for (int attempt = 0; attempt < 15; attempt++)
                    {
                        bool anyLeft = false;
                        for (int i = 0; i < inSlots.Length; i++)
                        {
                            BufferSlot slot = inSlots[i];
                            if (slot == null || !slot.InUse || slot.HeaderPtr == IntPtr.Zero) continue;
                            WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(slot.HeaderPtr, typeof(WAVEHDR));
                            if ((hdr.dwFlags & WHDR_DONE) != 0)
                            {
                                try { waveInUnprepareHeader(hIn, slot.HeaderPtr, hdrSize); } catch { }
                                slot.InUse = false;
                            }
                            else
                            {
                                anyLeft = true;
                            }
                        }
                        if (!anyLeft) break;
                        Thread.Sleep(15);
                    }
                }

                // Close with retry.
                int inCloseRes = -1;
                // Close is tried up to 5 times, 20 ms apart. If it never returns 0, the slot pool
                // is not freed, so winmm cannot write into released memory.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try { inCloseRes = waveInClose(hIn); } catch { inCloseRes = -1; }
                    if (inCloseRes == 0) break;
                    Thread.Sleep(20);
                }

                // Only free buffers once winmm has actually closed the input device.
                if (inSlots != null && inCloseRes == 0) FreeSlotPool(inSlots);
            }

            // ── Shut down the wave OUTPUT device ──
            if (hOut != IntPtr.Zero)
            {
                // Same sequence as for input: reset, wait for the buffers to come back, close with
                // retries, then free only after a successful close.
                try { waveOutReset(hOut); } catch { }

                // Wait for winmm to release every pending output buffer so it does not
                // touch freed native memory.
                if (outSlots != null)
                {
                    for (int attempt = 0; attempt < 15; attempt++)
                    {
                        bool anyLeft = false;
                        for (int i = 0; i < outSlots.Length; i++)
                        {
                            BufferSlot slot = outSlots[i];
                            if (slot == null || !slot.InUse || slot.HeaderPtr == IntPtr.Zero) continue;
                            WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(slot.HeaderPtr, typeof(WAVEHDR));
                            if ((hdr.dwFlags & WHDR_DONE) != 0)
                            {
                                try { waveOutUnprepareHeader(hOut, slot.HeaderPtr, hdrSize); } catch { }
                                slot.InUse = false;
                            }
                            else
                            {
                                anyLeft = true;
                            }
                        }
                        if (!anyLeft) break;
                        Thread.Sleep(15);
                    }
                }

                // Close with retry and make sure it really succeeded before freeing memory.
                int outCloseRes = -1;
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try { outCloseRes = waveOutClose(hOut); } catch { outCloseRes = -1; }
                    if (outCloseRes == 0) break;
                    Thread.Sleep(20);
                }

                // Only free slot memory once winmm has actually closed the output device.
                if (outSlots != null && outCloseRes == 0) FreeSlotPool(outSlots);
            }
        }

        /// <summary>
        /// Frees each header's native memory and unpins its data; HeaderPtr is zeroed and
        /// IsAllocated checked so repeated calls do not free twice.
        /// </summary>
        private static void FreeSlotPool(BufferSlot[] pool)
        {
            for (int i = 0; i < pool.Length; i++)
            {
                BufferSlot slot = pool[i];
                if (slot == null) continue;
                try
                {
                    if (slot.HeaderPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(slot.HeaderPtr);
                        slot.HeaderPtr = IntPtr.Zero;
                    }
                }
                catch { }
                try
                {
                    if (slot.DataHandle.IsAllocated) slot.DataHandle.Free();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            // Disposing only stops routing; the instance can be started again afterwards.
            Stop();
        }
    }
}
