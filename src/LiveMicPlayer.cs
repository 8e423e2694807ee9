/*
 * Streams mono 16-bit PCM chunks to the default wave output through WinMM waveOut. EnqueuePcm16
 * computes each chunk's RMS for a VU level and speech detection. It then copies the chunk into a
 * bounded queue, which drops the oldest chunks when full. A background feeder thread started by
 * Start polls a fixed pool of pinned buffers for the done flag, unprepares finished ones, and
 * copies queued chunks into free buffers for waveOutWrite. A prebuffer gate holds playback back
 * and rearms when the queue and all buffers run dry. Start and Stop share a lifecycle lock, and
 * Stop waits for the feeder before resetting, closing and freeing the device. When no device
 * opens, the feeder still drains the queue and counts bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace SchoolBellSystem
{
    /// <summary>
    /// 实时 PCM 播放器：WinMM waveOut 多缓冲流式播放。
    /// 在专用后台线程里用 waveOutWrite 持续喂缓冲，WAVE_MAPPER 路由，与 UI 线程解耦。
    /// </summary>
    public class LiveMicPlayer : IDisposable
    {
        public LiveMicPlayer()
        {
        }

        /// <summary>
        /// Serializes Start, Stop and SetVolume, so a volume change reads _hWaveOut only while no
        /// other call is replacing or clearing it.
        /// </summary>
        private readonly object _lifecycleLock = new object();
        /// <summary>
        /// Guards _pcmQueue between the thread calling EnqueuePcm16 and the feeder thread; Start
        /// and StopLocked also take it to clear leftovers.
        /// </summary>
        private readonly object _queueLock = new object();
        private readonly Queue<byte[]> _pcmQueue = new Queue<byte[]>();

        // 必须是 nint：waveOutOpen 的 out hWaveOut 是 HWAVEOUT（指针大小）。
        private nint _hWaveOut = IntPtr.Zero;

        // ---- 播放线程 ----
        // 本类全程 CALLBACK_NULL：不挂 fdwOpen 回调，改用独立 feeder 线程轮询
        // WHDR_DONE 标志 + waveOutWrite 补缓冲，把"缓冲完成→提交新块"的闭环放在
        // feeder 线程里。
        private BufferSlot[] _slots;
        private System.Threading.Thread _feederThread;
        /// <summary>
        /// Volatile so the feeder's while loop and EnqueuePcm16 see the false written by StopLocked
        /// without extra locking.
        /// </summary>
        private volatile bool _running = false;
        private volatile bool _hasOutputDevice = false;
        // 播放音量（0.0-1.0），经 waveOutSetVolume 作用于设备。
        private double _volume = 0.95;

        [DllImport("winmm.dll")]
        private static extern int waveOutOpen(out nint hWaveOut, int uDeviceID, ref WAVEFORMATEX lpFormat, nint dwCallback, nint dwInstance, int fdwOpen);

        [DllImport("winmm.dll")]
        private static extern int waveOutPrepareHeader(nint hWaveOut, nint lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutUnprepareHeader(nint hWaveOut, nint lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutWrite(nint hWaveOut, nint lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        private static extern int waveOutReset(nint hWaveOut);

        [DllImport("winmm.dll")]
        private static extern int waveOutClose(nint hWaveOut);

        [DllImport("winmm.dll")]
        private static extern int waveOutSetVolume(nint hWaveOut, uint dwVolume);

        /// <summary>
        /// With no callback, finished buffers are only found by the feeder reading WHDR_DONE from
        /// each header.
        /// </summary>
        private const int CALLBACK_NULL = 0;
        private const uint WHDR_DONE = 0x00000001;
        private const uint WHDR_PREPARED = 0x00000002;
        private const int WAVE_MAPPER = -1;
        private const ushort WAVE_FORMAT_PCM = 1;

        private int _sampleRate = 22050;
        /// <summary>
        /// Start and SetMode overwrite both limits with 2/6 or 4/12.
        /// </summary>
        private int _prebufferChunks = 2;
        private int _maxQueueChunks = 7;
        /// <summary>
        /// Default equals the "medium" RMS threshold chosen by SetSpeechSensitivity.
        /// </summary>
        private double _speechThreshold = 0.032;
        /// <summary>
        /// Counts back-to-back chunks whose RMS reached the threshold; any quieter chunk resets it
        /// to zero.
        /// </summary>
        private int _consecutiveSpeechChunks = 0;
        private long _lastSpeechUtcMs = 0;
        public bool IsRunning { get { return _running; } }
        public bool HasOutputDevice { get { return _hasOutputDevice; } }
        private long _totalBytesPlayed = 0;
        private volatile int _lastVuLevel = 0; // 0-100 实时 VU 电平 (基于 PCM RMS)

        public long TotalBytesPlayed { get { return Interlocked.Read(ref _totalBytesPlayed); } }
        /// <summary>实时 VU 电平 (0-100)，基于 PCM RMS。</summary>
        public int LastVuLevel { get { return _lastVuLevel; } }

        /// <summary>最近一次"足以算作喊话"的 PCM chunk 时刻（UTC Ms），外部/内部读取用。</summary>
        public long LastSpeechUtcMs { get { return Interlocked.Read(ref _lastSpeechUtcMs); } }

        private static long NowUtcMs()
        {
            // Milliseconds since the Unix epoch; callers only compare differences, and 0 in
            // _lastSpeechUtcMs means no speech recorded.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>根据 Settings 把 UI 档位字符串映射到 RMS 阈值。
        /// "低"(安静环境)：0.058；"中"(常规教室)：0.032；"高"(强噪声/大空间)：0.016。</summary>
        public void SetSpeechSensitivity(string sens)
        {
            // Null becomes "medium"; after trimming and lowercasing, only the English words "low"
            // and "high" are matched, and every other string gets 0.032.
            string v = (sens ?? "medium").Trim().ToLowerInvariant();
            if (v == "low") _speechThreshold = 0.058;
            else if (v == "high") _speechThreshold = 0.016;
            else _speechThreshold = 0.032;
        }

        public bool IsSpeechActive(int holdMs = 1500)
        {
            if (!_running) return false;
            long t = Interlocked.Read(ref _lastSpeechUtcMs);
            // With the default holdMs, speech stamped at t reads as active at t+1200 ms but not at
            // t+1600 ms; a zero stamp is never active.
            return t > 0 && (NowUtcMs() - t) < holdMs;
        }

        /// <summary>
        /// 起播。sampleRate 支持 8000–48000，超出范围时回落到 22050。
        ///  - smoothMode 对应两档播放策略（流畅/低延迟）：
        ///      smoothMode=false（低延迟）：prebuffer 2 块 / 队列上限 6 块
        ///      smoothMode=true （流畅）  ：prebuffer 4 块 / 队列上限 12 块
        /// </summary>
        public void Start(int sampleRate = 22050, bool smoothMode = false, double volume = 0.95)
        {
            lock (_lifecycleLock)
            {
            // Tearing down first means a repeated Start never leaves an earlier device handle or
            // feeder thread running alongside the new one.
            StopLocked();

            // For example, 96000 or 4000 falls back to 22050, while 44100 is kept.
            if (sampleRate < 8000 || sampleRate > 48000) sampleRate = 22050;
            _sampleRate = sampleRate;
            _volume = Math.Max(0.0, Math.Min(1.0, volume));
            _prebufferChunks = smoothMode ? 4 : 2;
            _maxQueueChunks = smoothMode ? 12 : 6;

            Interlocked.Exchange(ref _totalBytesPlayed, 0);
            Interlocked.Exchange(ref _lastSpeechUtcMs, 0);
            _consecutiveSpeechChunks = 0;
            _lastVuLevel = 0;
            // Clearing here drops chunks left from an earlier session; EnqueuePcm16 refuses input
            // until _running is set below.
            lock (_queueLock) _pcmQueue.Clear();

            WAVEFORMATEX wfx = new WAVEFORMATEX();
            wfx.wFormatTag = WAVE_FORMAT_PCM;
            wfx.nChannels = 1;
            wfx.nSamplesPerSec = (uint)_sampleRate;
            wfx.wBitsPerSample = 16;
            wfx.nBlockAlign = 2;
            // Two bytes per mono sample, so 22050 Hz gives 44100 bytes per second.
            wfx.nAvgBytesPerSec = (uint)(_sampleRate * 2);
            wfx.cbSize = 0;

            nint hWaveOut = IntPtr.Zero;
            int openResult = -1;
            try
            {
                // Any exception from the call, such as a missing library, is treated like a failed
                // open.
                openResult = waveOutOpen(out hWaveOut, WAVE_MAPPER, ref wfx, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
            }
            catch
            {
                openResult = -1;
            }

            // 只有 waveOutOpen 真正成功且句柄有效才标记"设备可用"；设备不可用时
            // 播放线程只消费 PCM，不提交 WinMM。
            if (openResult == 0 && hWaveOut != IntPtr.Zero)
            {
                _hWaveOut = hWaveOut;
                _hasOutputDevice = true;
                // Volume is applied as soon as the handle is valid, before any buffer is written.
                ApplyHardwareVolume(_hWaveOut, _volume);

                // 缓冲池：数据与 WAVEHDR 头常驻 pin，不随 Prepare/Unprepare 释放。
                int slotCount = 16;
                // Sixteen slots of 16384 bytes; at 22050 Hz one slot holds about 0.37 s of audio,
                // and longer chunks are cut to this size by the feeder.
                int bufferSize = 16384;


                _slots = new BufferSlot[slotCount];
                int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
                for (int si = 0; si < slotCount; si++)
                {
                    BufferSlot slot = new BufferSlot();
                    slot.Data = new byte[bufferSize];
                    // Pinned so the address handed to WinMM in lpData cannot move while the device
                    // reads it; the handle is freed only in StopLocked after a successful close.
                    slot.DataHandle = GCHandle.Alloc(slot.Data, GCHandleType.Pinned);
                    // The header lives in unmanaged memory so WinMM can set dwFlags in place and
                    // the feeder can read them back with PtrToStructure.
                    slot.HeaderPtr = Marshal.AllocHGlobal(hdrSize);

                    // 初始化头部结构为零
                    for (int b = 0; b < hdrSize; b++) Marshal.WriteByte(slot.HeaderPtr, b, 0);
                    slot.InUse = false;
                    _slots[si] = slot;
                }
            }
            else
            {
                _hWaveOut = IntPtr.Zero;
                _hasOutputDevice = false;
                _slots = null;
            }

            // Must be true before the thread starts, or FeederLoop's while condition would end it
            // at once.
            _running = true;
            // feeder 线程闭包捕获局部变量而非成员字段，规避
            // "Stop 清引用 -> Join 等旧线程 -> Start 新字段"在重复开关下的空判断。
            nint sessionWaveOut = _hWaveOut;
            // These locals fix the handle, slots and device flag for this session, so StopLocked
            // clearing the fields cannot change what a running feeder uses.
            BufferSlot[] sessionSlots = _slots;
            bool sessionHasDevice = _hasOutputDevice;
            _feederThread = new System.Threading.Thread(
                () => FeederLoop(sessionWaveOut, sessionSlots, sessionHasDevice));
            _feederThread.IsBackground = true;
            // Raised priority helps the polling thread refill buffers on time.
            _feederThread.Priority = System.Threading.ThreadPriority.AboveNormal;
            _feederThread.Start();
            }
        }

        /// <summary>
        /// 运行时切换播放策略（流畅/低延迟），无需重建 waveOut 设备。
        /// 下一次抽包起生效。
        /// </summary>
        public void SetMode(bool smoothMode)
        {
            // Written without a lock; the feeder uses the new prebuffer count on its next pass,
            // and the next enqueue trims the queue, e.g. 10 queued chunks drop to 5 before the new
            // one makes 6.
            _prebufferChunks = smoothMode ? 4 : 2;
            _maxQueueChunks = smoothMode ? 12 : 6;
        }

        /// <summary>
        /// 实时改播放音量（0.0-1.0），经 waveOutSetVolume 写入当前设备。
        /// </summary>
        public void SetVolume(double volume)
        {
            // Clamped, so 1.3 becomes 1.0 and -0.2 becomes 0.0.
            _volume = Math.Max(0.0, Math.Min(1.0, volume));
            lock (_lifecycleLock) { ApplyHardwareVolume(_hWaveOut, _volume); }
        }

        private static void ApplyHardwareVolume(nint hWaveOut, double vol)
        {
            try
            {
                if (hWaveOut == IntPtr.Zero) return;
                // Scales to the 16-bit range, e.g. 0.95 × 65535 = 62258.25, rounded to 62258.
                ushort level = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, (int)Math.Round(vol * ushort.MaxValue)));
                // The low word is the left channel and the high word the right, so both channels
                // get the same level.
                uint packed = (uint)level | ((uint)level << 16);
                waveOutSetVolume(hWaveOut, packed);
            }
            catch { }
        }

        /// <summary>
        /// 入队；队列满时先丢最旧块。
        /// </summary>
        public void EnqueuePcm16(byte[] pcmBytes)
        {
            // Input is ignored while stopped and when it holds less than one 16-bit sample.
            if (!_running || pcmBytes == null || pcmBytes.Length < 2)
            {
                return;
            }
            // Drops a trailing odd byte, e.g. 1025 bytes become 1024 (512 samples).
            int bytes = pcmBytes.Length & ~1;
            if (bytes <= 0) return;
            // 整包 RMS（仅用作 VU 显示/实时喊话判定，不参与播放决策）。采样前无锁。
            int sampleCount = bytes / 2;
            double sumSq = 0.0;
            for (int i = 0; i < sampleCount; i++)
            {
                // Little-endian sample; the cast to short makes values of 0x8000 and above
                // negative.
                short s = (short)(pcmBytes[i * 2] | (pcmBytes[i * 2 + 1] << 8));
                double f = s / 32768.0;
                sumSq += f * f;
            }
            double rms = Math.Sqrt(sumSq / (sampleCount > 0 ? sampleCount : 1));
            // 更新实时 VU 读数（0-100，int 原子赋值，UI 线程直接读取）
            _lastVuLevel = (int)Math.Round(Math.Min(1.0, rms * 5.0) * 100.0);

            if (rms >= _speechThreshold)
            {
                _consecutiveSpeechChunks++;
                // A single loud chunk counts as speech only with at least 1200 samples (about 54
                // ms at 22050 Hz); shorter loud chunks need two in a row.
                if (sampleCount >= 1200 || _consecutiveSpeechChunks >= 2)
                {
                    Interlocked.Exchange(ref _lastSpeechUtcMs, NowUtcMs());
                }
            }
            else
            {
                _consecutiveSpeechChunks = 0;
            }

            // The queue keeps its own copy, so the caller may reuse its array after the call
            // returns.
            byte[] copy = new byte[bytes];
            Buffer.BlockCopy(pcmBytes, 0, copy, 0, bytes);

            lock (_queueLock)
            {
                // A loop rather than a single check, because SetMode can lower the limit by
                // several chunks at once.
                while (_pcmQueue.Count >= _maxQueueChunks)
                {
                    _pcmQueue.Dequeue();
                }
                _pcmQueue.Enqueue(copy);
            }
        }

        /// <summary>
        /// 专用后台 feeder：循环查 WHDR 完成状态并补发。
        ///   - 攒够 prebuffer 块数才起播；
        ///   - 队列空且所有槽都已播完时重新进入预缓冲。
        /// </summary>
        private void FeederLoop(nint hWaveOut, BufferSlot[] slots, bool hasDevice)
        {
            // Passed as uSize to every prepare, unprepare and write call, matching the header
            // written into each slot.
            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            bool prebufferDone = false;

            while (_running)
            {
                try
                {
                    // 1) 扫描所有槽；被 WinMM 标记 WHDR_DONE 的立即 Unprepare + 归还
                    if (hasDevice && hWaveOut != IntPtr.Zero && slots != null)
                    {
                        for (int i = 0; i < slots.Length; i++)
                        {
                            BufferSlot slot = slots[i];
                            if (!slot.InUse) continue;
                            // Reads the header back from unmanaged memory because WinMM sets
                            // WHDR_DONE there, not in any managed copy.
                            WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(slot.HeaderPtr, typeof(WAVEHDR));
                            if ((hdr.dwFlags & WHDR_DONE) != 0)
                            {
                                if ((hdr.dwFlags & WHDR_PREPARED) != 0)
                                {
                                    // Unprepared before the slot is marked free; step 3 prepares
                                    // it again with a fresh header.
                                    waveOutUnprepareHeader(hWaveOut, slot.HeaderPtr, hdrSize);
                                }
                                slot.InUse = false;
                            }
                        }
                    }

                    // 2) 流控：prebuffer 阶段 = 攒够 prebufferChunks 块才放；
                    // 稳态 = 队列空且所有槽都已播完才重置预缓冲
                    byte[] next = null;
                    lock (_queueLock)
                    {
                        // In low-latency mode nothing is dequeued until two chunks are waiting; in
                        // smooth mode, four.
                        if (!prebufferDone && _pcmQueue.Count >= _prebufferChunks)
                        {
                            prebufferDone = true;
                        }
                        if (prebufferDone && _pcmQueue.Count > 0)
                        {
                            next = _pcmQueue.Dequeue();
                        }
                        else if (prebufferDone && _pcmQueue.Count == 0)
                        {
                            // Playback goes back to prebuffering only when the queue is empty and
                            // no slot is still on the device; with no device the slots are null,
                            // so every empty pass rearms it.
                            bool anyInUse = false;
                            if (slots != null)
                            {
                                for (int i = 0; i < slots.Length; i++)
                                    if (slots[i].InUse) { anyInUse = true; break; }
                            }
                            if (!anyInUse) prebufferDone = false;
                        }
                    }

                    if (next == null)
                    {
                        // 没数据可播：稍等 5ms，别烧满 CPU
                        Thread.Sleep(5);
                        continue;
                    }

                    // 未接设备时 PCM 只需被消费（丢弃）以保持队列/计数推进，不提交 WinMM。
                    Interlocked.Add(ref _totalBytesPlayed, next.Length);
                    // Bytes are counted before this check, so TotalBytesPlayed grows even when
                    // there is no device or a chunk is later dropped for lack of a free slot.
                    if (!hasDevice || hWaveOut == IntPtr.Zero || slots == null)
                    {
                        continue;
                    }

                    // 3) 取空闲槽；一槽都没有时丢弃此块
                    BufferSlot usable = null;
                    for (int i = 0; i < slots.Length; i++)
                    {
                        if (!slots[i].InUse) { usable = slots[i]; break; }
                    }
                    // The chunk dequeued above is not put back, and its bytes were already
                    // counted.
                    if (usable == null)
                    {
                        Thread.Sleep(6);
                        continue;
                    }

                    // 把 PCM 拷贝到已 Pin 的数据缓冲
                    int copyLen = Math.Min(next.Length, usable.Data.Length) & ~1;
                    // Copy length is capped at the slot size and kept even, so a 20000-byte chunk
                    // plays only its first 16384 bytes.
                    Buffer.BlockCopy(next, 0, usable.Data, 0, copyLen);

                    WAVEHDR newHdr = new WAVEHDR();
                    newHdr.lpData = usable.DataHandle.AddrOfPinnedObject();
                    newHdr.dwBufferLength = (uint)copyLen;
                    newHdr.dwBytesRecorded = 0;
                    newHdr.dwUser = IntPtr.Zero;
                    newHdr.dwFlags = 0;
                    newHdr.dwLoops = 0;
                    newHdr.lpNext = IntPtr.Zero;
                    newHdr.reserved = IntPtr.Zero;
                    // A fresh header with dwFlags 0 replaces the old one, so the previous
                    // WHDR_DONE cannot make the slot look finished before WinMM plays it.
                    Marshal.StructureToPtr(newHdr, usable.HeaderPtr, false);

                    int prepRes = waveOutPrepareHeader(hWaveOut, usable.HeaderPtr, hdrSize);
                    if (prepRes == 0)
                    {
                        // Marked busy before the write, so the failure branch below can undo both
                        // the prepare and the busy flag.
                        usable.InUse = true;
                        int writeRes = waveOutWrite(hWaveOut, usable.HeaderPtr, hdrSize);
                        if (writeRes != 0)
                        {
                            waveOutUnprepareHeader(hWaveOut, usable.HeaderPtr, hdrSize);
                            usable.InUse = false;
                        }
                    }
                }
                catch
                {
                    // WinMM 瞬间的失败（设备拔出/断开）直接吞掉，等 Stop/Dispose
                    // 整体结束线程，不抛异常扰主线程
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>停止播放并释放 waveOut / 缓冲 / 后台线程。</summary>
        public void Stop()
        {
            lock (_lifecycleLock) { StopLocked(); }
        }
        private void StopLocked()
        {
            // Clearing _running first lets the feeder's loop end and makes EnqueuePcm16 refuse new
            // input.
            _running = false;
            _lastVuLevel = 0;
            _consecutiveSpeechChunks = 0;
            Interlocked.Exchange(ref _lastSpeechUtcMs, 0);

            // 先让播放线程退出并 join，再操作句柄
            if (_feederThread != null)
            {
                // Waits at most two seconds; the reference is cleared below even if the thread has
                // not ended by then.
                try { _feederThread.Join(2000); }
                catch { }
                _feederThread = null;
            }

            // 清掉队列中残留 PCM
            lock (_queueLock)
            {
                _pcmQueue.Clear();
            }

            // 局部冻结设备快照
            nint snap = _hWaveOut;
            BufferSlot[] snapSlots = _slots;
            // Fields are cleared before the device calls, so after this SetVolume and a following
            // Start see no device.
            _hWaveOut = IntPtr.Zero;
            _slots = null;
            _hasOutputDevice = false;

            if (snap != IntPtr.Zero)
            {
                int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
                // 发出停止信令
                try { waveOutReset(snap); } catch { }

                // 等待设备上所有槽的 WHDR_DONE 标志落下（最多 ~225ms）
                if (snapSlots != null)
                {
                    // Up to 15 checks 15 ms apart; each slot found done is unprepared and freed,
                    // and the loop stops as soon as none is still in use.
                    for (int r = 0; r < 15; r++)
                    {
                        bool anyInUse = false;
                        for (int i = 0; i < snapSlots.Length; i++)
                        {
                            BufferSlot slot = snapSlots[i];
                            if (slot == null || !slot.InUse || slot.HeaderPtr == IntPtr.Zero) continue;
                            WAVEHDR hdr = (WAVEHDR)Marshal.PtrToStructure(slot.HeaderPtr, typeof(WAVEHDR));
                            if ((hdr.dwFlags & WHDR_DONE) != 0)
                            {
                                try { waveOutUnprepareHeader(snap, slot.HeaderPtr, hdrSize); } catch { }
                                slot.InUse = false;
                            }
                            else
                            {
                                anyInUse = true;
                            }
                        }
                        if (!anyInUse) break;
                        Thread.Sleep(15);
                    }
                }

                // waveOutClose 最多重试 5 次。
                int closeRes = -1;
                // Up to five attempts 20 ms apart; closeRes stays nonzero if all fail.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try { closeRes = waveOutClose(snap); } catch { closeRes = -1; }
                    if (closeRes == 0) break;
                    Thread.Sleep(20);
                }
                // waveOutClose 成功后才释放头部内存与 Pin 句柄
                if (snapSlots != null && closeRes == 0)
                {
                    for (int i = 0; i < snapSlots.Length; i++)
                    {
                        BufferSlot slot = snapSlots[i];
                        if (slot == null) continue;
                        try
                        {
                            if (slot.HeaderPtr != IntPtr.Zero) { Marshal.FreeHGlobal(slot.HeaderPtr); slot.HeaderPtr = IntPtr.Zero; }
                        }
                        catch { }
                        try { if (slot.DataHandle.IsAllocated) slot.DataHandle.Free(); } catch { }
                    }
                }
            }
        }

        public void Dispose()
        {
            // Only stops playback; Start can be called again afterwards to open a new session.
            Stop();
        }

        /// <summary>
        /// One WinMM buffer: pinned sample data, an unmanaged header, and InUse, which is true from
        /// a successful prepare until the feeder or StopLocked sees WHDR_DONE.
        /// </summary>
        private class BufferSlot
        {
            public byte[] Data;
            public GCHandle DataHandle;
            public nint HeaderPtr;
            public bool InUse;
        }

        /// <summary>
        /// Field order follows the WinMM header layout; the nint fields make its size follow the
        /// pointer width, and Marshal.SizeOf of it is passed as uSize.
        /// </summary>
        private struct WAVEHDR
        {
            public nint lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public nint dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public nint lpNext;
            public nint reserved;
        }

        /// <summary>
        /// Start fills this for mono 16-bit PCM, with cbSize 0 meaning no extra format bytes
        /// follow.
        /// </summary>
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
    }
}
