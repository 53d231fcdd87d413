/*
 * Defines the contract between the host and detection-engine plugins: a request wraps one
 * SkiaSharp bitmap, each hit carries a label, a confidence and a box, and an engine offers the
 * same prediction three ways: returned directly, awaited as a task, or pushed to subscribers of
 * ResultCallBack.
 */
using SkiaSharp;

namespace AIAbstractions;

/// <summary>
/// 推理引擎所需的硬件能力
/// </summary>
public enum HardwareCapability
{
    CPU
}

/// <summary>
/// 一次推理请求
/// </summary>
public class PredictionRequest
{
    public SKBitmap SKImg { get; set; }
}

/// <summary>
/// 单个检测结果（坐标按图像宽高归一化到 0~1）
/// </summary>
public class ObjectDetectionResult
{
    public string Label { get; set; } = "";
    public double Confidence { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
}

/// <summary>
/// 检测引擎插件的公共接口（由 brivezo.ai 的 PluginObjectManager 加载）
/// </summary>
public interface IAIObjectEngine
{
    delegate void Result_CallBack(object result);

    string EngineName { get; }

    HardwareCapability RequiredCapability { get; }

    event Result_CallBack? ResultCallBack;

    bool Init(string modelPath);

    (bool isDetection, List<ObjectDetectionResult> services) Predict(PredictionRequest request);

    Task<(bool isDetection, List<ObjectDetectionResult> services)> PredictAsync(
        PredictionRequest request, CancellationToken cancellationToken = default);

    bool IsSuported(HardwareCapability capability);

    /// <summary>
    /// Being void, it hands its outcome to ResultCallBack subscribers instead of to the caller.
    /// </summary>
    void Predict_Result(PredictionRequest request);
}
