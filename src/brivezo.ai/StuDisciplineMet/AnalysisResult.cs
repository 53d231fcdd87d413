namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// [STATUS] 个体IDstate=..., conf=..., dist=.../thr=...
/// </summary>
public sealed class AnalysisResult
{
    /// <summary>"STABLE" | "MOVING"</summary>
    public string Status { get; }

    /// <summary>MOVING 时为 true, 用于画红色 BBox</summary>
    public bool Warning { get; }

    /// <summary>(bx, by) 当前基准坐标</summary>
    public (int Bx, int By) Baseline { get; }

    /// <summary>(distance) 当前偏移像素距离</summary>
    public float Distance { get; }

    /// <summary>(threshold) 当前自适应阈值</summary>
    public float Threshold { get; }

    /// <summary>(area change_ratio) 当前面积变化比例</summary>
    public float AreaChange { get; }

    public AnalysisResult(string status, (int Bx, int By) baseline,
                          float distance, float threshold, float areaChange)
    {
        Status = status;
        // Warning is derived from the status text, so only the exact string "MOVING" sets it; any
        // other value, including "moving", leaves it false.
        Warning = status == "MOVING";
        Baseline = baseline;
        Distance = distance;
        Threshold = threshold;
        AreaChange = areaChange;
    }
}
