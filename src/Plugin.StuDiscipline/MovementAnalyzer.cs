/*
 * Decides, per track id, whether a head has moved away from its resting position. Each Analyze
 * call ages ids missing from the frame and forgets them in time, and gives new ids a baseline. It
 * compares centroid offset and bbox area change with that baseline and runs a two-state machine.
 * The machine emits WARNING on STABLE to MOVING and CLEAR after enough consecutive still frames.
 * Events are rebuilt by every Analyze call and GetEvents returns a copy, so read them after
 * Analyze for the same frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.StuDiscipline.Models;

namespace Plugin.StuDiscipline;

/// <summary>
/// 运动分析器 — 从多个跟踪对象中判断异常运动
///
/// 逻辑说明:
/// - 每个跟踪对象维护基准位置 (Baseline) 和状态
/// - STABLE: 质心在阈值内, 视为正常
/// - MOVING: 质心或面积变化超出阈值→告警事件
/// - 阈值动态计算: max(对角线长度*比例, min_threshold)
/// </summary>
public class MovementAnalyzer
{
    private readonly float _thresholdRatio;
    private readonly float _thresholdMin;
    private readonly float _areaRatio;
    private readonly int _stableFrames;
    private readonly int _maxDisappeared;
    /// <summary>
    /// Holds only the current frame's events; cleared at the start of every Analyze.
    /// </summary>
    private readonly List<MoveEvent> _events = new();

    private sealed class TargetState
    {
        public string Status { get; set; } = "STABLE";
        public (int X, int Y) Baseline { get; set; }
        public float BaselineArea { get; set; }
        public int StableCount { get; set; }
        public int Disappeared { get; set; }
        public float[] LastBbox { get; set; } = Array.Empty<float>();
    }

    /// <summary>
    /// Per-track state lasts across frames until the id has been absent for more than
    /// _maxDisappeared consecutive calls.
    /// </summary>
    private readonly Dictionary<int, TargetState> _states = new();

    public MovementAnalyzer(
        float? thresholdRatio = null,
        float? thresholdMin = null,
        float? areaRatio = null,
        int? stableFrames = null,
        int? maxDisappeared = null)
    {
        _thresholdRatio = thresholdRatio ?? Config.MoveThresholdRatio;
        _thresholdMin = thresholdMin ?? Config.MoveThresholdMin;
        _areaRatio = areaRatio ?? Config.AreaChangeRatio;
        _stableFrames = stableFrames ?? Config.StableFrames;
        _maxDisappeared = maxDisappeared ?? Config.MaxDisappeared;
    }

    /// <summary>
    /// 分析当前帧的跟踪结果, 返回每个跟踪对象的状态
    /// </summary>
    public Dictionary<int, AnalysisResult> Analyze(
        Dictionary<int, TrackOutput> trackedObjects)
    {
        _events.Clear();
        var result = new Dictionary<int, AnalysisResult>();

        var currentTracked = new HashSet<int>(trackedObjects.Keys);

        // 更新消失计数
        foreach (var id in _states.Keys.ToList())
        {
            if (!currentTracked.Contains(id))
            {
                _states[id].Disappeared++;
                // With _maxDisappeared = 30, an id is dropped on its 31st consecutive absent
                // frame; if it returns later it starts again as a new STABLE target.
                if (_states[id].Disappeared > _maxDisappeared)
                {
                    _states.Remove(id);
                }
            }
        }

        // 处理每个跟踪对象
        foreach (var (tid, obj) in trackedObjects)
        {
            var centroid = obj.Centroid;
            var bbox = obj.Bbox;
            float currentArea = (bbox[2] - bbox[0]) * (bbox[3] - bbox[1]);
            float threshold = GetThreshold(bbox);

            // 初始化新对象
            if (!_states.ContainsKey(tid))
            {
                // A new id takes its first centroid and area as the baseline, so its first frame
                // measures zero change and stays STABLE.
                _states[tid] = new TargetState
                {
                    Status = "STABLE",
                    Baseline = (centroid.X, centroid.Y),
                    BaselineArea = currentArea,
                    StableCount = 0,
                    Disappeared = 0,
                    LastBbox = bbox
                };
            }

            var state = _states[tid];
            state.Disappeared = 0;
            // Set before IsMoving, which derives its threshold from LastBbox, so that threshold
            // equals the one computed above.
            state.LastBbox = bbox;

            // 判断运动
            var (distance, areaChange, isMoving) =
                IsMoving(centroid, currentArea, state);

            // 状态转移
            if (state.Status == "STABLE")
            {
                if (isMoving)
                {
                    var triggers = new List<string>();
                    // Lists each exceeded test so the event's Trigger text shows which one fired.
                    if (distance > threshold)
                        triggers.Add($"centroid {distance:F0}>{threshold:F0}px");
                    if (areaChange > _areaRatio)
                        triggers.Add($"area {areaChange:P1}>{_areaRatio:P0}");

                    state.Status = "MOVING";
                    state.StableCount = 0;

                    _events.Add(MoveEvent.CreateWarning(
                        tid, state.Baseline, centroid,
                        distance, threshold, areaChange,
                        string.Join(" + ", triggers)));
                }
                else
                {
                    // 微调基准 (10% 指数移动平均, 衰减噪声累积)
                    state.Baseline = (
                        (int)(state.Baseline.X * 0.9 + centroid.X * 0.1f),
                        (int)(state.Baseline.Y * 0.9 + centroid.Y * 0.1f)
                    );
                    // Area follows the same 10% blend. For the centroid above, the int cast
                    // truncates: baseline X 100 with centroid 110 becomes 101, while centroid 105
                    // gives 100.5, which stays 100.
                    state.BaselineArea = state.BaselineArea * 0.9f + currentArea * 0.1f;
                }
            }
            else if (state.Status == "MOVING")
            {
                if (!isMoving)
                {
                    // Counts consecutive still frames; any moving frame resets it below.
                    state.StableCount++;
                    if (state.StableCount >= _stableFrames)
                    {
                        // After _stableFrames still frames the head is settled, and its current
                        // position becomes the new baseline reported in the CLEAR event.
                        state.Status = "STABLE";
                        state.Baseline = centroid;
                        state.BaselineArea = currentArea;
                        state.StableCount = 0;
                        _events.Add(MoveEvent.CreateClear(tid, centroid));
                    }
                }
                else
                {
                    state.StableCount = 0;
                    // While moving, the baseline follows the head every frame, so the next frame
                    // measures only frame-to-frame motion.
                    state.Baseline = centroid;
                    state.BaselineArea = currentArea;
                }
            }

            result[tid] = new AnalysisResult(
                state.Status,
                state.Baseline,
                distance,
                threshold,
                areaChange
            );
        }

        return result;
    }

    public List<MoveEvent> GetEvents() => new(_events);

    private float GetThreshold(float[] bbox)
    {
        float w = bbox[2] - bbox[0];
        float h = bbox[3] - bbox[1];
        // Scales with the box diagonal with a floor: a 60x80 box has a diagonal of 100, so a ratio
        // of 0.15 gives 15, raised to _thresholdMin if that is larger.
        return Math.Max(MathF.Sqrt(w * w + h * h) * _thresholdRatio, _thresholdMin);
    }

    private (float Dist, float AreaChg, bool Moving) IsMoving(
        (int X, int Y) centroid, float area, TargetState state)
    {
        float dx = centroid.X - state.Baseline.X;
        float dy = centroid.Y - state.Baseline.Y;
        float dist = MathF.Sqrt(dx * dx + dy * dy);

        // 用 LastBbox 计算阈值
        float threshold = GetThreshold(state.LastBbox);
        bool distExceed = dist > threshold;

        float baseline = state.BaselineArea;
        float areaChange = 0f;
        // Relative change against the baseline area: 1000 to 1250 gives 0.25. A non-positive area
        // on either side reports 0.
        if (baseline > 0 && area > 0)
            areaChange = Math.Abs(area - baseline) / baseline;
        bool areaExceed = areaChange > _areaRatio;

        // Either test alone counts as moving.
        return (dist, areaChange, distExceed || areaExceed);
    }
}
