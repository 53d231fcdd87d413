/*
 * Compile-time constants for head detection and tracking: model file names, confidence and NMS
 * thresholds, input size, frame-skip interval, movement limits and ByteTrack settings.
 */
namespace Plugin.StuDiscipline;

public static class Config
{
    public const string ModelXmlPath = "damoyolo_head_ov.xml";
    public const string ModelBinPath = "damoyolo_head_ov.bin";

    // 头部检测
    public const float HeadConfThreshold = 0.3f;

    // 跳帧检测
    public const int DetectEveryN = 2;

    // 检测输入尺寸（与模型当前输入对齐）
    public const int InputSize = 480;

    // 检测后处理：先低阈值保留候选框，再通过 NMS 决定最终检测结果
    public const float PreNmsConf = 0.05f;
    public const float NmsThreshold = 0.5f;

    // 移动判断
    public const float MoveThresholdRatio = 0.6f;
    public const float MoveThresholdMin = 15f;
    public const float AreaChangeRatio = 0.5f;
    public const int StableFrames = 60;
    public const int MaxDisappeared = 60;
    public const float DedupIoUThreshold = 0.3f;

    // ByteTrack 参数
    public const float TrackThresh = 0.45f;
    /// <summary>
    /// In ByteTrack, detections scoring at least TrackThresh count as high-confidence, while those
    /// between MinConf and TrackThresh take part only in the second matching round.
    /// </summary>
    public const float MinConf = 0.1f;
    public const float MatchThresh = 0.8f;
    public const int TrackBuffer = 25;
    public const int FrameRate = 30;
}
