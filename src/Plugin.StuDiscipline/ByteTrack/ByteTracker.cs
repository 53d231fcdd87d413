/*
 * Turns each frame's raw detection boxes into tracks whose ids stay stable over time. Call Update
 * once per frame, in frame order: it keeps three lists of STrack objects between calls (active,
 * lost, removed) and a frame counter. Each call predicts every known track with KalmanFilterXYAH
 * and matches tracks to detections in three passes through Associate, which scores pairs by IoU
 * and solves them with HungarianAlgorithm. It then moves tracks between the lists and returns the
 * activated tracks, with heavily overlapping ones filtered out. Reset clears all of this state and
 * restarts the id counter shared by every STrack.
 */
using Plugin.StuDiscipline.Models;

namespace Plugin.StuDiscipline.ByteTrack;

/// <summary>
/// ByteTrack 多目标跟踪器核心算法实现
/// 
/// 实现基于卡尔曼滤波+匈牙利匹配的ByteTrack算法，用于学生课堂行为视频分析中的人体跟踪
/// 
/// 算法流程：
///   1. 接收YOLO检测框输出，按置信度阈值(track_high_thresh)分离高低分检测框
///   2. 对已跟踪的Track执行卡尔曼滤波预测，获得预测位置
///   3. 高分检测框与已跟踪Track进行第一次IoU匹配
///   4. 低分检测框与未匹配的Track进行第二次IoU匹配(挽救遮挡/模糊目标)
///   5. 对未匹配的高分检测创建新Track
///   6. 对超时未见的Track标记为丢失/移除
/// 
/// 在本项目中，用于跟踪课堂视频中的学生人体，为后续行为分析
/// 提供稳定、连续的学生身份ID。
/// </summary>
public class ByteTracker
{
    /// <summary>
    /// Detections with confidence at or above this value go to the first pass, and only these can
    /// start a new track.
    /// </summary>
    private readonly float _trackThresh;
    /// <summary>
    /// Lower bound for the low-score second pass; detections below both thresholds are dropped.
    /// </summary>
    private readonly float _minConf;
    /// <summary>
    /// Highest fused cost (1 − IoU·conf) the first pass accepts.
    /// </summary>
    private readonly float _matchThresh;
    private readonly int _trackBuffer;
    private readonly int _frameRate;

    private readonly KalmanFilterXYAH _kf;

    private readonly List<STrack> _activeTracks = new();
    private readonly List<STrack> _lostTracks = new();
    private readonly List<STrack> _removedTracks = new();

    private int _frameCount = 0;
    private int _bufferSize;
    private int _maxTimeLost;

    public ByteTracker(float trackThresh = Config.TrackThresh, float minConf = Config.MinConf,
        float matchThresh = Config.MatchThresh, int trackBuffer = Config.TrackBuffer, int frameRate = Config.FrameRate)
    {
        _trackThresh = trackThresh;
        _minConf = minConf;
        _matchThresh = matchThresh;
        _trackBuffer = trackBuffer;
        _frameRate = frameRate;
        _kf = new KalmanFilterXYAH();
        // Scales the buffer by frame rate relative to 30 fps, truncated by the cast; for example,
        // frameRate 15 and trackBuffer 30 give 15 frames.
        _bufferSize = (int)(frameRate / 30f * trackBuffer);
        // A lost track is removed once more than this many frames have passed since its EndFrame.
        _maxTimeLost = _bufferSize;
    }

