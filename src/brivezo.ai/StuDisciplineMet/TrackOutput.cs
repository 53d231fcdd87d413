namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// 跟踪器输出: 一个被跟踪的人脸 + 分配的稳定 ID
/// </summary>
public sealed class TrackOutput
{
    /// <summary>
    /// 跨帧一致的人员 ID
    /// </summary>
    public int Id { get; }

    /// <summary>检测框位置 [x1, y1, x2, y2]</summary>
    public float[] Bbox { get; }

    /// <summary>检测框中心点 (x, y), 由 Bbox 计算</summary>
    public (int X, int Y) Centroid { get; }

    /// <summary>检测置信度</summary>
    public float Conf { get; }

    /// <summary>类别ID (当前单类别固定为 0; 多类别检测预留)</summary>
    public int ClassId { get; }

    /// <summary>ByteTrack 内部 ID (调试/调优用)</summary>
    public int InternalId { get; }

    /// <summary>
    /// When no tracker id is passed, internalId defaults to -1 and classId defaults to 0.
    /// </summary>
    public TrackOutput(int id, float x1, float y1, float x2, float y2,
                       float conf, int classId = 0, int internalId = -1)
    {
        Id = id;
        Bbox = new float[] { x1, y1, x2, y2 };
        // The centroid is computed in float and then cast, which truncates toward zero: x1=10.4,
        // x2=13.9 gives 12.15, stored as 12.
        Centroid = ((int)((x1 + x2) / 2), (int)((y1 + y2) / 2));
        Conf = conf;
        ClassId = classId;
        InternalId = internalId;
    }

    /// <summary>BBox 面积(像素平方)</summary>
    public float Area => (Bbox[2] - Bbox[0]) * (Bbox[3] - Bbox[1]);
}
