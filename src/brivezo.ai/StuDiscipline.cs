/*
 * Wraps a StuDisciplineEngine as a shared singleton that runs detection and frame analysis on
 * YUV420P or BGRA frames. It also records whether the last analysed frame raised a warning. Create
 * must run first: it builds the engine and sets IsInited, and the MoveDetected accessors go
 * straight to the engine. The frame entry points accept frames only within RunTimeSpan seconds
 * after AllowBeginTime and while initialized, then pass a static gate that drops frames arriving
 * while another is in progress. Frames become an SKBitmap, and ProcessFrame turns that into packed
 * BGR for the engine.
 */
namespace brivezo.ai;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using AIAbstractions;
using brivezo.utils;
using Plugin.StuDiscipline;
using Plugin.StuDiscipline.Models;
using SkiaSharp;
public class StuDiscipline
{
    /// <summary>
    /// 允许开始处理的时间
    /// </summary>
    public DateTime AllowBeginTime { get; set; } = DateTime.Now;

    /// <summary>
    /// 允许运行的时间
    /// </summary>
    int RunTimeSpan { get; set; } = 30;
    DateTime ValidResultDT = DateTime.Now;

    /// <summary>
    /// Null until Create and again after Dispose; every path that uses it assumes it is set.
    /// </summary>
    private StuDisciplineEngine _engine;
    private GCHandle _handle;
    private static StuDiscipline _instance = new StuDiscipline();
    public static StuDiscipline Instance
    {
        get
        {
            return _instance;
        }
    }

    /// <summary>
    /// True only after the engine's Init succeeded in Create; false again after Dispose.
    /// </summary>
    bool IsInited { get; set; }
    /// <summary>
    /// 打卡的时候，检测到的结果会被保存到这个变量中
    /// 0:未检测到; 1:检测违规
    /// </summary>
    public int ResultStuResult { get; set; }
    /// <summary>
    /// Subscribing before Create throws, since the accessors reach into _engine directly.
    /// </summary>
    public event EventHandler<MoveEvent> MoveDetected
    {
        add => _engine.MoveDetected += value;
        remove => _engine.MoveDetected -= value;
    }

    public nint ToHandle()
    {
        // Each call allocates a new handle that keeps this object alive until FreeHandle releases
        // it.
        _handle = GCHandle.Alloc(this, GCHandleType.Normal);
        return GCHandle.ToIntPtr(_handle);
    }
    public static void FreeHandle(nint encoderHandle)
    {
        if (encoderHandle == nint.Zero) return;
        var handle = GCHandle.FromIntPtr(encoderHandle);
        if (!handle.IsAllocated || handle.Target == null) return;

        if (handle.IsAllocated) handle.Free();
    }
    public static StuDiscipline? FromHandle(nint encoderHandle)
    {
        if (encoderHandle == nint.Zero) return null;
        var handle = GCHandle.FromIntPtr(encoderHandle);
        if (!handle.IsAllocated || handle.Target == null) return null;
        return handle.Target as StuDiscipline;
    }

    //输入 yuv420p 格式的图片（bgr or yuv）

    //同一时刻只允许一个推理实例使用本次推理效果(锁被占用则直接跳过本帧)
    private static SemaphoreSlim _inferenceGate = new(1, 1);
    public (bool, List<ObjectDetectionResult>) ToDetByYUV(byte[] img, int width, int height)
    {
        // Example: with AllowBeginTime set 31 seconds ago, the elapsed 31 exceeds RunTimeSpan of
        // 30 and the frame is refused; setting AllowBeginTime again reopens the window.
        if ((DateTime.Now - AllowBeginTime).TotalSeconds > RunTimeSpan || !IsInited)
            return (false, new List<ObjectDetectionResult>());

        // Wait(0) returns at once; a busy gate means this frame is skipped, not queued.
        if (!_inferenceGate.Wait(0))                                       // 直接跳过本帧
            return (false, new List<ObjectDetectionResult>());
        try
        {

            // The bitmap is disposed when the method returns, after ToDet has finished with it.
            using var skBitmap = ImageConvert.Yuv420pToSKBitmap(img, width, height);
            return ToDet(skBitmap);
        }
        finally
        {
            _inferenceGate.Release();
        }
    }

