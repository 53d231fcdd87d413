using AIAbstractions;

using SkiaSharp;

using System.Runtime.InteropServices;

namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// 学生动作行为分析 - AI 接入层。
/// </summary>
public class StuDisciplineEngine
{
    private Monitor _monitor;
    private bool _init = false;

    /// <summary>
    /// Warmup runs before the flag is set, so if it throws, the engine stays uninitialized. On
    /// success Init always returns true.
    /// </summary>
    public bool Init()
    {
        _monitor = new Monitor();
        _monitor.Warmup();

        return _init = true;
    }

    /// <summary>
    /// 逐帧处理。
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public FrameResult ProcessFrame(PredictionRequest request)
    {
        // Before Init or after Dispose, an empty FrameResult is returned instead of throwing.
        if (!_init || _monitor == null)
            return new FrameResult();
        return _monitor.ProcessFrame(request);
    }

    /// <summary>
    /// 进行预测。
    /// </summary>
    /// <param name="request"></param>
    /// <returns>预测结果.</returns>
    public (bool IsOk, List<ObjectDetectionResult> Preds) Predict(PredictionRequest request)
    {
        if (!_init || _monitor == null)
        {
            // Not being initialized returns a null list, while a frame with no heads returns an
            // empty one. PredictAsync turns both into an empty list.
            return (false, null);
        }

        var fr_rs = _monitor.ProcessFrame(request);
        if (fr_rs.Heads.Count == 0)
            return (false, new());

        var preds = new List<ObjectDetectionResult>(fr_rs.Heads.Count);
        foreach (var head in fr_rs.Heads)
        {
            preds.Add(new ObjectDetectionResult
            {
                Label = head.IsMoving ? "head_moving" : "head",
                Confidence = head.Conf,
                X = head.Bbox[0],
                Y = head.Bbox[1],
                Width = head.Bbox[2] - head.Bbox[0],
                Height = head.Bbox[3] - head.Bbox[1],
            });
        }
        return (true, preds);
    }

    /// <summary>
    /// 异步进行预测。
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>预测结果</returns>
    public async Task<(bool IsOk, List<ObjectDetectionResult> Preds)> PredictAsync(
        PredictionRequest request, CancellationToken cancellationToken = default)
    {
        // The token only stops the work from being scheduled. Once Predict has started, it runs to
        // completion.
        var (ok, preds) = await Task.Run(() => Predict(request), cancellationToken);
        return (ok, preds ?? new());
    }

    /// <summary>
    /// 释放资源 (Monitor 及其检测引擎)。
    /// </summary>
    public void Dispose()
    {
        _monitor?.Dispose();
        _monitor = null;
        // Clearing the flag makes later calls return empty results instead of touching the
        // released monitor.
        _init = false;
    }

    /// <summary>
    /// 重置内部状态 (清空跟踪历史、缓存、重置目标ID计数器)。
    /// 用于跨视频序列隔离, 防止幽灵 ID 污染; 不影响 ONNX Session (仍可复用)。
    /// </summary>
    public void Reset()
    {
        // Does nothing when Init was never called or after Dispose.
        _monitor?.Reset();
    }

    #region Some Converters
    // ---------- ---------- 图像转换 ---------- ---------- 

    /// <summary>
    /// 将 SKBitmap 转换为 BGR24 字节数组。
    /// 
    /// 通过 SKCanvas 强制转为 BGRA8888 确保 R/B 通道顺序固定，避免 Bgra8888 的 endian 平台依赖问题。
    /// 最终剥离 Alpha 通道得到 3 字节/像素的 Ultralytics 标准输入格式。
    /// </summary>
    /// <param name="src">原始 SKBitmap (任意色彩类型, 会被强制转换为 BGRA8888)</param>
    /// <returns>BGR24 扁平字节数组, 长度 = width × height × 3</returns>
    private static byte[] ExtractBgr(SKBitmap src)
    {
        int width = src.Width;
        int height = src.Height;

        // 通过 SKCanvas 强制转为 BGRA8888, 确保内存布局 = [B G R A] 固定顺序, 与机器字节序无关
        using var bgra = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(bgra))
        {
            canvas.DrawBitmap(src, 0, 0);
            canvas.Flush(); // 强制像素写入，确保内存布局正确
        }

        // 拷贝 BGRA32 像素到受管 byte[]
        int pixelCount = width * height;
        // Copying width×height×4 bytes in one block relies on the new bitmap's rows being packed
        // with no padding.
        byte[] bgraBuf = new byte[pixelCount * 4];
        Marshal.Copy(bgra.GetPixels(), bgraBuf, 0, bgraBuf.Length);

        // 剥离 Alpha 通道: 4 字节 BGRA -> 3 字节 BGR (Ultralytics valid格式)。
        var bgr = new byte[pixelCount * 3];
        int s = 0, d = 0;
        // For example, a 2×1 image gives 8 BGRA bytes and 6 BGR bytes. The alpha bytes at offsets
        // 3 and 7 are skipped.
        for (int i = 0; i < pixelCount; i++)
        {
            bgr[d++] = bgraBuf[s];     // B
            bgr[d++] = bgraBuf[s + 1]; // G
            bgr[d++] = bgraBuf[s + 2]; // R
            s += 4;
        }

        return bgr;
    }
    #endregion

    /// <summary>
    /// 逐帧处理, 不返回结果。
    /// </summary>
    /// <param name="request"></param>
    public void Predict_Result(PredictionRequest request)
    {
        if (!_init || _monitor == null)
            return;

        var img = request.SKImg;

        // --- 预处理: SKBitmap -> byte[] BGR24 ---
        var bgr = ExtractBgr(img);

        _monitor.ProcessFrame(new PredictionRequest { SKImg = img });
    }

}