    /// <summary>
    /// 更新跟踪器 — 输入YOLO检测结果，返回当前帧的跟踪目标
    /// 
    /// Params:
    ///   dets: YOLO检测输出，每个元素为[x1, y1, x2, y2, conf]
    /// Returns:
    ///   当前帧中所有被确认的跟踪目标，每个目标包含bbox和track_id
    /// </summary>
    public List<TrackOutput> Update(float[][] dets)
    {
        // The counter is 1 on the first call, and Activate marks a new track as activated at once
        // only on frame 1.
        _frameCount++;

        // --- Step 1: 分离高低分检测框 ---
        var highDets = new List<(float[] Det, int Index)>();
        var lowDets = new List<(float[] Det, int Index)>();

        // Each detection needs at least five values, with confidence at index 4; with thresholds
        // 0.5 and 0.1, conf 0.3 goes to the low list and 0.05 is dropped.
        for (int i = 0; i < dets.Length; i++)
        {
            float conf = dets[i][4];
            if (conf >= _trackThresh)
                highDets.Add((dets[i], i));
            else if (conf >= _minConf)
                lowDets.Add((dets[i], i));
        }

        // --- Step 2: 合并已激活和未激活的Track ---
        var unconfirmed = new List<STrack>();
        var confirmed = new List<STrack>();
        // Tracks that are not activated were created after frame 1 and have not matched again
        // since; they are left out of the main pool and only compete for leftover high-score
        // boxes.
        foreach (var track in _activeTracks)
        {
            if (track.IsActivated)
                confirmed.Add(track);
            else
                unconfirmed.Add(track);
        }

        var strackPool = new List<STrack>(confirmed);
        // Lost tracks join the pool so the first pass can recover them; the prediction that
        // follows moves every pooled track forward one frame.
        strackPool.AddRange(_lostTracks);

        // --- Step 3: 卡尔曼滤波预测 ---
        STrack.MultiPredict(strackPool, _kf);

        // --- 第一次匹配: 高分检测框 ↔ 已跟踪Track ---
        var refinedTracks = new List<STrack>();
        var outputTracks = new List<STrack>();
        var missedTracks = new List<STrack>();
        var removedStracks = new List<STrack>();

        // 构建高分检测框对应的STrack列表
        var highDetTracks = highDets.Select(d => new STrack(d.Det, d.Det[4])).ToList();

        // 执行匈牙利匹配
        var (matchesIdx1, unmatchedTrackIdx1, detIndicesOnly1) =
            Associate(strackPool, highDetTracks, useFusedScore: true, threshold: _matchThresh);

        // A matched Tracked track is corrected by its detection, and a matched Lost track is
        // reactivated under its old id.
        foreach (var (trackIdx, detIdx) in matchesIdx1)
        {
            var track = strackPool[trackIdx];
            var det = highDetTracks[detIdx];
            if (track.State == STrackState.Tracked)
            {
                track.Update(det, _frameCount);
                refinedTracks.Add(track);
            }
            else
            {
                track.ReActivate(det, _frameCount, newId: false);
                outputTracks.Add(track);
            }
        }

        // --- 第二次匹配: 低分检测框 ↔ 未匹配的已跟踪Track ---
        var remainTracks = unmatchedTrackIdx1
            .Select(i => strackPool[i])
            .Where(t => t.State == STrackState.Tracked)
            .ToList();

        // These defaults apply when there are no low-score boxes, so every remaining Tracked track
        // falls through to the loop that marks tracks lost.
        var (matchesIdx2, unmatchedIdxLost, _) = (
            new List<(int, int)>(),
            Enumerable.Range(0, remainTracks.Count).ToList(),
            new List<int>()
        );

        if (lowDets.Count > 0)
        {
            // The second pass uses plain IoU with a fixed cost cap of 0.5, which means IoU must be
            // at least 0.5.
            var lowDetTracks = lowDets.Select(d => new STrack(d.Det, d.Det[4])).ToList();
            (matchesIdx2, unmatchedIdxLost, _) =
                Associate(remainTracks, lowDetTracks, useFusedScore: false, threshold: 0.5f);

            foreach (var (trackIdx, detIdx) in matchesIdx2)
            {
                var track = remainTracks[trackIdx];
                var det = lowDetTracks[detIdx];
                if (track.State == STrackState.Tracked)
                {
                    track.Update(det, _frameCount);
                    refinedTracks.Add(track);
                }
                else
                {
                    track.ReActivate(det, _frameCount, newId: false);
                    outputTracks.Add(track);
                }
            }
        }

        // 标记未匹配的Tracked为Lost
        foreach (var idx in unmatchedIdxLost)
        {
            // Only tracks that were Tracked reach this loop; lost tracks that did not match in the
            // first pass stay in the lost list unchanged.
            var track = remainTracks[idx];
            if (track.State != STrackState.Lost)
            {
                track.MarkLost();
                missedTracks.Add(track);
            }
        }

        // --- 处理未确认的Track（至少被检测一次的） ---
        var remainDetTracks = detIndicesOnly1
            .Select(idx => highDetTracks[idx])
            .ToList();

        // A cost cap of 0.7 on the fused cost requires IoU·conf ≥ 0.3; an unconfirmed track that
        // fails here is removed right away.
        var (matchesIdx3, lostIdx3, newDetIdx3) =
            Associate(unconfirmed, remainDetTracks, useFusedScore: true, threshold: 0.7f);

        foreach (var (trackIdx, detIdx) in matchesIdx3)
        {
            // Update sets IsActivated, so the track is confirmed by this second sighting.
            unconfirmed[trackIdx].Update(remainDetTracks[detIdx], _frameCount);
            refinedTracks.Add(unconfirmed[trackIdx]);
        }

        foreach (var idx in lostIdx3)
        {
            unconfirmed[idx].MarkRemoved();
            removedStracks.Add(unconfirmed[idx]);
        }

        // 基于新检测框激活新Track
        foreach (var idx in newDetIdx3)
        {
            // High-score boxes that no track claimed become new tracks, which take their
            // InternalId as TrackId.
            var track = remainDetTracks[idx];
            if (track.Conf >= _trackThresh)
            {
                track.Activate(_kf, _frameCount);
                refinedTracks.Add(track);
            }
        }

        // --- Step 4: 清理过期的Lost Track ---
        foreach (var track in _lostTracks)
        {
            // EndFrame holds the last matched frame; with a limit of 30, a track last matched at
            // frame 100 is removed at frame 131.
            if (_frameCount - track.EndFrame > _maxTimeLost)
            {
                track.MarkRemoved();
                removedStracks.Add(track);
            }
        }

        // 更新Tracks集合
        _activeTracks.RemoveAll(t => t.State != STrackState.Tracked);
        // After non-Tracked entries are dropped, the tracks are merged by TrackId, and the later
        // list wins when ids collide.
        var joined = JointTracks(_activeTracks, refinedTracks);
        joined = JointTracks(joined, outputTracks);
        // Clearing and refilling keeps the same readonly list instance.
        _activeTracks.Clear();
        _activeTracks.AddRange(joined);

        // 确保lost_stracks中不包含activated的track
        var activeIds = new HashSet<int>(_activeTracks.Select(t => t.TrackId));
        // Tracks that were reactivated this frame are dropped from the lost list by id before this
        // frame's misses are added.
        _lostTracks.RemoveAll(t => activeIds.Contains(t.TrackId));
        _lostTracks.AddRange(missedTracks);
        // List.Contains compares STrack references here, because STrack does not override Equals.
        _lostTracks.RemoveAll(t => _removedTracks.Contains(t));
        _removedTracks.AddRange(removedStracks);
        if (_removedTracks.Count > 1000)   // 只保留最近移除的1000个，防止无限增长
            _removedTracks.RemoveRange(0, _removedTracks.Count - 1000);

        // 移除重复的Track
        RemoveDuplicateStracks(_activeTracks, _lostTracks);

        // --- Step 5: 生成当前帧的输出 ---
        var activatedTracks = _activeTracks
            .Where(t => t.IsActivated)
            .OrderByDescending(t => t.Conf)
            .ToList();

        // Greedy suppression in descending confidence: a track is output only if its IoU with
        // every kept track is at most Config.DedupIoUThreshold. Suppressed tracks stay in
        // _activeTracks.
        var tracks = new List<STrack>();
        foreach (var track in activatedTracks)
        {
            bool shouldAdd = true;
            // The output box comes from the Kalman mean, not from the raw detection.
            var bbox = track.GetOutputBbox();
            foreach (var existing in tracks)
            {
                float iou = ComputeIoU(bbox, existing.GetOutputBbox());
                if (iou > Config.DedupIoUThreshold)
                {
                    shouldAdd = false;
                    break;
                }
            }
            if (shouldAdd)
            {
                tracks.Add(track);
            }
        }

        var result = new List<TrackOutput>(tracks.Count);
        foreach (var track in tracks)
        {
            var bbox = track.GetOutputBbox();
            result.Add(new TrackOutput(
                id: track.TrackId,
                x1: bbox[0], y1: bbox[1],
                x2: bbox[2], y2: bbox[3],
                conf: track.Conf,
                classId: 0, // person
                internalId: track.InternalId
            ));
        }

        return result;
    }

