/*
 * Runs each frame through head detection, ByteTrack tracking and movement analysis, then merges
 * the three results into a FrameResult. The detector runs only on some frames, and its last list
 * is reused in between, so the tracker and analyzer still advance on every frame. The frame
 * counter, cached detections, tracker and analyzer all carry state across calls, and Reset clears
 * them together.
 */
using AIAbstractions;

using brivezo.ai.StuDisciplineMet.ByteTrack;

namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// 学生动作监控
/// 按顺序: 检测 -> 跟踪 -> 分析, 一次完成本地推理和轻量分析。
/// </summary>
public class Monitor : IDisposable
{
    private readonly HeadDetectorYOLO26 _detector;
    private readonly ByteTracker _tracker;
    private MovementAnalyzer _analyzer;

    private int _frameCount;
    private bool _disposed;

    public int FrameCount => _frameCount;

    /// <summary>上次检测结果缓存 (跳帧时复用)</summary>
    private List<Detection> _cachedDetections = new List<Detection>();


    /// <summary>
    /// 创建学生动作监控器
    /// </summary>
    public Monitor()
    {
        _detector = new HeadDetectorYOLO26();
        _tracker = new ByteTracker(Config.TrackThresh, Config.MinConf, Config.MatchThresh, Config.TrackBuffer, Config.FrameRate);
        _analyzer = new MovementAnalyzer();
    }

    // =========== Lifecycle ===========
    /// <summary>
    /// 预加载检测模型
    /// </summary>
    public void Warmup() => _detector.Warmup();

    /// <summary>
    /// 处理单帧图像
    /// 按顺序: 推理(YOLO26) -> 跟踪(ByteTrack) -> 分析(MovementAnalyzer)。
    /// </summary>
    /// <param name="request">推理请求，包含图像数据和模型名称</param>
    /// <returns>帧处理结果，包含检测、跟踪和分析结果</returns>
    public FrameResult ProcessFrame(PredictionRequest request)
    {
        _frameCount++;

        // --- Detect ---
        List<Detection> detections;
        // Detection runs when the counter modulo DetectEveryN is 1. With N = 3 that is frames 1, 4
        // and 7, while frames 2, 3, 5 and 6 reuse the cached list.
        if (_frameCount % Config.DetectEveryN == 1)
        {
            detections = _detector.Detect(request);
            _cachedDetections = detections;
        }
        else
        {
            detections = _cachedDetections; // 偶数帧复用缓存
        }

        // --- Track ---
        float[][] rawDets;
        if (detections.Count > 0)
        {
            // Each row holds x1, y1, x2, y2, the confidence and class 0, the six values passed to
            // the tracker.
            rawDets = new float[detections.Count][];
            for (int i = 0; i < detections.Count; i++)
            {
                var d = detections[i];
                rawDets[i] = new[]
                {
                        (float)d.Bbox[0], (float)d.Bbox[1], (float)d.Bbox[2], (float)d.Bbox[3],
                        d.Conf, 0.0f   // classId = 0
                };
            }
        }
        else
        {
            rawDets = Array.Empty<float[]>();
        }

        var trackResults = _tracker.Update(rawDets);


        // --- Analyze ---
        var tracksDict = new Dictionary<int, TrackOutput>();
        // Keyed by track ID, so a repeated ID would keep only its last entry.
        foreach (var t in trackResults)
            tracksDict[t.Id] = t;

        var analysis = _analyzer.Analyze(tracksDict);   // {id: AnalysisResult}
        var events = _analyzer.GetEvents();             // 本帧事件(WARNING/CLEAR)

        // --- 聚合封装成 FrameResult + TrackedHead[] ---
        var heads = new List<TrackedHead>(trackResults.Count);
        foreach (var t in trackResults)
        {
            // When no analysis exists for an ID, the head is reported STABLE with its own centroid
            // as baseline and with zero distance, threshold and area change.
            analysis.TryGetValue(t.Id, out var ai);
            heads.Add(new TrackedHead
            {
                TrackId = t.Id,
                Bbox = t.Bbox,
                Centroid = t.Centroid,
                Conf = t.Conf,
                Status = ai?.Status ?? "STABLE",
                IsMoving = ai?.Warning ?? false,
                Baseline = ai?.Baseline ?? (t.Centroid.X, t.Centroid.Y),
                Distance = ai?.Distance ?? 0f,
                Threshold = ai?.Threshold ?? 0f,
                AreaChange = ai?.AreaChange ?? 0f,
            });
        }

        return new FrameResult
        {
            FrameIndex = _frameCount,
            Heads = heads,
            Events = events,
        };
    }

    /// <summary>
    /// 重置内部状态 (清空跟踪历史、缓存、重置目标ID计数器)
    /// 用于跨视频序列隔离, 防止幽灵 ID 污染
    /// </summary>
    public void Reset()
    {
        _frameCount = 0;
        _cachedDetections.Clear();
        _tracker.Reset();
        // A new analyzer drops every per-ID state and pending event at once, so any ID seen after
        // the reset starts from a fresh baseline.
        _analyzer = new MovementAnalyzer();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _detector.Dispose();
        GC.SuppressFinalize(this);
    }
}
