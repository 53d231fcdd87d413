/*
 * Captures camera frames through FFmpeg on a background thread and hands out each one twice: as a
 * packed YUV 4:2:0 array through FrameYUVCaptured, and as a four-bytes-per-pixel array through
 * FrameRGBACaptured, which is also kept for GetCurrentFrame. For a special stream, Start skips the
 * device and runs StaticStreamLoop, which replays StaticBmpYUV. Otherwise Start calls
 * InitializeDevice and, when it succeeds, runs CaptureLoop, which reads, decodes and scales
 * packets. On read errors or frame timeouts CaptureLoop raises DeviceStatus and, if enabled,
 * reconnects with doubling delays. Stop cancels the shared token, which an FFmpeg interrupt
 * callback also checks, and then waits for the loop thread to exit.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using brivezo.utils;
using FFmpeg.AutoGen;

namespace brivezo.video;
public unsafe partial class CameraCaptureService : IDisposable
{
    public event EventHandler<byte[]>? FrameRGBACaptured;
    public event EventHandler<byte[]>? FrameYUVCaptured;
    public byte[] StaticBmpYUV { get; set; }
    /// <summary>
    /// Size used for scaling and for the output buffer lengths; for a special stream it is the
    /// requested width and height.
    /// </summary>
    public (int, int) FrameSize => new(_frameWidth, _frameHeight);
    /// <summary>
    /// True only while ChangeResolution runs its Stop/Start pair, so handlers can tell a restart
    /// from a real stop.
    /// </summary>
    public bool IsChangeCamera { get; private set; } = false;

    private string _deviceName = string.Empty;
    private string _pixelFormat = string.Empty;
    private int _width;
    private int _height;
    public bool _isSpecialStream;
    private AVFormatContext* _formatContext;
    private AVCodecContext* _codecContext;
    private SwsContext* _swsContextDisplay;
    private SwsContext* _swsContextEncode;
    private AVFrame* _decodedFrame;
    private AVFrame* _displayFrame;
    private AVFrame* _encodeFrame;
    private AVCodec* _codec;
    private AVPixelFormat _sourcePixFmt;
    /// <summary>
    /// -1 means no stream has been chosen; CleanupDecoderResources resets it to this value.
    /// </summary>
    private int _videoStreamIndex = -1;
    /// <summary>
    /// Replaced by a new array on every frame, never written in place, and swapped under
    /// _frameLock.
    /// </summary>
    private byte[] _currentRgbFrame;
    private int _frameWidth;
    private int _frameHeight;
    private readonly object _frameLock = new object();
    /// <summary>
    /// Cancelled by Stop; a cancelled source cannot be reset, so Start replaces it before the next
    /// run.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();
    private volatile bool _disposed;
    private volatile bool _isRunning;
    private Thread _captureThread;
    /// <summary>
    /// Set by whichever loop thread exits and reset by Start, so Stop waits for the current thread
    /// only.
    /// </summary>
    private readonly ManualResetEventSlim _threadExited = new ManualResetEventSlim(false);
    private volatile CaptureState _captureState = CaptureState.Stopped;
    private bool _autoReconnectEnabled;
    private int _maxReconnectAttempts = 5;
    private TimeSpan _initialReconnectDelay = TimeSpan.FromSeconds(1);
    private TimeSpan _maxReconnectDelay = TimeSpan.FromSeconds(30);
    private int _reconnectAttempts;
    /// <summary>
    /// Longest allowed gap between decoded frames; it is checked only after the first frame and
    /// only when a read returns EAGAIN.
    /// </summary>
    private TimeSpan _frameTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Limits how long one blocking FFmpeg read may run before the interrupt callback aborts it;
    /// Stop also derives its wait from it.
    /// </summary>
    private TimeSpan _ffmpegOperationTimeout = TimeSpan.FromSeconds(3);
    private const int SWS_BILINEAR = 2;
    /// <summary>
    /// The delegate is kept in a field so the garbage collector cannot collect it while native code
    /// still holds its function pointer.
    /// </summary>
    private AVIOInterruptCB_callback? _interruptCallbackDelegate;
    private GCHandle _interruptHandle;
    private bool _interruptHandleAllocated;
    /// <summary>
    /// Stopwatch timestamp of the read currently in progress; 0 means no read is running, and the
    /// callback then never aborts.
    /// </summary>
    private long _operationStartTicks;
    private enum CaptureState
    {
        Stopped,
        Opening,
        WaitingFirstFrame,
        Running,
        Offline,
        Reconnecting,
        StoppedByUser
    }
    /// <summary>
    /// RootPath is set before the first FFmpeg call, so the native libraries are loaded from the
    /// application folder; capture devices and network protocols are then registered.
    /// </summary>
    public CameraCaptureService()
    {
        SetFFmpegSharePath();
        ffmpeg.avdevice_register_all();
        ffmpeg.avformat_network_init();
    }

    /// <summary>
    /// Zero or negative values are ignored, and the previous timeout stays in force.
    /// </summary>
    public void SetFrameTimeout(TimeSpan timeout)
    {
        if (timeout > TimeSpan.Zero)
        {
            _frameTimeout = timeout;
        }
    }

    public void SetFFmpegOperationTimeout(TimeSpan timeout)
    {
        if (timeout > TimeSpan.Zero)
        {
            _ffmpegOperationTimeout = timeout;
        }
    }

    /// <summary>
    /// maxAttempts is clamped to at least 1, so passing 0 still allows one attempt; null or
    /// non-positive delays leave the current values unchanged.
    /// </summary>
    public void SetAutoReconnect(bool enabled, int maxAttempts = 5, TimeSpan? initialDelay = null, TimeSpan? maxDelay = null)
    {
        _autoReconnectEnabled = enabled;
        _maxReconnectAttempts = Math.Max(1, maxAttempts);
        if (initialDelay.HasValue && initialDelay.Value > TimeSpan.Zero)
        {
            _initialReconnectDelay = initialDelay.Value;
        }

        if (maxDelay.HasValue && maxDelay.Value > TimeSpan.Zero)
        {
            _maxReconnectDelay = maxDelay.Value;
        }
    }

    /// <summary>
    /// FFmpeg polls this during blocking I/O; returning 1 aborts the call. Cancellation always
    /// aborts. Otherwise the elapsed time is compared with the limit: with a 3 s limit and a read
    /// begun 3.2 s ago, 3200 &gt;= 3000 returns 1. Any exception also aborts.
    /// </summary>
    private static int InterruptCallback(void* opaque)
    {
        try
        {
            if (opaque == null)
            {
                return 0;
            }

            GCHandle handle = GCHandle.FromIntPtr((IntPtr)opaque);
            if (!handle.IsAllocated)
            {
                return 0;
            }

            if (handle.Target is not CameraCaptureService service)
            {
                return 0;
            }

            if (service._cts.IsCancellationRequested)
            {
                return 1;
            }

            long startTicks = Interlocked.Read(ref service._operationStartTicks);
            if (startTicks == 0)
            {
                return 0;
            }

            double elapsedMs = (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
            return elapsedMs >= service._ffmpegOperationTimeout.TotalMilliseconds ? 1 : 0;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Any earlier handle is released first, so at most one handle is allocated. The handle is
    /// passed as opaque, and it keeps this instance reachable for the callback until
    /// ReleaseInterruptCallback frees it.
    /// </summary>
    private void SetupInterruptCallback(AVFormatContext* formatContext)
    {
        if (formatContext == null)
        {
            throw new ArgumentNullException(nameof(formatContext));
        }

        ReleaseInterruptCallback();

        _interruptHandle = GCHandle.Alloc(this);
        _interruptHandleAllocated = true;
        _interruptCallbackDelegate = InterruptCallback;

        formatContext->interrupt_callback = new AVIOInterruptCB
        {
            callback = (AVIOInterruptCB_callback_func)_interruptCallbackDelegate,
            opaque = (void*)GCHandle.ToIntPtr(_interruptHandle)
        };
    }

    /// <summary>
    /// The timestamp is cleared first, so a late callback sees no running operation; failures while
    /// freeing the handle are ignored, and the flag is cleared regardless.
    /// </summary>
    private void ReleaseInterruptCallback()
    {
        Interlocked.Exchange(ref _operationStartTicks, 0);
        _interruptCallbackDelegate = null;
        if (_interruptHandleAllocated)
        {
            try
            {
                _interruptHandle.Free();
            }
            catch
            {
                // ignored
            }
            finally
            {
                _interruptHandleAllocated = false;
            }
        }
    }

    /// <summary>
    /// Pairs with EndFFmpegOperation around each av_read_frame, which is what gives the interrupt
    /// callback a start time.
    /// </summary>
    private void BeginFFmpegOperation()
    {
        Interlocked.Exchange(ref _operationStartTicks, Stopwatch.GetTimestamp());
    }

    private void EndFFmpegOperation()
    {
        Interlocked.Exchange(ref _operationStartTicks, 0);
    }

    /// <summary>
    /// A running instance is stopped first, so each instance has at most one loop thread. A
    /// cancelled token is replaced, and _threadExited is reset before the new thread starts.
    /// </summary>
    public bool Start(string deviceName, string framePixelFormat, int width = 640, int height = 480, bool isSpecialStream = false)
    {
        if (_isRunning || _captureThread != null)
        {
            Stop();
        }

        _disposed = false;
        _deviceName = deviceName;
        _pixelFormat = framePixelFormat;
        _width = width;
        _height = height;
        _isSpecialStream = isSpecialStream;

        if (_cts.IsCancellationRequested)
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }
        _threadExited.Reset();

        try
        {
            // A special stream opens no device; the frame size is simply the requested size, and
            // the state is Running at once.
            if (isSpecialStream)
            {
                _frameWidth = width;
                _frameHeight = height;
                _isRunning = true;
                _captureState = CaptureState.Running;
                _captureThread = new Thread(StaticStreamLoop)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.AboveNormal
                };
                _captureThread.Start();
                return true;
            }

            // If InitializeDevice fails, no thread is started and false is returned.
            if (!InitializeDevice(deviceName, framePixelFormat, width, height))
            {
                _isRunning = false;
                return false;
            }

            _isRunning = true;
            _captureThread = new Thread(CaptureLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _captureThread.Start();
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.LogError($"初始化摄像头失败: {ex.Message}");
            // Releases whatever native state was created before the exception.
            Cleanup();
            _isRunning = false;
            return false;
        }
    }

    /// <summary>
    /// Keeps the current device name and stream kind and returns the result of Start;
    /// IsChangeCamera is cleared in finally, even if Start throws.
    /// </summary>
    public bool ChangeResolution(int newWidth, int newHeight, string pixelFormat)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CameraCaptureService));

        if (newWidth <= 0 || newHeight <= 0)
            throw new ArgumentException("分辨率必须为正数");
        IsChangeCamera = true;

        try
        {
            Stop();
            _width = newWidth;
            _height = newHeight;
            _pixelFormat = pixelFormat;
            return Start(_deviceName, _pixelFormat, _width, _height, _isSpecialStream);
        }
        finally
        {
            IsChangeCamera = false;
        }
    }

    /// <summary>
    /// Every tick sends subscribers a fresh copy of StaticBmpYUV, so they never share the source
    /// array, and raises the RGBA event with null. WaitOne(40) returns true once cancelled, so the
    /// loop runs at about 25 frames per second (1000 / 40).
    /// </summary>
    private void StaticStreamLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                if (StaticBmpYUV != null)
                {
                    byte[] yuvCopy = new byte[StaticBmpYUV.Length];
                    Array.Copy(StaticBmpYUV, yuvCopy, StaticBmpYUV.Length);
                    FrameYUVCaptured?.Invoke(this, yuvCopy);
                    FrameRGBACaptured?.Invoke(this, null);
                }

                if (_cts.Token.WaitHandle.WaitOne(40))
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.LogError($"静态流线程异常: {ex.Message}");
        }
        finally
        {
            _isRunning = false;
            _captureState = CaptureState.Stopped;
            _threadExited.Set();
        }
    }

    /// <summary>
    /// The outer loop runs once per connection and the inner loop once per packet. A needed
    /// reconnect leaves the inner loop, and the outer loop then calls AttemptReconnect when
    /// auto-reconnect is on.
    /// </summary>
    private void CaptureLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                bool needReconnect = false;
                try
                {
                    AVPacket* packet = ffmpeg.av_packet_alloc();
                    if (packet == null)
                    {
                        throw new Exception("无法分配 AVPacket");
                    }

                    try
                    {
                        // Reset on each connection, so the frame timeout does not apply while a
                        // reopened device has produced no frame yet.
                        bool isFirstFrameReceived = false;
                        DateTime lastFrameTime = DateTime.UtcNow;
                        _captureState = CaptureState.WaitingFirstFrame;

                        while (!_cts.IsCancellationRequested && _formatContext != null)
                        {
                            int readResult;
                            BeginFFmpegOperation();
                            try
                            {
                                // The lock is shared with Cleanup's avformat_close_input, so the
                                // context is never closed in the middle of a read.
                                lock (FFmpegLock.SyncRoot)
                                {
                                    readResult = ffmpeg.av_read_frame(_formatContext, packet);
                                }
                            }
                            finally
                            {
                                EndFFmpegOperation();
                            }

                            if (_cts.IsCancellationRequested)
                                break;

                            // EAGAIN means no packet was ready yet. With a 2 s timeout and the
                            // last frame decoded 2.5 s ago, the device is marked Offline and
                            // reconnected; otherwise the thread yields and retries.
                            if (readResult == -ffmpeg.EAGAIN)
                            {
                                if (isFirstFrameReceived && (DateTime.UtcNow - lastFrameTime) > _frameTimeout)
                                {
                                    _captureState = CaptureState.Offline;
                                    string message = $"超过 {_frameTimeout.TotalSeconds:F1} 秒未收到帧，尝试重连";
                                    LogHelper.LogError($"[CaptureLoop] {message}");
                                    DeviceStatus?.Invoke(this, (message, CameraErrorTYPE.DEVICEOFFLINE));
                                    needReconnect = true;
                                    break;
                                }
                                Thread.Yield();
                                continue;
                            }

                            // Any other negative result, including a read aborted by the interrupt
                            // callback, counts as the device going offline.
                            if (readResult < 0)
                            {
                                string errorMsg = GetErrorMessage(readResult);
                                if (_cts.IsCancellationRequested)
                                    break;
                                _captureState = CaptureState.Offline;
                                LogHelper.LogError($"[CaptureLoop] av_read_frame 失败: {errorMsg}");
                                DeviceStatus?.Invoke(this, ($"设备读取错误: {errorMsg}", CameraErrorTYPE.DEVICEOFFLINE));
                                needReconnect = true;
                                break;
                            }

                            // Packets from other streams are unreferenced so the same packet can
                            // be reused for the next read.
                            if (packet->stream_index != _videoStreamIndex)
                            {
                                ffmpeg.av_packet_unref(packet);
                                continue;
                            }

                            // If any decoder or scaler resource is missing, the connection is
                            // rebuilt instead of decoding.
                            if (_codecContext == null || _decodedFrame == null ||
                                _swsContextEncode == null || _swsContextDisplay == null ||
                                _encodeFrame == null || _displayFrame == null)
                            {
                                ffmpeg.av_packet_unref(packet);
                                needReconnect = true;
                                break;
                            }

                            // The packet is unreferenced whether or not the decoder accepted it; a
                            // rejected packet is skipped.
                            readResult = ffmpeg.avcodec_send_packet(_codecContext, packet);
                            ffmpeg.av_packet_unref(packet);

                            if (readResult < 0)
                            {
                                if (_cts.IsCancellationRequested)
                                    break;
                                continue;
                            }

                            // Drains the decoder, since one packet may yield zero or more frames;
                            // EAGAIN means it needs more input.
                            while (!_cts.IsCancellationRequested)
                            {
                                readResult = ffmpeg.avcodec_receive_frame(_codecContext, _decodedFrame);
                                if (readResult == -ffmpeg.EAGAIN || readResult == ffmpeg.AVERROR_EOF)
                                    break;
                                if (readResult < 0)
                                {
                                    string errorMsg2 = GetErrorMessage(readResult);
                                    LogHelper.LogError($"[CaptureLoop] avcodec_receive_frame 失败: {errorMsg2}");
                                    break;
                                }
                                if (readResult != 0)
                                    break;

                                // The first decoded frame, not the opening of the device, moves
                                // the state to Running and raises the NORMAL status.
                                if (!isFirstFrameReceived)
                                {
                                    isFirstFrameReceived = true;
                                    _captureState = CaptureState.Running;
                                    LogHelper.LogInfo("收到第一帧，摄像头进入正常采集状态");
                                    DeviceStatus?.Invoke(this, ("摄像头已开始正常采集", CameraErrorTYPE.NORMAL));
                                }

                                lastFrameTime = DateTime.UtcNow;
                                ProcessDecodedFrame(_decodedFrame);
                            }
                        }
                    }
                    finally
                    {
                        // The packet is freed once per connection, including when leaving by an
                        // exception.
                        ffmpeg.av_packet_free(&packet);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions lead to a reconnect like read errors do, unless Stop has
                    // cancelled the token.
                    if (_cts.IsCancellationRequested)
                        break;
                    LogHelper.LogError($"[CaptureLoop] 捕获线程异常: {ex.Message}");
                    _captureState = CaptureState.Offline;
                    DeviceStatus?.Invoke(this, ($"捕获线程异常: {ex.Message}", CameraErrorTYPE.DEVICEOFFLINE));
                    needReconnect = true;
                }

                // Reconnects only when both a failure occurred and auto-reconnect is enabled;
                // after a success, the outer loop allocates a new packet and waits for a first
                // frame again.
                if (_cts.IsCancellationRequested || !needReconnect)
                    break;
                if (!_autoReconnectEnabled)
                    break;

                _captureState = CaptureState.Reconnecting;
                if (!AttemptReconnect())
                {
                    if (_cts.IsCancellationRequested)
                        break;
                    DeviceStatus?.Invoke(this, ("重连失败，放弃重试", CameraErrorTYPE.DEVICERECONNECTERROR));
                    break;
                }
                _captureState = CaptureState.WaitingFirstFrame;
            }
        }
        finally
        {
            // Cleanup runs on this thread before _threadExited is set, so a caller of Stop that
            // returns in time sees resources already released; DeviceStopped is raised last.
            _isRunning = false;
            Cleanup();
            _captureState = _cts.IsCancellationRequested ? CaptureState.StoppedByUser : CaptureState.Stopped;
            _threadExited.Set();
            DeviceStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Both scalers read the same decoded frame. The encode output is packed into a YUV array, and
    /// display output plane 0 is copied as width × height × 4 bytes: 640×480 gives 1,228,800 bytes.
    /// </summary>
    private void ProcessDecodedFrame(AVFrame* decodedFrame)
    {
        if (decodedFrame == null || _swsContextEncode == null || _swsContextDisplay == null ||
            _encodeFrame == null ||  _displayFrame == null)
        {
            return;
        }

        ffmpeg.sws_scale(_swsContextEncode,
            (byte*[])decodedFrame->data, decodedFrame->linesize,
            0, _frameHeight,
            (byte*[])_encodeFrame->data, _encodeFrame->linesize);

        byte[] yuvData = ExtractYUV420PFromFrame(_encodeFrame, _frameWidth, _frameHeight);
        FrameYUVCaptured?.Invoke(this, yuvData);

        ffmpeg.sws_scale(_swsContextDisplay,
            (byte*[])decodedFrame->data, decodedFrame->linesize,
            0, _frameHeight,
            (byte*[])_displayFrame->data, _displayFrame->linesize);

        int bufferSize = _frameWidth * _frameHeight * 4;
        byte[] rgbData = new byte[bufferSize];
        Marshal.Copy((IntPtr)_displayFrame->data[0], rgbData, 0, bufferSize);

        // Swapping the reference under the lock makes GetCurrentFrame return either the old or the
        // new frame, never a mix.
        lock (_frameLock)
        {
            _currentRgbFrame = rgbData;
        }

        FrameRGBACaptured?.Invoke(this, rgbData);
    }

    /// <summary>
    /// Each try first calls Cleanup and then InitializeDevice. After a failure it waits and doubles
    /// the delay up to the cap: with 1 s and 30 s over five attempts, the waits are 1, 2, 4, 8 and
    /// 16 s. Cancellation during a wait returns false at once.
    /// </summary>
    private bool AttemptReconnect()
    {
        int attempt = 0;
        TimeSpan delay = _initialReconnectDelay;
        while (!_cts.IsCancellationRequested && attempt < _maxReconnectAttempts)
        {
            Cleanup();
            if (_cts.IsCancellationRequested)
            {
                return false;
            }

            LogHelper.LogInfo($"开始第 {attempt + 1} 次重连: {_deviceName}");
            if (InitializeDevice(_deviceName, _pixelFormat, _width, _height))
            {
                _reconnectAttempts = 0;
                LogHelper.LogInfo($"摄像头重连成功，第 {attempt + 1} 次尝试");
                DeviceStatus?.Invoke(this, ($"重连成功（第 {attempt + 1} 次尝试），等待第一帧", CameraErrorTYPE.DEVICERECONNECTED));
                return true;
            }

            attempt++;
            _reconnectAttempts = attempt;
            if (_cts.IsCancellationRequested)
            {
                return false;
            }

            DeviceStatus?.Invoke(this, ($"重连失败（第 {attempt} 次尝试），{delay.TotalSeconds:F1}s 后重试", CameraErrorTYPE.DEVICERECONNECT));
            if (_cts.Token.WaitHandle.WaitOne(delay))
            {
                return false;
            }

            delay = TimeSpan.FromMilliseconds(Math.Min(delay.TotalMilliseconds * 2, _maxReconnectDelay.TotalMilliseconds));
        }

        return false;
    }

    /// <summary>
    /// Packs Y, then U, then V without row padding. For 640×480: ySize 307200, uvSize 76800, total
    /// 460800 bytes. Integer halving drops an odd column or row, so a width of 641 gives chroma
    /// rows of 320.
    /// </summary>
    private byte[] ExtractYUV420PFromFrame(AVFrame* frame, int width, int height)
    {
        int ySize = width * height;
        int uvSize = (width / 2) * (height / 2);
        byte[] yuv = new byte[ySize + uvSize * 2];

        CopyPlane(frame->data[0], frame->linesize[0], yuv, 0, width, height);
        CopyPlane(frame->data[1], frame->linesize[1], yuv, ySize, width / 2, height / 2);
        CopyPlane(frame->data[2], frame->linesize[2], yuv, ySize + uvSize, width / 2, height / 2);

        return yuv;
    }

    /// <summary>
    /// Copies width bytes per row while skipping to srcStride per source row, which removes line
    /// padding; a null plane leaves its part of dst as zeros.
    /// </summary>
    private void CopyPlane(byte* src, int srcStride, byte[] dst, int dstOffset, int width, int height)
    {
        if ((IntPtr)src == IntPtr.Zero)
            return;
        for (int i = 0; i < height; i++)
        {
            int srcRowOffset = i * srcStride;
            int dstRowOffset = dstOffset + i * width;
            for (int j = 0; j < width; j++)
            {
                dst[dstRowOffset + j] = src[srcRowOffset + j];
            }
        }
    }

    /// <summary>
    /// Returns early only when already disposed and idle. Cancelling wakes both loops' waits and
    /// makes the interrupt callback abort reads.
    /// </summary>
    public void Stop()
    {
        if (_disposed && !_isRunning && _captureThread == null)
        {
            return;
        }

        try
        {
            _cts.Cancel();
        }
        catch
        {
            // ignored
        }

        _captureState = CaptureState.StoppedByUser;
        try
        {
            DeviceStatus?.Invoke(this, ("", CameraErrorTYPE.NORMAL));
        }
        catch
        {
            // ignored
        }
        // Does not wait when called on the capture thread itself, since waiting there would block
        // until the timeout.
        if (_captureThread != null && !ReferenceEquals(_captureThread, Thread.CurrentThread))
        {
            // The wait is the operation timeout plus 2 s, capped at 15 s: 3 s gives 5000 ms, and
            // 20 s gives 15000 ms. On timeout the wait is only logged.
            int waitMs = (int)Math.Min(_ffmpegOperationTimeout.TotalMilliseconds + 2000, 15000);
            try
            {
                _threadExited.Wait(waitMs);
            }
            catch
            {
                // ignored
            }

            if (!_threadExited.IsSet)
            {
                LogHelper.LogError("Stop 等待捕获线程退出超时");
            }
        }

        _isRunning = false;
        _captureThread = null;
    }

    /// <summary>
    /// The field is nulled before closing, so the capture loop's _formatContext check ends the read
    /// loop. Closing happens under the same lock as reads. Errors are logged, not thrown.
    /// </summary>
    private void Cleanup()
    {
        try
        {
            EndFFmpegOperation();
            CleanupDecoderResources();
            AVFormatContext* formatContext = _formatContext;
            _formatContext = null;
            if (formatContext != null)
            {
                try
                {
                    lock (FFmpegLock.SyncRoot)
                    {
                        ffmpeg.avformat_close_input(&formatContext);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogError($"关闭 FormatContext 失败: {ex.Message}");
                }
            }
            ReleaseInterruptCallback();
        }
        catch (Exception ex)
        {
            LogHelper.LogError($"Cleanup 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Each pointer is copied to a local and its field nulled before freeing, so a repeated call
    /// frees nothing twice. The display and encode frames have their data[0] buffers released with
    /// av_free before the frame is freed.
    /// </summary>
    private void CleanupDecoderResources()
    {
        if (_swsContextDisplay != null)
        {
            ffmpeg.sws_freeContext(_swsContextDisplay);
            _swsContextDisplay = null;
        }

        if (_swsContextEncode != null)
        {
            ffmpeg.sws_freeContext(_swsContextEncode);
            _swsContextEncode = null;
        }


        AVFrame* displayFrame = _displayFrame;
        _displayFrame = null;
        if (displayFrame != null)
        {
            if ((IntPtr)displayFrame->data[0] != IntPtr.Zero)
            {
                ffmpeg.av_free(displayFrame->data[0]);
                displayFrame->data[0] = null;
            }
            ffmpeg.av_frame_free(&displayFrame);
        }

        AVFrame* encodeFrame = _encodeFrame;
        _encodeFrame = null;
        if (encodeFrame != null)
        {
            if ((IntPtr)encodeFrame->data[0] != IntPtr.Zero)
            {
                ffmpeg.av_free(encodeFrame->data[0]);
                encodeFrame->data[0] = null;
            }
            ffmpeg.av_frame_free(&encodeFrame);
        }


        AVFrame* decodedFrame = _decodedFrame;
        _decodedFrame = null;
        if (decodedFrame != null)
        {
            ffmpeg.av_frame_free(&decodedFrame);
        }

        AVCodecContext* codecContext = _codecContext;
        _codecContext = null;
        if (codecContext != null)
        {
            ffmpeg.avcodec_free_context(&codecContext);
        }
        _codec = null;
        _videoStreamIndex = -1;
    }

    /// <summary>
    /// Writes av_strerror's text into a 1024-byte unmanaged buffer, which is always freed; a null
    /// string falls back to a message with the numeric code.
    /// </summary>
    private static string GetErrorMessage(int errorCode)
    {
        byte* errorBuffer = (byte*)Marshal.AllocHGlobal(1024);
        try
        {
            ffmpeg.av_strerror(errorCode, errorBuffer, 1024);
            return Marshal.PtrToStringAnsi((IntPtr)errorBuffer) ?? $"未知错误 ({errorCode})";
        }
        finally
        {
            Marshal.FreeHGlobal((IntPtr)errorBuffer);
        }
    }

    /// <summary>
    /// Returns the shared array, not a copy; it is null until the first frame is processed.
    /// </summary>
    public byte[] GetCurrentFrame()
    {
        lock (_frameLock)
        {
            return _currentRgbFrame;
        }
    }

    /// <summary>
    /// Cleanup runs here only if the loop thread has exited, because a thread still running would
    /// keep using the same resources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed && !_isRunning)
            return;
        Stop();
        _disposed = true;

        if (_threadExited.IsSet)
        {
            Cleanup();
        }
        _threadExited.Dispose();
        try
        {
            _cts.Dispose();
        }
        catch
        {
            // ignored
        }

        GC.SuppressFinalize(this);
    }
    private void SetFFmpegSharePath()
    {
        ffmpeg.RootPath = AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// Carries a message and a status type; Stop raises it with an empty message and NORMAL.
    /// </summary>
    public event EventHandler<(string, CameraErrorTYPE)>? DeviceStatus;

    /// <summary>
    /// Raised only from CaptureLoop's finally, so a special stream never raises it.
    /// </summary>
    public event EventHandler? DeviceStopped;
}
