/*
 * Captures one process's audio through the Windows process-loopback virtual device and delivers it
 * as interleaved float blocks. Start activates an audio client on a thread-pool thread, where
 * ActivationHandler completes a task from the activation callback. It then initializes the client
 * for event-driven loopback in 48 kHz stereo 16-bit PCM, attaches an auto-reset event, obtains the
 * capture service and starts a dedicated reader thread. Loop drains packets each time the event
 * fires and raises Block, then Stopped when it exits. Dispose signals that thread, waits for it
 * and releases the COM objects and the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Evralix.Audio
{
    // Activation glue: ActivateAudioInterfaceAsync reports completion through this agile handler.
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class ActivationHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Result never runs inline on the
        /// thread that calls ActivateCompleted.
        /// </summary>
        public readonly TaskCompletionSource<IAudioClientNative> Result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                // Two HRESULTs are checked in order: callHr says whether GetActivateResult itself
                // worked, and hr says whether activation succeeded.
                int callHr = operation.GetActivateResult(out int hr, out object iface);
                if (callHr < 0) Result.TrySetException(Marshal.GetExceptionForHR(callHr)!);
                else if (hr < 0) Result.TrySetException(Marshal.GetExceptionForHR(hr) ?? new InvalidOperationException($"activation failed 0x{hr:X8}"));
                else Result.TrySetResult((IAudioClientNative)iface);
            }
            catch (Exception ex) { Result.TrySetException(ex); }
            // Always returns 0; success or failure reaches the caller only through Result.
            return 0;
        }
    }

    /// <summary>Captures the audio of one process and its child process tree (virtual device "VAD\Process_Loopback"; capture in 48k/stereo/16-bit, delivered as float).</summary>
    public sealed class ProcessLoopbackCapture : IAudioCaptureSource, IDisposable
    {
        private const string VirtualDevice = "VAD\\Process_Loopback";
        private const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000, AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
        private const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;
        private const int CaptureRate = 48000, CaptureChannels = 2;

        private readonly int _pid;
        private readonly ILogger? _log;
        private IAudioClientNative? _client;
        private IAudioCaptureClientNative? _capture;
        private IntPtr _event;
        private Thread? _thread;
        private volatile bool _stop;

        public int Pid => _pid;
        public string Description => $"process-loopback pid {_pid}";
        public event PcmBlockHandler? Block;
        public event Action<Exception?>? Stopped;
        /// <summary>
        /// Counters are public fields and are incremented only by the reader thread.
        /// </summary>
        public long PacketsRead, SilentPackets;

        public ProcessLoopbackCapture(int pid, ILogger? log = null) { _pid = pid; _log = log; }

        public static bool IsSupported => Environment.OSVersion.Version.Build >= 19041;

        public void Start()
        {
            // Activation runs on a thread-pool (MTA) thread; the pid is passed in the activation params.
            var act = Task.Run(Activate);
            // Activate waits 8 s for its callback, so its own timeout normally fires first; a
            // fault inside Activate is rethrown here by Wait.
            if (!act.Wait(10_000)) throw new TimeoutException("process loopback activation timed out");
            _client = act.Result;

            // Builds an 18-byte WAVEFORMATEX: tag 1 (PCM), 2 channels, 48000 Hz, 192000 average
            // bytes per second (48000·2·2), block align 4, 16 bits, no extra bytes.
            IntPtr fmt = Marshal.AllocHGlobal(18);
            try
            {
                Marshal.WriteInt16(fmt, 0, 1); Marshal.WriteInt16(fmt, 2, CaptureChannels);
                Marshal.WriteInt32(fmt, 4, CaptureRate); Marshal.WriteInt32(fmt, 8, CaptureRate * CaptureChannels * 2);
                Marshal.WriteInt16(fmt, 12, CaptureChannels * 2); Marshal.WriteInt16(fmt, 14, 16); Marshal.WriteInt16(fmt, 16, 0);
                // The buffer duration is in 100-ns units, so 2_000_000 is 200 ms; the format
                // memory is freed in the finally block whether or not Initialize succeeds.
                Marshal.ThrowExceptionForHR(_client.Initialize(0, AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK, 2_000_000L, 0, fmt, IntPtr.Zero));
            }
            finally { Marshal.FreeHGlobal(fmt); }

            // Auto-reset and initially unsignaled; it must be handed to the client before Start.
            _event = MmDevApi.CreateEventW(IntPtr.Zero, false, false, null);
            Marshal.ThrowExceptionForHR(_client.SetEventHandle(_event));
            var iid = typeof(IAudioCaptureClientNative).GUID;
            Marshal.ThrowExceptionForHR(_client.GetService(ref iid, out object? svc));
            _capture = (IAudioCaptureClientNative)svc;
            Marshal.ThrowExceptionForHR(_client.Start());

            // Capture loop runs on its own MTA thread.
            _thread = new Thread(Loop) { IsBackground = true, Name = "Evralix.ProcLoopback." + _pid, Priority = ThreadPriority.AboveNormal };
            _thread.SetApartmentState(ApartmentState.MTA);
            _thread.Start();
        }

        private IAudioClientNative Activate()
        {
            // AUDIOCLIENT_ACTIVATION_PARAMS { ActivationType = PROCESS_LOOPBACK (1); TargetProcessId; ProcessLoopbackMode = INCLUDE_TARGET_PROCESS_TREE (0) }
            IntPtr paramsPtr = Marshal.AllocHGlobal(12);
            IntPtr propPtr = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.WriteInt32(paramsPtr, 0, 1);
                Marshal.WriteInt32(paramsPtr, 4, _pid);
                Marshal.WriteInt32(paramsPtr, 8, 0);
                // Zeros the 24-byte PROPVARIANT, then stores the type at offset 0, the blob size
                // (12 bytes of params) at offset 8 and the params pointer at offset 16.
                for (int i = 0; i < 24; i += 8) Marshal.WriteInt64(propPtr, i, 0);
                Marshal.WriteInt16(propPtr, 0, 0x0041);                     // VT_BLOB
                Marshal.WriteInt32(propPtr, 8, 12);
                Marshal.WriteIntPtr(propPtr, 16, paramsPtr);

                var handler = new ActivationHandler();
                var iid = typeof(IAudioClientNative).GUID;
                MmDevApi.ActivateAudioInterfaceAsync(VirtualDevice, ref iid, propPtr, handler, out IActivateAudioInterfaceAsyncOperation op);
                // Both native buffers stay allocated until the callback completes or this 8 s wait
                // expires.
                if (!handler.Result.Task.Wait(8_000)) throw new TimeoutException("ActivateCompleted not called");
                // Keeps the operation object reachable until the callback has run.
                GC.KeepAlive(op);
                return handler.Result.Task.Result;
            }
            finally { Marshal.FreeHGlobal(propPtr); Marshal.FreeHGlobal(paramsPtr); }
        }

        private unsafe void Loop()
        {
            // fault stays null on a requested stop, so Stopped receives null; any exception is
            // logged and passed on instead.
            Exception? fault = null;
            float[] outBuf = new float[CaptureRate]; // 0.5 s of stereo; grows if a packet is larger
            try
            {
                while (!_stop)
                {
                    // The 200 ms timeout lets _stop be rechecked even when no event arrives;
                    // Dispose also sets the event to wake this wait.
                    MmDevApi.WaitForSingleObject(_event, 200);
                    if (_stop) break;

                    // Drains every queued packet per wake-up until GetNextPacketSize reports none.
                    while (!_stop)
                    {
                        int h = _capture!.GetNextPacketSize(out uint packets);
                        if (h < 0) throw Marshal.GetExceptionForHR(h)!;
                        if (packets == 0) break;
                        h = _capture.GetBuffer(out IntPtr data, out uint frames, out uint flags, out ulong devicePosition, out _);
                        if (h < 0) throw Marshal.GetExceptionForHR(h)!;
                        // ReleaseBuffer runs even if a Block handler throws; that exception then
                        // ends the loop through the outer catch.
                        try
                        {
                            PacketsRead++;
                            // For example, 480 frames (10 ms) need 960 floats.
                            int need = (int)frames * CaptureChannels;
                            if (need > outBuf.Length) outBuf = new float[need];
                            // On a silent packet the data is ignored and zeros are emitted, so
                            // consumers still receive a block of the right length.
                            if ((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0) { Array.Clear(outBuf, 0, need); SilentPackets++; }
                            else
                            {
                                short* p = (short*)data;
                                // Dividing by 32768 maps the 16-bit range to [-1, 1).
                                for (int i = 0; i < need; i++) outBuf[i] = p[i] / 32768f;
                            }
                            // The span aliases outBuf, which the next packet overwrites, so
                            // handlers must copy anything they keep.
                            Block?.Invoke(outBuf.AsSpan(0, need), CaptureRate, CaptureChannels, DateTimeOffset.UtcNow);
                        }
                        finally { _capture.ReleaseBuffer(frames); }
                    }
                }
            }
            catch (Exception ex) { fault = ex; _log?.LogWarning("Process loopback pid {Pid} stopped: {Error}", _pid, ex.Message); }
            finally { Array.Clear(outBuf, 0, outBuf.Length); Stopped?.Invoke(fault); }
        }

        /// <summary>
        /// The order matters: set the flag, wake the loop, and join before the client is stopped
        /// and the COM objects are released.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            if (_event != IntPtr.Zero) MmDevApi.SetEvent(_event);
            _thread?.Join(2000);
            try { _client?.Stop(); } catch { }
            if (_capture != null) { try { Marshal.ReleaseComObject(_capture); } catch { } _capture = null; }
            if (_client != null) { try { Marshal.ReleaseComObject(_client); } catch { } _client = null; }
            if (_event != IntPtr.Zero) { MmDevApi.CloseHandle(_event); _event = IntPtr.Zero; }
        }
    }
}
