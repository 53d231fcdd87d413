namespace Plugin.StuDiscipline.ByteTrack;

/// <summary>
/// 跟踪目标的生命周期状态
/// </summary>
public enum STrackState
{
    /// <summary>
    /// 新创建的Track，尚未被已确认的检测框匹配
    /// </summary>
    New,

    /// <summary>
    /// 已确认的活跃Track，当前帧被成功匹配
    /// </summary>
    Tracked,

    /// <summary>
    /// 丢失的Track，当前帧未被任何检测框匹配，
    /// 卡尔曼滤波器继续预测但标记保留
    /// </summary>
    Lost,

    /// <summary>
    /// 已移除的Track，丢失时间超过阈值，
    /// 不再参与匹配
    /// </summary>
    Removed,
}

/// <summary>
/// 封装单个跟踪目标的信息与操作。
/// 
/// 每个STrack负责：
///   - 保存当前边界框和置信度
///   - 维护卡尔曼滤波器状态(mean + covariance)
///   - 管理状态流转：未激活(New) -> 已跟踪(Tracked) -> 丢失(Lost) -> 移除(Removed)
///   - 更新方法(Update/ReActivate/MultiPredict)调度卡尔曼滤波
/// </summary>
public class STrack
{
    /// <summary>
    /// Shared by all tracks, so track ids run across every tracker in the process until
    /// ResetIdCounter.
    /// </summary>
    private static int _nextId;

    /// <summary>
    /// 重置全局ID计数器(每次视频开始时调用)
    /// </summary>
    public static void ResetIdCounter() => _nextId = 0;

    /// <summary>
    /// 跟踪目标的逻辑ID(在Track被激活之前为-1)
    /// </summary>
    public int TrackId { get; private set; }

    /// <summary>
    /// 内部唯一ID，用于历史轨迹防止ID重用
    /// </summary>
    public int InternalId { get; private set; }

    /// <summary>
    /// 跟踪目标当前状态
    /// </summary>
    public STrackState State { get; private set; }

    /// <summary>
    /// 是否已激活(已被确认为有效跟踪目标)
    /// </summary>
    public bool IsActivated { get; private set; }

    /// <summary>
    /// 当前帧号
    /// </summary>
    public int FrameId { get; private set; }

    /// <summary>
    /// 跟踪开始帧号
    /// </summary>
    public int StartFrame { get; private set; }

    /// <summary>
    /// 跟踪结束帧号(当State == Lost时有效)
    /// </summary>
    public int EndFrame { get; private set; }

    /// <summary>
    /// 检测置信度
    /// </summary>
    public float Conf { get; private set; }

    /// <summary>
    /// 卡尔曼滤波器内部状态均值向量[x,y,a,h,vx,vy,va,vh]
    /// </summary>
    public float[] Mean { get; private set; } = Array.Empty<float>();

    /// <summary>
    /// 卡尔曼滤波器内部协方差矩阵(8x8)
    /// </summary>
    public float[,] Covariance { get; private set; } = new float[0, 0];

    /// <summary>
    /// 当前边界框(x1, y1, x2, y2格式)
    /// </summary>
    public float[] Bbox { get; private set; } = Array.Empty<float>();

    private KalmanFilterXYAH? _kf;

    public STrack(float[] bbox, float conf)
    {
        Conf = conf;
        Bbox = (float[])bbox.Clone();
        // Increment minus one yields 0, 1, 2... after a reset. Interlocked keeps ids distinct when
        // tracks are created on several threads.
        InternalId = Interlocked.Increment(ref _nextId) - 1;
        TrackId = -1;
    }

    /// <summary>
    /// 用卡尔曼滤波器激活当前track(创建新目标)
    /// </summary>
    public void Activate(KalmanFilterXYAH kf, int frameId)
    {
        _kf = kf;
        // The visible id is assigned only on activation. Until then TrackId stays -1.
        TrackId = InternalId;
        var xyah = KalmanFilterXYAH.BboxToXyah(Bbox);
        (Mean, Covariance) = kf.Initiate(xyah);
        State = STrackState.Tracked;
        // Only tracks started on frame 1 are activated immediately. Others become activated at
        // their first Update or ReActivate.
        if (frameId == 1)
            IsActivated = true;
        FrameId = frameId;
        StartFrame = frameId;
    }

