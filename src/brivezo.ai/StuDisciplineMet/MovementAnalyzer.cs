/*
 * Keeps a state machine per track ID that marks a head MOVING when its centroid strays too far
 * from a baseline or its box area changes too much, and marks it STABLE again after enough quiet
 * frames. Each Analyze call first ages the states of IDs absent from the frame, then updates every
 * present ID and records WARNING and CLEAR events. GetEvents copies those events out until the
 * next Analyze clears them. Limits come from Config unless they are passed to the constructor.
 */
namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// 抗抖动位移分析引擎
/// 为每个被跟踪的 ID 维护状态机: STABLE / MOVING
/// </summary>
public class MovementAnalyzer
{
    private readonly float _thresholdRatio;
    private readonly float _thresholdMin;
    private readonly float _areaRatio;
    private readonly int   _stableFrames;
    private readonly int   _maxDisappeared;

    /// <summary>每个 ID 的状态机</summary>
    private sealed class TargetState
    {
        public string Status { get; set; } = "STABLE";
        public (int Bx, int By) Baseline { get; set; }
        public float BaselineArea { get; set; }
        /// <summary>
        /// Counts consecutive non-moving frames while MOVING. Reaching the stable-frame limit
        /// returns the ID to STABLE.
        /// </summary>
        public int StableCount { get; set; }
        /// <summary>
        /// Consecutive frames this ID has been absent, set back to zero whenever it appears.
        /// </summary>
        public int Disappeared { get; set; }
        public float[] LastBbox { get; set; } = Array.Empty<float>();
    }

    private readonly Dictionary<int, TargetState> _states = new();

    /// <summary>最近一帧产生的事件 (WARNING/CLEAR)</summary>
    private readonly List<MoveEvent> _events = new();

    public MovementAnalyzer(
        float? thresholdRatio = null, float? thresholdMin = null,
        float? areaRatio = null, int? stableFrames = null,
        int? maxDisappeared = null)
    {
        _thresholdRatio = thresholdRatio ?? Config.MoveThresholdRatio;
        _thresholdMin = thresholdMin ?? Config.MoveThresholdMin;
        _areaRatio = areaRatio ?? Config.AreaChangeRatio;
        _stableFrames = stableFrames ?? Config.StableFrames;
        _maxDisappeared = maxDisappeared ?? Config.MaxDisappeared;
    }

    // =========== Analyze ===========

