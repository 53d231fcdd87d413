/*
 * Wraps a lazily created object-detection engine that finds heads in a frame and returns their
 * boxes in pixels. On the first Detect call it picks OpenVINO with head.xml when the CPU is Intel
 * and supports SSE4.2, and otherwise ONNX Runtime with head.onnx. The chosen engine is kept for
 * later calls and released by Dispose.
 */
using AIAbstractions;
using brivezo.utils;

using Plugin.OnnxRuntime.Yolon;
using Plugin.OpenVino.Yolo;

using System.Runtime.Intrinsics.X86;

namespace brivezo.ai.StuDisciplineMet;

public sealed class HeadDetectorYOLO26 : IDisposable
{
    private readonly string _modelXml;
    private AIAbstractions.IAIObjectEngine _aiObjectEngine;
    private bool _disposed;

    public HeadDetectorYOLO26()
    {
    }

    /// <summary>
    /// Both checks must pass. A non-Intel CPU, or an Intel CPU without SSE4.2, sends detection to
    /// ONNX Runtime.
    /// </summary>
    public static bool CanRunOpenVino()
    {
        // 0. 先证明: 这台机器是 Intel 的 CPU
        if (!SystemInfo.IsIntelCpu()) return false;
        // 1. 必须支持 SSE4.2 (OpenVINO 硬依赖, 否则进程直接中止)
        if (!Sse42.IsSupported)
            return false;
        return true;
    }

    private void EnsureInitialized()
    {
        if (_aiObjectEngine != null)
            return;

        //ensure onnx or openvino
        bool can_openvino = CanRunOpenVino();
        AIAbstractions.IAIObjectEngine engine;
        if (can_openvino)
        {
            engine = new OpenVinoEngine_Object();
            engine.Init("head.xml");
        }
        else
        {
            engine = new OnnxRuntimeEngine_Object();
            engine.Init("head.onnx");
        }
        _aiObjectEngine = engine; // Init 抛出异常时不记下，下次 Detect 重新初始化
    }

    public void Warmup()
    {
    }

    /// <summary>
    /// Returns an empty list when prediction fails. Engine coordinates are treated as fractions of
    /// the image size and scaled by its width and height, so X = 0.25 on a 640-wide frame gives x1
    /// = 160. The int casts truncate toward zero.
    /// </summary>
    public List<Detection> Detect(PredictionRequest request)
    {
        EnsureInitialized();

        var (isOk, pfs) = _aiObjectEngine.Predict(request);
        if (!isOk) return new();


        float imgW = request.SKImg.Width;
        float imgH = request.SKImg.Height;

        //convert to Detection, start/end point
        return pfs.Select(x => new Detection
            (
             (int)(x.X * imgW),
             (int)(x.Y * imgH),
             (int)((x.X + x.Width) * imgW),
             (int)((x.Y + x.Height) * imgH),
             conf: (float)x.Confidence
            )).ToList();
    }

    /// <summary>
    /// Repeat calls are ignored. The engine is disposed only if it implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        (_aiObjectEngine as IDisposable)?.Dispose();
    }
}