    /// <summary>
    /// 使用IoU代价矩阵匹配检测框和Track
    /// </summary>
    private (List<(int TrackIdx, int DetIdx)> matches,
             List<int> unmatchedTracks,
             List<int> unmatchedDets) Associate(
        List<STrack> tracks, List<STrack> dets, bool useFusedScore, float threshold)
    {
        // If either side is empty, every index is returned unmatched; for example, with no
        // unconfirmed tracks, every leftover box becomes a candidate new track.
        if (tracks.Count == 0 || dets.Count == 0)
        {
            return (new List<(int, int)>(),
                    Enumerable.Range(0, tracks.Count).ToList(),
                    Enumerable.Range(0, dets.Count).ToList());
        }

        int m = tracks.Count;
        int n = dets.Count;

        // Rows are the tracks' predicted boxes and columns are detections; with IoU 0.8 and conf
        // 0.9, the fused cost is 0.28 and the plain cost is 0.2.
        float[,] costMatrix = new float[m, n];
        for (int i = 0; i < m; i++)
        {
            var predicted = tracks[i].GetPredictedBbox();
            for (int j = 0; j < n; j++)
            {
                float iou = ComputeIoU(predicted, dets[j].Bbox);
                float cost = useFusedScore ? 1f - iou * dets[j].Conf : 1f - iou;
                costMatrix[i, j] = cost;
            }
        }

        // Solve already leaves out pairs above the threshold, and the check below applies the same
        // rule.
        var assignments = HungarianAlgorithm.Solve(costMatrix, threshold);

        var matches = new List<(int, int)>();
        var matchedTracks = new HashSet<int>();
        var matchedDets = new HashSet<int>();

        foreach (var (t, d) in assignments)
        {
            if (costMatrix[t, d] <= threshold)
            {
                matches.Add((t, d));
                matchedTracks.Add(t);
                matchedDets.Add(d);
            }
        }

        // Unmatched indices come out in ascending order.
        var unmatchedTracks = Enumerable.Range(0, m)
            .Where(i => !matchedTracks.Contains(i)).ToList();
        var unmatchedDets = Enumerable.Range(0, n)
            .Where(j => !matchedDets.Contains(j)).ToList();

        return (matches, unmatchedTracks, unmatchedDets);
    }