    public (bool, FrameResult) ProcessFrameByYuv(byte[] img, int width, int height)
    {
        if ((DateTime.Now - AllowBeginTime).TotalSeconds > RunTimeSpan || !IsInited)
        {
            // Outside the window or before init, the stored result is reset to 0 so a stale
            // warning is not reported; a frame skipped at the gate leaves it unchanged.
            ResultStuResult = 0;
            return (false, new());
        }
        if (!_inferenceGate.Wait(0))                                       // 直接跳过本帧
            return (false, new());
        try
        {
            using var skBitmap = ImageConvert.Yuv420pToSKBitmap(img, width, height);
            return ProcessFrame(skBitmap);
        }
        finally
        {
            _inferenceGate.Release();
        }

    }
    /// <summary>
    /// Not gated itself; ProcessFrameByYuv supplies the gate and the time check.
    /// </summary>
    public (bool, FrameResult?) ProcessFrame(SKBitmap image)
    {
        if (image == null) return new(false, null);
        // Whatever the source colour type, ExtractBgr redraws it as BGRA first, so the engine
        // always gets packed BGR of Width*Height*3 bytes.
        byte[] bgr = ExtractBgr(image); // 3 通道 H*W
        var r = _engine.ProcessFrame(bgr, image.Width, image.Height, -1);
        // Any WARNING event in this frame sets 1, otherwise 0, so the value reflects only the
        // latest processed frame.
        if (r.Events.Exists(x => x.Type == MoveEventType.WARNING))
        {
            ResultStuResult = 1;
        }
        else
        {
            ResultStuResult = 0;
        }
        return (true, r);
    }
    private static byte[] ExtractBgr(SKBitmap src)
    {
        int w = src.Width, h = src.Height;
        using var bmp32 = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
        // Drawing onto a fresh Bgra8888 bitmap converts any source format; Flush completes the
        // draw before the pixels are read.
        using (var canvas = new SKCanvas(bmp32)) { canvas.DrawBitmap(src, 0, 0); canvas.Flush(); }

        int pixels = w * h;
        byte[] bgra = new byte[pixels * 4];
        // Copies Width*Height*4 bytes starting at the bitmap's pixel address.
        Marshal.Copy(bmp32.GetPixels(), bgra, 0, bgra.Length);

        byte[] bgr = new byte[pixels * 3];
        int si = 0, di = 0;
        // Keeps the first three bytes of each four-byte pixel and drops alpha.
        for (int i = 0; i < pixels; i++)
        {
            bgr[di++] = bgra[si];
            bgr[di++] = bgra[si + 1];
            bgr[di++] = bgra[si + 2];
            si += 4;
        }
        return bgr;
    }


    public (bool, List<ObjectDetectionResult>) ToDetByBgra(byte[] img, int width, int height)
    {
        if ((DateTime.Now - AllowBeginTime).TotalSeconds > RunTimeSpan || !IsInited)
            return (false, new List<ObjectDetectionResult>());
        if (!_inferenceGate.Wait(0))                                       // 直接跳过本帧
            return (false, new List<ObjectDetectionResult>());

        try
        {
            using var skBitmap = ImageConvert.BgraToSkBitmap(img, width, height);
            return ToDet(skBitmap);
        }
        finally
        {
            _inferenceGate.Release();
        }
    }
    public (bool, List<ObjectDetectionResult>) ToDet(SKBitmap image)
    {
        // A failed prediction becomes false with an empty list, so callers never receive the
        // engine's list on failure.
        var result = _engine.Predict(new()
        {
            SKImg = image
        });
        if (!result.Item1)
        {
            return (false, new List<ObjectDetectionResult>());
        }
        return (true, result.Item2);
    }

    public StuDiscipline()
    {
    }

    public void Create()
    {
        LogHelper.LogInfo("Create Studic Det");
        _engine = new StuDisciplineEngine();
        // If CPU is not supported, the engine exists but IsInited stays false, so every gated
        // entry point refuses frames.
        if (!_engine.IsSuported(HardwareCapability.CPU)) return;
      
        // The model path from Config is taken relative to the application base directory.
        string damoYoloPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Config.ModelXmlPath);
        IsInited = _engine.Init(damoYoloPath);
    }

    public void Dispose()
    {
        LogHelper.LogInfo("Dispose Studic Det");
        // After this, the entry points refuse frames because IsInited is false; Create can build a
        // new engine.
        _engine.Dispose();
        _engine = null;
        IsInited = false;
    }
}
