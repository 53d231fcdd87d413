namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// 单帧处理的聚合结果, 供上层消费 (UI/日志/告警/上报)。
/// </summary>
public sealed class FrameResult
{
    /// <summary>当前帧序号 (1-based)</summary>
    public int FrameIndex { get; init; }

    /// <summary>本帧所有头部(每一个人)的跟踪 + 状态结果</summary>
    public List<TrackedHead> Heads { get; init; } = new();

    /// <summary>本帧触发的事件 (WARNING / CLEAR)</summary>
    public List<MoveEvent> Events { get; init; } = new();
}
