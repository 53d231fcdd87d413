namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// 跟踪完成后的个体结果: tracking info -> movement detection info
/// </summary>
public sealed class TrackedHead
{
    /// <summary>ByteTrack 分配的稳定跟踪 ID</summary>
    public int TrackId { get; init; }

    /// <summary>人脸包围盒 [x1, y1, x2, y2], 像素坐标</summary>
    public float[] Bbox { get; init; } = Array.Empty<float>();

    /// <summary>检测框中心点 (x, y)</summary>
    public (int X, int Y) Centroid { get; init; }

    /// <summary>人脸检测置信度</summary>
    public float Conf { get; init; }

    /// <summary>当前状态: "STABLE" | "MOVING"</summary>
    public string Status { get; init; } = "STABLE";

    /// <summary>是否处于异动状态(MOVING=true); 供 UI 直接用 if 判断高亮</summary>
    public bool IsMoving { get; init; }

    /// <summary>基准坐标 (该个体静止时的正常位置)</summary>
    public (int X, int Y) Baseline { get; init; }

    /// <summary>当前位置到基准的欧氏距离 (像素)</summary>
    public float Distance { get; init; }

    /// <summary>自适应异动阈值 (像素)</summary>
    public float Threshold { get; init; }

    /// <summary>面积变化比例 |当前面积 - 基准面积| / 基准面积 (0.0 = 无变化)</summary>
    public float AreaChange { get; init; }
}
