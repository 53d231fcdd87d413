using System;
using System.Collections.Generic;

namespace Plugin.StuDiscipline.Models;

// ===============================================================
// 分析结果
// ===============================================================

/// <summary>
/// 单个跟踪对象的分析结果
/// </summary>
public sealed class AnalysisResult
{
    /// <summary>运动状态 (STABLE / MOVING)</summary>
    public string Status { get; }
    /// <summary>是否在告警中</summary>
    public bool Warning { get; }
    /// <summary>基准位置</summary>
    public (int X, int Y) Baseline { get; }
    /// <summary>当前位移距离</summary>
    public float Distance { get; }
    /// <summary>动态阈值</summary>
    public float Threshold { get; }
    /// <summary>面积变化比率</summary>
    public float AreaChange { get; }

    public AnalysisResult(
        string status,
        (int X, int Y) baseline,
        float distance,
        float threshold,
        float areaChange)
    {
        Status = status;
        // Warning is true only when the status is exactly "MOVING", compared case-sensitively.
        // "STABLE", a different casing or any other string gives false.
        Warning = status == "MOVING";
        Baseline = baseline;
        Distance = distance;
        Threshold = threshold;
        AreaChange = areaChange;
    }
}

// ===============================================================
// 检测结果
// ===============================================================

/// <summary>
/// 单个 Detection 类
/// </summary>
public sealed class Detection
{
    public int[] Bbox { get; }
    public float Conf { get; }
    public (int X, int Y) Centroid { get; }

    public Detection(
        int x1, int y1, int x2, int y2,
        float conf)
    {
        Bbox = [x1, y1, x2, y2];
        Conf = conf;
        // Integer division truncates toward zero, so the centroid rounds down on odd sums. For
        // example, x1=10 and x2=15 give X=12.
        Centroid = ((x1 + x2) / 2, (y1 + y2) / 2);
    }

    /// <summary>
    /// Area is positive only when x2 &gt;= x1 and y2 &gt;= y1. A reversed box gives zero or a
    /// negative value. Example: [0,0,4,3] gives 12.
    /// </summary>
    public int Area => (Bbox[2] - Bbox[0]) * (Bbox[3] - Bbox[1]);
}

// ===============================================================
// 单帧结果类
// ===============================================================

/// <summary>
/// 一帧的完整输出 — 扁平结构
///
/// 所有跟踪中的头部及其状态在 Heads 里，
/// 发生的事件告警在 Events 里。
/// </summary>
public sealed class FrameResult
{
    /// <summary>帧序号</summary>
    public int FrameIndex { get; init; }

    /// <summary>所有跟踪到的头部 + 逐帧状态</summary>
    public List<TrackedHead> Heads { get; init; } = new();

    /// <summary>本帧发生的告警事件</summary>
    public List<MoveEvent> Events { get; init; } = new();
}

/// <summary>
/// 单个跟踪头部的运行状态（逐帧更新）
/// </summary>
public sealed class TrackedHead
{
    /// <summary>跟踪 ID</summary>
    public int TrackId { get; init; }
    /// <summary>当前边界框 [x1, y1, x2, y2]</summary>
    public float[] Bbox { get; init; } = Array.Empty<float>();
    /// <summary>当前质心</summary>
    public (int X, int Y) Centroid { get; init; }
    /// <summary>检测置信度</summary>
    public float Conf { get; init; }
    /// <summary>STABLE 稳定跟随 / MOVING 有动作</summary>
    public string Status { get; init; } = "STABLE";
    /// <summary>是否在告警中（= Status == MOVING）</summary>
    public bool IsMoving { get; init; }
    /// <summary>参考基准位置</summary>
    public (int X, int Y) Baseline { get; init; }
    /// <summary>距基准偏移量 (px)</summary>
    public float Distance { get; init; }
    /// <summary>当前动态阈值</summary>
    public float Threshold { get; init; }
    /// <summary>面积变化率 (0=不变, 1=面积翻倍)</summary>
    public float AreaChange { get; init; }
}

/// <summary>
/// 运动事件 — 检测到头部异常运动时发出
/// </summary>
public sealed class MoveEvent
{
    /// <summary>WARNING = 检测到运动 / CLEAR = 恢复稳定</summary>
    public MoveEventType Type { get; init; }
    /// <summary>执行运动的头部 ID</summary>
    public int Id { get; init; }
    /// <summary>参考基准位置</summary>
    public (int X, int Y)? Baseline { get; init; }
    /// <summary>当前位置 (仅 WARNING 有值)</summary>
    public (int X, int Y)? Position { get; init; }
    /// <summary>实际偏移 px (仅 WARNING)</summary>
    public float Distance { get; init; }
    /// <summary>动态阈值 (仅 WARNING)</summary>
    public float Threshold { get; init; }
    /// <summary>面积变化率 (仅 WARNING)</summary>
    public float AreaChange { get; init; }
    /// <summary>触发描述，如 "centroid 35>17px + area 23%>20%" (仅 WARNING)</summary>
    public string Trigger { get; init; }
    /// <summary>恢复位置 (仅 CLEAR 有值)</summary>
    public (int X, int Y)? NewBaseline { get; init; }

    /// <summary>
    /// A WARNING event leaves NewBaseline null. Consumers tell the two kinds apart by Type.
    /// </summary>
    public static MoveEvent CreateWarning(
        int id, (int X, int Y) baseline, (int X, int Y) position,
        float distance, float threshold, float areaChange,
        string trigger)
    {
        return new MoveEvent
        {
            Type = MoveEventType.WARNING,
            Id = id, Baseline = baseline, Position = position,
            Distance = distance, Threshold = threshold,
            AreaChange = areaChange, Trigger = trigger
        };
    }

    /// <summary>
    /// A CLEAR event sets only Id and NewBaseline. Baseline and Position stay null, Trigger stays
    /// null, and Distance, Threshold and AreaChange stay 0.
    /// </summary>
    public static MoveEvent CreateClear(int id, (int X, int Y) newBaseline)
    {
        return new MoveEvent
        {
            Type = MoveEventType.CLEAR,
            Id = id, NewBaseline = newBaseline
        };
    }
}

/// <summary>
/// 内部追踪用的轻量输出（由 ByteTracker 产生）
/// </summary>
public sealed class TrackOutput
{
    public int Id { get; }
    public float[] Bbox { get; }
    public (int X, int Y) Centroid { get; }
    public float Conf { get; }
    /// <summary>类别 ID (0=人头)</summary>
    public int ClassId { get; }
    /// <summary>STrack 内部 ID</summary>
    public int InternalId { get; }

    /// <summary>
    /// When internalId is not given, it stays -1.
    /// </summary>
    public TrackOutput(int id, float x1, float y1, float x2, float y2,
        float conf, int classId = 0, int internalId = -1)
    {
        Id = id;
        Bbox = [x1, y1, x2, y2];
        // The float midpoint is cast to int, which truncates toward zero. For example, 12.5
        // becomes 12 and -2.5 becomes -2.
        Centroid = ((int)((x1 + x2) / 2), (int)((y1 + y2) / 2));
        Conf = conf;
        ClassId = classId;
        InternalId = internalId;
    }

    /// <summary>
    /// As with Detection.Area, this assumes the corners are ordered as [x1, y1, x2, y2]. Otherwise
    /// the result can be negative.
    /// </summary>
    public float Area => (Bbox[2] - Bbox[0]) * (Bbox[3] - Bbox[1]);
}
