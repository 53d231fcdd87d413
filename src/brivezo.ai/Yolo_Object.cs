/*
 * Runs object detection through an OpenVinoEngine_Object as a shared singleton, on YUV420P or BGRA
 * frames converted to SkiaSharp bitmaps. Create builds the engine and initializes it from a model
 * file. Until then, after Dispose, or more than RunTimeSpan seconds after AllowBeginTime, the
 * entry points return false with an empty list. A static gate lets one frame through at a time and
 * drops frames that arrive while another runs.
 */
namespace brivezo.ai;

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using AIAbstractions;
using Plugin.OpenVino.Yolo;
using SkiaSharp;

public class Yolo_Object
{
    /// <summary>
    /// 允许开始处理的时间
    /// </summary>
    public DateTime AllowBeginTime { get; set; } = DateTime.Now;

    /// <summary>
    /// 允许运行的时间
    /// </summary>
    int RunTimeSpan { get; set; } = 30;

    /// <summary>
    /// Null until Create and again after Dispose.
    /// </summary>
    private IAIObjectEngine _engine;
    private GCHandle _handle;
    private const int MaxInferenceDimension = 640;
    private static Yolo_Object _instance = new Yolo_Object();
    public static Yolo_Object Instance
    {
        get
        {
            return _instance;
        }
    }
    
     /// <summary>
     /// Set from the engine's Init result; checked by both entry points before any work.
     /// </summary>
     public bool IsInited {get;set;}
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
    public static Yolo_Object? FromHandle(nint encoderHandle)
    {
        if (encoderHandle == nint.Zero) return null;
        var handle = GCHandle.FromIntPtr(encoderHandle);
        if (!handle.IsAllocated || handle.Target == null) return null;
        return handle.Target as Yolo_Object;
    }

    //输入 yuv420p 格式的图片（bgr or yuv）

    //同一时刻只允许一个推理实例使用本次推理效果(锁被占用则直接跳过本帧)
    private static SemaphoreSlim _inferenceGate = new(1, 1);
    public (bool, List<ObjectDetectionResult>) ToDetByYUV(byte[] img, int width, int height)
    {
        // Example: 31 seconds after AllowBeginTime, the elapsed time exceeds the 30-second
        // RunTimeSpan, so the frame is refused without touching the gate.
        if ((DateTime.Now - AllowBeginTime).TotalSeconds > RunTimeSpan || !IsInited)
            return (false, new List<ObjectDetectionResult>());
        // Wait(0) never blocks: while another frame is being detected, this one is dropped.
        if (!_inferenceGate.Wait(0))                                       // 直接跳过本帧
            return (false, new List<ObjectDetectionResult>());
        try
        {

            using var skBitmap = ImageConvert.Yuv420pToSKBitmap(img, width, height);
            return ToDet(skBitmap);
        }
        finally
        {
            // Released in finally so an exception in conversion or prediction does not leave the
            // gate closed for good.
            _inferenceGate.Release();
        }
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
        // A failed prediction is returned as false with an empty list.
        var result = _engine.Predict(new PredictionRequest()
        {
            SKImg = image
        });

        if (!result.Item1)
        {
            return (false, new List<ObjectDetectionResult>());
        }

        return (true, result.Item2);
    }

    public Yolo_Object()
    {
    }

    public void Create()
    {
        _engine = new OpenVinoEngine_Object();
        // The model file is expected in the application base directory.
        string yoloPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yolo26n.xml");
        IsInited = _engine.Init(yoloPath);
    }

    public void Dispose()
    {
        ((IDisposable)_engine).Dispose();
        // Clearing the engine and IsInited makes the entry points refuse frames until Create runs
        // again.
        _engine = null;
        IsInited = false;
    }
}
