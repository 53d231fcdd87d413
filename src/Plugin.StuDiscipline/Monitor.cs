/*
 * Runs the per-frame pipeline. Heads are detected only on every Config.DetectEveryN-th frame, and
 * other frames reuse the last detections. ByteTracker then associates the detections and the
 * analyzer checks movement, and the tracks and their analysis are flattened into one FrameResult.
 * The tracker, analyzer and detection cache carry state between calls, so frames must arrive in
 * order; Reset clears that state for a new stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.StuDiscipline.ByteTrack;
using Plugin.StuDiscipline.Models;

namespace Plugin.StuDiscipline;

/// <summary>
/// 人头监控器 — 对外唯一接口
///
/// 输入：一帧 BGR24 原始数据
/// 输出：扁平结果 List,包含状态 + 事件
///
/// 使用示例：
/// <code>
/// var monitor = new Monitor("damoyolo_head_ov.xml");
/// foreach ((byte[] bgr, int w, int h) in frames)
/// {
///     var result = monitor.ProcessFrame(bgr, w, h);
///     foreach (var head in result.Heads) { /* 遍历 */ }
///     foreach (var e in result.Events) { /* 告警 */ }
/// }
/// </code>
/// </summary>
public class Monitor : IDisposable
{
    private readonly HeadDetector _detector;
    private readonly ByteTracker _tracker;
    /// <summary>
    /// Not readonly because Reset replaces it to drop all per-track state.
    /// </summary>
    private MovementAnalyzer _analyzer;
    private int _frameCount;
    private bool _disposed;

    public int FrameCount => _frameCount;

    /// <summary>
    /// 创建监控器
    /// </summary>
    /// <param name="modelXml">OpenVINO 模型路径 (damoyolo_head_ov.xml)</param>
    public Monitor(string? modelXml = null)
    {
        _detector = new HeadDetector(modelXml);
        _tracker = new ByteTracker(
            trackThresh: Config.TrackThresh,
            minConf: Config.MinConf,
            matchThresh: Config.MatchThresh,
            trackBuffer: Config.TrackBuffer,
            frameRate: Config.FrameRate);
        _analyzer = new MovementAnalyzer();
    }

    /// <summary>
    /// 预热推理引擎（首次推理耗时较长）
    /// </summary>
    public void Warmup()
    {
        _detector.Warmup();
    }

    /// <summary>
    /// 处理单帧 BGR 图像数据
    /// </summary>
    public FrameResult ProcessFrame(byte[] bgrData, int width, int height, int stride = -1)
    {
        // A non-positive stride means tightly packed rows of width * 3 bytes.
        if (stride <= 0)
            stride = width * 3;

        _frameCount++;

        // 隔帧推理：奇数帧推理，偶数帧复用缓存
        List<Detection> detections;
        // The counter is incremented first, so it is 1-based: with DetectEveryN = 3, frames 1, 4
        // and 7 run inference and the rest reuse the cached list.
        if (_frameCount % Config.DetectEveryN == 1)
        {
            detections = _detector.Detect(bgrData, width, height, stride);
            _cachedDetections = detections;
        }
        else
        {
            detections = _cachedDetections;
        }

        // 转换 detection 格式供 Tracker 使用
        float[][] detArray;
        if (detections.Count > 0)
        {
            detArray = new float[detections.Count][];
            for (int i = 0; i < detections.Count; i++)
            {
                var d = detections[i];
                // Tracker row layout: x1, y1, x2, y2, confidence, class id 0.
                detArray[i] = new float[]
                {
                    d.Bbox[0], d.Bbox[1], d.Bbox[2], d.Bbox[3],
                    d.Conf,
                    0f  // cls_id
                };
            }
        }
        else
        {
            detArray = Array.Empty<float[]>();
        }

        // 更新跟踪
        var trackedObjects = _tracker.Update(detArray);

        // 构建字典供分析器使用
        var trackedDict = new Dictionary<int, TrackOutput>();
        foreach (var t in trackedObjects)
        {
            // Keyed by track id; a repeated id keeps the last track.
            trackedDict[t.Id] = t;
        }

        // 识别运动
        var analysis = _analyzer.Analyze(trackedDict);
        // Events produced by the Analyze call just made.
        var events = _analyzer.GetEvents();

        // ──── 生成扁平结果 ────
        var flatHeads = new List<TrackedHead>(trackedObjects.Count);
        foreach (var t in trackedObjects)
        {
            // A missing analysis entry falls back to STABLE, zero measurements and the track's own
            // centroid as baseline.
            analysis.TryGetValue(t.Id, out var ar);

            flatHeads.Add(new TrackedHead
            {
                TrackId = t.Id,
                Bbox = t.Bbox,
                Centroid = t.Centroid,
                Conf = t.Conf,
                Status = ar?.Status ?? "STABLE",
                IsMoving = ar?.Warning == true,
                Baseline = ar != null ? ar.Baseline : t.Centroid,
                Distance = ar?.Distance ?? 0f,
                Threshold = ar?.Threshold ?? 0f,
                AreaChange = ar?.AreaChange ?? 0f
            });
        }

        return new FrameResult
        {
            FrameIndex = _frameCount,
            Heads = flatHeads,
            Events = events
        };
    }

    private List<Detection> _cachedDetections = new();

    public void Reset()
    {
        _frameCount = 0;
        // Cleared in place; this is the same list instance the detector last returned.
        _cachedDetections.Clear();
        _tracker.Reset();
        _analyzer = new MovementAnalyzer();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Only the detector is released here.
        _detector.Dispose();
        GC.SuppressFinalize(this);
    }
}