    /// <summary>
    /// 分析所有被跟踪个体的位移状态
    /// </summary>
    /// <param name="trackedObjects">key=ByteTrack ID, value=TrackOutput</param>
    /// <returns>
    /// key -> ID, value -> AnalysisResult [STABLE|MOVING, Baseline(Bx,By), distance, threshold]
    /// </returns>
    public Dictionary<int, AnalysisResult> Analyze(Dictionary<int, TrackOutput> trackedObjects)
    {
        // Events cover only this frame, so the list is emptied before anything is added.
        _events.Clear();

        var results = new Dictionary<int, AnalysisResult>();
        var stuDiscipline = new HashSet<int>(trackedObjects.Keys);

        // --- Vanish cleanup ---
        foreach (var vid in _states.Keys.ToList())
        {
            // A state is dropped once Disappeared exceeds the limit. With a limit of 30 it
            // survives 30 absent frames and is removed on the 31st, and an ID that reappears
            // earlier keeps its baseline.
            if (!stuDiscipline.Contains(vid))
            {
                _states[vid].Disappeared++;
                if (_states[vid].Disappeared > _maxDisappeared)
                    _states.Remove(vid);
            }
        }

        // --- Analyze each detected head ---
        foreach (var (id, to) in trackedObjects)
        {
            var (cx, cy) = to.Centroid;
            var bbox = to.Bbox;
            var area = (bbox[2] - bbox[0]) * (bbox[3] - bbox[1]);
            float threshold = GetThreshold(bbox);

            // --- Init new target ---
            if (!_states.ContainsKey(id))
            {
                // A new ID starts with its current centroid and area as its baseline, so its first
                // frame has zero distance and zero area change and stays STABLE.
                _states[id] = new TargetState
                {
                    Status = "STABLE",
                    Baseline = (cx, cy),
                    BaselineArea = area,
                    StableCount = 0,
                    Disappeared = 0,
                    LastBbox = bbox,
                };
            }

            var state = _states[id];
            state.Disappeared = 0;
            // LastBbox is set before IsMoving runs, and IsMoving reads its threshold from it, so
            // both tests use the current box.
            state.LastBbox = bbox;

            // --- Dual detection: position + area ---
            var (distance, changeRatio, moving) = IsMoving(
                (cx, cy), area, state);

            if (state.Status == "STABLE")
            {
                // A move out of STABLE raises a WARNING measured against the old baseline.
                // Otherwise each quiet frame pulls the baseline position and area 10% toward the
                // current values: x 100 with centroid 110 becomes (int)(90 + 11) = 101, so slow
                // drift is absorbed rather than building up.
                if (moving)
                {
                    var reasons = new List<string>();
                    if (distance > threshold) reasons.Add($"centroid {distance:F0}>{threshold:F0}px");
                    if (changeRatio > _areaRatio) reasons.Add($"area {changeRatio:P1}>{_areaRatio:P0}");
                    state.Status = "MOVING";
                    state.StableCount = 0;
                    _events.Add(MoveEvent.CreateWarning(
                        id, state.Baseline, (cx, cy),
                        distance, threshold, changeRatio,
                        string.Join(" + ", reasons)));
                }
                else
                {
                    // 慢抖 EMA 更新: 面积也平滑更新
                    state.Baseline = (
                        (int)(state.Baseline.Bx * 0.9 + cx * 0.1f),
                        (int)(state.Baseline.By * 0.9 + cy * 0.1f)
                    );
                    state.BaselineArea = state.BaselineArea * 0.9f + area * 0.1f;
                }
            }
            else if (state.Status == "MOVING")
            {
                // Leaving MOVING takes StableCount consecutive quiet frames. Any moving frame
                // resets the count and moves the baseline onto the current position, so distance
                // is then measured from the last moving frame's position.
                if (!moving)
                {
                    state.StableCount++;
                    if (state.StableCount >= _stableFrames)
                    {
                        state.Status = "STABLE";
                        state.Baseline = (cx, cy);
                        state.BaselineArea = area;
                        state.StableCount = 0;
                        // On clearing, the baseline jumps to the current centroid and area, and
                        // the CLEAR event reports that new baseline.
                        _events.Add(MoveEvent.CreateClear(id, (cx, cy)));
                    }
                }
                else
                {
                    state.StableCount = 0;
                    state.Baseline = (cx, cy);       // 实时跟随
                    state.BaselineArea = area;       // 面积同步更新
                }
            }

            // Distance, threshold and area change come from this frame's test, while Status and
            // Baseline show the state after the update.
            results[id] = new AnalysisResult(
                state.Status, state.Baseline, distance, threshold, changeRatio);
        }

        return results;
    }

    /// <summary>
    /// 本帧产生的事件。每次 Analyze() 后刷新，进入下一次分析自动清空
    /// </summary>
    public List<MoveEvent> GetEvents() => new(_events);

    // =========== Threshold ===========

    private float GetThreshold(float[] bbox)
    {
        // The threshold is the box diagonal times the ratio, with the minimum as a floor. A 60 ×
        // 80 box has a diagonal of 100, so a ratio of 0.3 gives 30 px unless the minimum is
        // larger.
        float dx = bbox[2] - bbox[0];
        float dy = bbox[3] - bbox[1];
        float diag = MathF.Sqrt(dx * dx + dy * dy);
        return Math.Max(diag * _thresholdRatio, _thresholdMin);
    }

    /// <summary>
    /// 双特征异动检测: 质心偏移 + 面积变化
    /// 返回 (distance, changeRatio, isMoving)
    ///   distance     -> 质心欧氏距离 像素
    ///   changeRatio  -> |currentArea - baselineArea| / baselineArea (0.0 ~ 1.0+)
    ///   isMoving     -> (distance &gt; threshold) OR (changeRatio &gt; AreaRatio)
    /// </summary>
    private (float distance, float changeRatio, bool moving) IsMoving(
        (int Cx, int Cy) centroid, float area, TargetState state)
    {
        // Distance is Euclidean: centroid (130, 140) against baseline (100, 100) gives 50 px.
        float dx = centroid.Cx - state.Baseline.Bx;
        float dy = centroid.Cy - state.Baseline.By;
        var distance = MathF.Sqrt(dx * dx + dy * dy);
        var threshold = GetThreshold(state.LastBbox);

        var posMoving = distance > threshold;

        // --- 面积检测 ---
        float changeRatio = 0f;
        var baseArea = state.BaselineArea;
        // Area change stays 0 when either area is zero or negative, which avoids dividing by a
        // zero baseline. For example, a baseline of 4800 and a current area of 6000 give 0.25.
        if (baseArea > 0 && area > 0)
        {
            changeRatio = Math.Abs(area - baseArea) / baseArea;
        }

        var areaMoving = changeRatio > _areaRatio;

        // --- 双检测采用或逻辑。 任一检测维度超过阈值就判定 MOVING（事件driven）
        return (distance, changeRatio, posMoving || areaMoving);
    }
}
