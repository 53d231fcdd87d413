/*
 * Plain record of one detection: a label, a confidence and a box given in fractions of the image
 * size.
 */
namespace PELBEZA.Avalonia.Controls;
// 数据类型模型
public class DetectionResult
{
    public string Label { get; set; } = "";
    public double Confidence { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
}
