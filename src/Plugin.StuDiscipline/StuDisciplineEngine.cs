/*
 * Adapts the Monitor pipeline to the IAIObjectEngine plugin interface. Init checks the model file,
 * builds a fresh Monitor and warms it up. Predict, PredictAsync and Predict_Result then convert an
 * SKBitmap to packed BGR bytes and process one frame, while ProcessFrame takes raw BGR directly.
 * ProcessFrame and Predict_Result raise MoveDetected for each event of the frame; Predict returns
 * normalised boxes and raises nothing. All entry points share one Monitor, so tracking continues
 * across whichever of them is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIAbstractions;
using Plugin.StuDiscipline.Models;
using SkiaSharp;
using Sdcb.OpenVINO;

namespace Plugin.StuDiscipline;

// ====================================================================
// 引擎主类
// ====================================================================

public class StuDisciplineEngine : IAIObjectEngine, IDisposable, IStuDisciplineEngine
{
    // ==================== IAIObjectEngine 属性 ====================

    public string EngineName => "StuDisciplineEngine";

    public HardwareCapability RequiredCapability => HardwareCapability.CPU;

    // ==================== IAIObjectEngine 事件 ====================

    public event IAIObjectEngine.Result_CallBack? ResultCallBack;

    /// <summary>
    /// 运动事件回调（检测到异常运动时触发）
    /// </summary>
    public event EventHandler<MoveEvent>? MoveDetected;

    // ==================== 私有字段 ====================

    private Monitor? _monitor;
    /// <summary>
    /// Set only by a successful Init and cleared by Dispose; every processing method returns early
    /// while it is false.
    /// </summary>
    private bool _init = false;

    // ==================== 初始化 ====================

    public bool Init(string modelPath = "")
    {
        // The default empty path fails this check, so Init needs a real file.
        if (!File.Exists(modelPath))
        {
            Console.WriteLine($"[StuDiscipline] 模型文件不存在: {modelPath}");
            return false;
        }

        // The new Monitor is stored before the old one is disposed; tracking history is not
        // carried over.
        var previous = _monitor;
        _monitor = new Monitor(modelPath);
        previous?.Dispose(); // 再次 Init（如切换模型）时释放上一个模型
        // Warmup loads and compiles the model, so load errors are raised here rather than on the
        // first frame.
        _monitor.Warmup(); // 预热推理引擎
        return _init = true;
    }

    // ==================== 单帧处理接口 ====================

    /// <summary>
    /// 处理单帧，返回扁平结果
    /// </summary>
    /// <param name="bgr">BGR24 图像数据</param>
    /// <param name="width">图像宽度</param>
    /// <param name="height">图像高度</param>
    /// <param name="stride">行步长 (-1 表示 width*3)</param>
    public FrameResult ProcessFrame(byte[] bgr, int width, int height, int stride = -1)
    {
        if (!_init || _monitor == null)
            return new FrameResult();

        var result = _monitor.ProcessFrame(bgr, width, height, stride);

        // 触发运动事件通知
        foreach (var evt in result.Events)
        {
            // Handlers run synchronously, in event order, before the result is returned.
            MoveDetected?.Invoke(this, evt);
        }

        return result;
    }

    // ==================== IAIObjectEngine 实现 ====================

    public (bool isDetection, List<ObjectDetectionResult> services) Predict(PredictionRequest request)
    {
        if (!_init || _monitor == null)
            return (false, null);

        var src = request.SKImg;
        var bgr = ExtractBgr(src);
        // ExtractBgr returns packed rows, so the default stride applies.
        var result = _monitor.ProcessFrame(bgr, src.Width, src.Height);

        if (result.Heads.Count == 0)
            return (false, new List<ObjectDetectionResult>());

        float imgW = src.Width;
        float imgH = src.Height;

        var list = new List<ObjectDetectionResult>(result.Heads.Count);
        foreach (var head in result.Heads)
        {
            // Coordinates are normalised to the image size: a head at [192, 108, 288, 216] in
            // 1920x1080 gives X 0.1, Y 0.1, Width 0.05 and Height 0.1.
            list.Add(new ObjectDetectionResult
            {
                Label = head.IsMoving ? "head_moving" : "head",
                Confidence = head.Conf,
                X = head.Bbox[0] / imgW,
                Y = head.Bbox[1] / imgH,
                Width = (head.Bbox[2] - head.Bbox[0]) / imgW,
                Height = (head.Bbox[3] - head.Bbox[1]) / imgH
            });
        }

        return (true, list);
    }

    public async Task<(bool isDetection, List<ObjectDetectionResult> services)> PredictAsync(
        PredictionRequest request, CancellationToken cancellationToken = default)
    {
        // Runs the synchronous Predict on the thread pool; the token only affects starting the
        // task.
        var (isDetection, services) = await Task.Run(() => Predict(request), cancellationToken);
        return (isDetection, services ?? new List<ObjectDetectionResult>());
    }

    public bool IsSuported(HardwareCapability capability)
    {
        // True when the shared OpenVINO core lists a CPU device.
        foreach (var device in OVCore.Shared.AvailableDevices)
        {
            if (device == "CPU") return true;
        }
        return false;
    }

    public void Dispose()
    {
        _monitor?.Dispose();
        _monitor = null;
        _init = false;
    }

    // ==================== 帧重置 ====================

    public void Reset()
    {
        _monitor?.Reset();
    }

    // ==================== 内部工具 ====================

    private static byte[] ExtractBgr(SKBitmap src)
    {
        int w = src.Width, h = src.Height;
        // Drawing into an opaque Bgra8888 bitmap turns any source format into four bytes per pixel
        // in B, G, R, A order.
        using var argb = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(argb))
        {
            canvas.DrawBitmap(src, 0, 0);
            canvas.Flush();
        }

        int pixelCount = w * h;
        var buf = new byte[pixelCount * 4];
        // Copies w * h * 4 bytes from the start of the pixel buffer.
        System.Runtime.InteropServices.Marshal.Copy(argb.GetPixels(), buf, 0, buf.Length);

        var bgr = new byte[pixelCount * 3];
        int src_i = 0, dst_i = 0;
        // Keeps the first three bytes of each pixel and drops alpha.
        for (int i = 0; i < pixelCount; i++)
        {
            bgr[dst_i++] = buf[src_i];
            bgr[dst_i++] = buf[src_i + 1];
            bgr[dst_i++] = buf[src_i + 2];
            src_i += 4;
        }
        return bgr;
    }

    /// <summary>
    /// 接口要求的 Predict_Result 方法 — 将检测结果传递给回调
    /// </summary>
    public void Predict_Result(PredictionRequest request)
    {
        if (!_init || _monitor == null) return;

        var src = request.SKImg;
        var bgr = ExtractBgr(src);
        // Goes through ProcessFrame so MoveDetected fires, then passes the whole FrameResult to
        // the callback.
        var result = ProcessFrame(bgr, src.Width, src.Height);
        ResultCallBack?.Invoke(result);
    }
}