    /// <summary>
    /// 计算两个边界框的IoU
    /// </summary>
    private static float ComputeIoU(float[] a, float[] b)
    {
        // Boxes are (x1, y1, x2, y2). For (0,0,2,2) and (1,1,3,3), the intersection is 1, the
        // union is 7 and the IoU is about 0.143.
        float x1 = Math.Max(a[0], b[0]);
        float y1 = Math.Max(a[1], b[1]);
        float x2 = Math.Min(a[2], b[2]);
        float y2 = Math.Min(a[3], b[3]);

        float inter = Math.Max(0f, x2 - x1) * Math.Max(0f, y2 - y1);
        float areaA = (a[2] - a[0]) * (a[3] - a[1]);
        float areaB = (b[2] - b[0]) * (b[3] - b[1]);
        float union = areaA + areaB - inter;

        // A union near zero, as with degenerate boxes, yields 0 instead of dividing by it.
        return union > 1e-7f ? inter / union : 0f;
    }

    private static List<STrack> JointTracks(List<STrack> a, List<STrack> b)
    {
        var map = new Dictionary<int, STrack>();
        foreach (var t in a) map[t.TrackId] = t;
        foreach (var t in b) map[t.TrackId] = t;
        return map.Values.ToList();
    }

    /// <summary>
    /// For each active/lost pair whose predicted boxes have IoU above 0.85, the track followed for
    /// fewer frames (FrameId − StartFrame) is dropped, and a tie drops the active one. Removals are
    /// collected first and applied after both loops.
    /// </summary>
    private static void RemoveDuplicateStracks(List<STrack> active, List<STrack> lost)
    {
        if (active.Count == 0 || lost.Count == 0) return;

        var removeActive = new HashSet<STrack>();
        var removeLost = new HashSet<STrack>();

        foreach (var a in active)
        {
            var aBbox = a.GetPredictedBbox();
            foreach (var b in lost)
            {
                var bBbox = b.GetPredictedBbox();
                float iou = ComputeIoU(aBbox, bBbox);
                if (iou > 0.85f)
                {
                    int timeA = a.FrameId - a.StartFrame;
                    int timeB = b.FrameId - b.StartFrame;
                    if (timeA > timeB)
                        removeLost.Add(b);
                    else
                        removeActive.Add(a);
                }
            }
        }

        if (removeActive.Count > 0)
            active.RemoveAll(t => removeActive.Contains(t));
        if (removeLost.Count > 0)
            lost.RemoveAll(t => removeLost.Contains(t));
    }

    /// <summary>
    /// 重置跟踪器内部状态，开始新视频时调用
    /// </summary>
    public void Reset()
    {
        // STrack's id counter is static, so resetting it restarts ids for every tracker instance.
        _frameCount = 0;
        _activeTracks.Clear();
        _lostTracks.Clear();
        _removedTracks.Clear();
        STrack.ResetIdCounter();
    }
}