    /// <summary>
    /// 重新激活已丢失的track
    /// </summary>
    public void ReActivate(STrack newTrack, int frameId, bool newId = false)
    {
        // A track that was never activated or predicted has no filter, so ReActivate and Update
        // leave it unchanged.
        if (_kf == null) return;
        var xyah = KalmanFilterXYAH.BboxToXyah(newTrack.Bbox);
        (Mean, Covariance) = _kf.Update(Mean, Covariance, xyah, newTrack.Conf);
        Bbox = (float[])newTrack.Bbox.Clone();
        Conf = newTrack.Conf;
        State = STrackState.Tracked;
        IsActivated = true;
        FrameId = frameId;
        // A new id is drawn from the same counter, so it cannot collide with any InternalId.
        if (newId)
            TrackId = Interlocked.Increment(ref _nextId) - 1;
    }

    /// <summary>
    /// 用新的检测框更新track状态
    /// </summary>
    public void Update(STrack det, int frameId)
    {
        if (_kf == null) return;
        var xyah = KalmanFilterXYAH.BboxToXyah(det.Bbox);
        (Mean, Covariance) = _kf.Update(Mean, Covariance, xyah, det.Conf);
        Bbox = (float[])det.Bbox.Clone();
        Conf = det.Conf;
        State = STrackState.Tracked;
        IsActivated = true;
        FrameId = frameId;
    }

    /// <summary>
    /// 对tracks列表批量执行卡尔曼预测
    /// </summary>
    public static void MultiPredict(List<STrack> tracks, KalmanFilterXYAH kf)
    {
        foreach (var track in tracks)
        {
            // Attaching the filter here lets a later Update or ReActivate on this track proceed.
            if (track._kf == null)
                track._kf = kf;
            // Lost or new tracks have v_h zeroed before predicting, so their height does not keep
            // changing while unmatched.
            if (track.State != STrackState.Tracked)
                KalmanFilterXYAH.ResetInactiveMotion(track.Mean);
            (track.Mean, track.Covariance) = kf.Predict(track.Mean, track.Covariance);
        }
    }

    /// <summary>
    /// 对当前track执行单次卡尔曼预测
    /// </summary>
    public void Predict(KalmanFilterXYAH kf)
    {
        if (_kf == null) _kf = kf;
        if (State != STrackState.Tracked)
            KalmanFilterXYAH.ResetInactiveMotion(Mean);
        (Mean, Covariance) = kf.Predict(Mean, Covariance);
    }

    /// <summary>
    /// 标记track为Lost状态(当前帧未被匹配，但未超时时)
    /// </summary>
    public void MarkLost()
    {
        State = STrackState.Lost;
        // EndFrame is the last frame this track was activated or matched, not the frame on which
        // it was marked lost.
        EndFrame = FrameId;
    }

    /// <summary>
    /// 标记track为Removed状态
    /// </summary>
    public void MarkRemoved()
    {
        State = STrackState.Removed;
        EndFrame = FrameId;
    }

    /// <summary>
    /// 返回当前track的预测边界框(x1, y1, x2, y2格式)
    /// </summary>
    public float[] GetPredictedBbox()
    {
        // Before Activate the mean is empty, so the raw detection box array itself is returned.
        if (Mean.Length < 4) return Bbox;
        return KalmanFilterXYAH.MeanToBbox(Mean);
    }

    /// <summary>
    /// 返回当前track用于外部输出的边界框
    /// </summary>
    public float[] GetOutputBbox()
    {
        if (Mean.Length < 4) return Bbox;
        return KalmanFilterXYAH.MeanToBbox(Mean);
    }
}
