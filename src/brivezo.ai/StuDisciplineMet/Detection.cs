namespace brivezo.ai.StuDisciplineMet;

/// <summary>
/// 单个人脸检测结果
/// </summary>
public sealed class Detection
{
    /// <summary>[x1, y1, x2, y2] 像素坐标</summary>
    public int[] Bbox { get; }

    /// <summary>置信度</summary>
    public float Conf { get; }

    /// <summary>(center_x, center_y) 检测框中心点</summary>
    public (int Cx, int Cy) Centroid { get; }

    public Detection(int x1, int y1, int x2, int y2, float conf)
    {
        Bbox = new[] { x1, y1, x2, y2 };
        Conf = conf;
        // Integer division truncates the centroid, e.g. x1=3, x2=8 gives Cx=5 rather than 5.5.
        Centroid = ((x1 + x2) / 2, (y1 + y2) / 2);
    }

    /// <summary>BBox 面积(像素平方)</summary>
    public int Area => (Bbox[2] - Bbox[0]) * (Bbox[3] - Bbox[1]);
}
