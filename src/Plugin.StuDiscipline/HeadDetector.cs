/*
 * Finds heads in one BGR frame with an OpenVINO model on the CPU. Detect loads and compiles the
 * model on first use. It then letterboxes the frame into a square float tensor (uniform scale,
 * centred gray padding) and runs one inference. Postprocess drops low scores, sorts by confidence,
 * runs greedy NMS, applies the final confidence threshold and maps boxes back to frame pixels. The
 * scale and padding produced by Preprocess are exactly what Postprocess undoes, so the two must
 * change together. Warmup may be called first to pay the load and first-inference cost ahead of
 * time.
 */
using System;
using System.Collections.Generic;
using Sdcb.OpenVINO;

namespace Plugin.StuDiscipline;

/// <summary>
/// 人头检测器（OpenVINO推理 + DamoYOLO后处理）
/// 
/// 使用 Sdcb.OpenVINO 直接加载 damoyolo_head_ov.xml 模型。
/// 模型：头部检测（DamoYOLO），输入 (1, 3, 480, 480)，
/// 输出 cls_scores (1, N, 1) + bbox_preds (1, N, 4)
/// </summary>
public sealed class HeadDetector : IDisposable
{
    /// <summary>
    /// _inputSize is used for both tensor height and width, so the network input is always square.
    /// </summary>
    private readonly string _modelXml;
    private readonly float _confThreshold;
    private readonly int _inputSize;

    /// <summary>
    /// Created together by EnsureInitialized; _infer being non-null is the only check that loading
    /// has happened.
    /// </summary>
    private CompiledModel? _compiled;
    private InferRequest? _infer;
    private OVCore? _core;
    private bool _disposed;

    public HeadDetector(
        string? modelXml = null,
        float? confThreshold = null,
        int? inputSize = null)
    {
        // Any argument left null falls back to the matching Config value.
        _modelXml = modelXml ?? Config.ModelXmlPath;
        _confThreshold = confThreshold ?? Config.HeadConfThreshold;
        _inputSize = inputSize ?? Config.InputSize;
    }

    private void EnsureInitialized()
    {
        if (_infer != null) return;  // already done

        _core = new OVCore();
        // The parsed model is only needed for compiling, so it is disposed when this method ends
        // while the compiled model and request stay in fields.
        using var model = _core.ReadModel(_modelXml);
        _compiled = _core.CompileModel(model, "CPU");
        _infer = _compiled.CreateInferRequest();
    }

    /// <summary>
    /// Pre-heat inference immediately to avoid first-frame delay during playback.
    /// </summary>
    public void Warmup()
    {
        EnsureInitialized();

        // Warm-up run with dummy data
        var shape = new Shape(1, 3, _inputSize, _inputSize);
        var dummyData = new float[3 * _inputSize * _inputSize];
        // 114 is the same gray Preprocess uses for padding, so warmup input looks like a fully
        // padded frame.
        Array.Fill(dummyData, 114f);
        using var warmupTensor = Tensor.FromArray(dummyData, shape);
        // One full inference whose outputs are ignored.
        _infer!.Inputs[0] = warmupTensor;
        _infer.Run();
    }

    /// <summary>
    /// 对单帧 (BGR byte[]) 进行人头检测，返回检测结果列表
    /// </summary>
    public List<Models.Detection> Detect(byte[] bgrData, int width, int height, int stride)
    {
        EnsureInitialized();

        // 1. 前处理 (对原始宽高做等比缩放 + 居中 padding)
        var preprocessed = Preprocess(bgrData, width, height, stride, out var scale, out var padLeft, out var padTop);

        // 2. 构造输入 tensor
        var inputShape = new Shape(1, 3, _inputSize, _inputSize);
        // The array is already planar, channel by channel, matching shape (1, 3, size, size).
        using var inputTensor = Tensor.FromArray<float>(preprocessed, inputShape);
        _infer!.Inputs[0] = inputTensor;

        // 3. 推理
        _infer.Run();

        // 4. 后处理
        using var clsScoresTensor = _infer.Outputs[0];
        // Output 0 is read as one score per anchor and output 1 as four box values per anchor.
        using var bboxPredsTensor = _infer.Outputs[1];

        // Postprocess reads these spans before the using declarations dispose the tensors at the
        // end of this method.
        var clsScores = clsScoresTensor.GetData<float>();
        var bboxPreds = bboxPredsTensor.GetData<float>();

        return Postprocess(clsScores, bboxPreds, scale, padLeft, padTop, width, height);
    }

    // ------------------------------------------------------------------
    // 前处理
    // ------------------------------------------------------------------

    private float[] Preprocess(
        byte[] bgrData, int w0, int h0, int stride,
        out float scale, out int padLeft, out int padTop)
    {
        int inputH = _inputSize;
        int inputW = _inputSize;

        // 计算缩放比例 (mmdetection 风格: scale = min(inputH/h0, inputW/w0))
        var sx = (float)inputW / Math.Max(h0, w0);
        scale = sx;

        int resizedW = (int)(w0 * sx);
        int resizedH = (int)(h0 * sx);

        int padWidth = inputW - resizedW;
        int padHeight = inputH - resizedH;

        // mmdetection 的 ImageToTensor 使用 center padding（左右上下各一半）
        padLeft = padWidth / 2;
        padTop = padHeight / 2;

        // 从带 stride 的原始数据中提取连续像素
        var rawData = bgrData;
        // Rows with trailing bytes are copied into a packed buffer of w0*3 bytes per row so the
        // indexing below can ignore stride.
        if (stride != w0 * 3)
        {
            rawData = new byte[w0 * h0 * 3];
            for (int y = 0; y < h0; y++)
            {
                Buffer.BlockCopy(bgrData, y * stride, rawData, y * w0 * 3, w0 * 3);
            }
        }

        // 双线性插值缩放 (半像素中心对齐)
        double scaleXRatio = (double)w0 / resizedW;
        double scaleYRatio = (double)h0 / resizedH;

        int inputPlaneSize = inputH * inputW;
        var arr = new float[inputH * inputW * 3];

        // Every cell starts at 114 so the area outside the resized image stays gray.
        for (int i = 0; i < inputH * inputW * 3; i++)
            arr[i] = 114f; // gray padding

        for (int dy = 0; dy < resizedH; dy++)
        {
            // Half-pixel centre mapping: with a ratio of 4, output row 0 samples source row 1.5,
            // blending rows 1 and 2 equally.
            double srcY = (dy + 0.5) * scaleYRatio - 0.5;
            int srcY0 = (int)Math.Floor(srcY);
            double wy = srcY - srcY0;

            // Edge clamps keep both sample rows inside the image. Above the top, the first row is
            // used alone. Past the bottom, wy = 1 gives row h0 - 1 all the weight.
            if (srcY0 < 0) { srcY0 = 0; wy = 0; }
            else if (srcY0 >= h0 - 1) { srcY0 = h0 - 2; wy = 1; }
            int srcY1 = srcY0 + 1;

            for (int dx = 0; dx < resizedW; dx++)
            {
                double srcX = (dx + 0.5) * scaleXRatio - 0.5;
                int srcX0 = (int)Math.Floor(srcX);
                double wx = srcX - srcX0;

                if (srcX0 < 0) { srcX0 = 0; wx = 0; }
                else if (srcX0 >= w0 - 1) { srcX0 = w0 - 2; wx = 1; }
                int srcX1 = srcX0 + 1;

                // Offsets of the four neighbours in the packed interleaved buffer, three bytes per
                // pixel.
                int idx00 = (srcY0 * w0 + srcX0) * 3;
                int idx01 = (srcY0 * w0 + srcX1) * 3;
                int idx10 = (srcY1 * w0 + srcX0) * 3;
                int idx11 = (srcY1 * w0 + srcX1) * 3;

                double w00 = (1 - wx) * (1 - wy);
                double w01 = wx * (1 - wy);
                double w10 = (1 - wx) * wy;
                double w11 = wx * wy;

                int outY = padTop + dy;
                int outX = padLeft + dx;

                for (int c = 0; c < 3; c++)
                {
                    // Weighted sum, rounded half up and kept in 0-255. Values are not normalised
                    // and the channels stay in B, G, R order.
                    int px = (int)Math.Floor(
                        rawData[idx00 + c] * w00 +
                        rawData[idx01 + c] * w01 +
                        rawData[idx10 + c] * w10 +
                        rawData[idx11 + c] * w11 + 0.5);
                    if (px < 0) px = 0;
                    else if (px > 255) px = 255;
                    // Planar layout: channel c fills its own inputSize*inputSize block, shifted by
                    // the padding offsets.
                    arr[c * inputPlaneSize + outY * inputW + outX] = px;
                }
            }
        }

        return arr;
    }

    // ------------------------------------------------------------------
    // 后处理
    // ------------------------------------------------------------------

    private List<Models.Detection> Postprocess(
        System.Span<float> clsScores,
        System.Span<float> bboxPreds,
        float scale, int padLeft, int padTop,
        int w0, int h0)
    {
        // One score per anchor; bboxPreds holds four corner values per anchor in the padded
        // input's pixel space.
        int numAnchors = clsScores.Length;

        // 过滤低分候选
        var cand = new List<(int Idx, float Conf, float X1, float Y1, float X2, float Y2)>();
        for (int i = 0; i < numAnchors; i++)
        {
            float conf = clsScores[i];
            // A loose pre-NMS cut shrinks the candidate list; the stricter _confThreshold is
            // applied only after NMS.
            if (conf <= Config.PreNmsConf) continue;

            cand.Add((i, conf,
                bboxPreds[i * 4 + 0], bboxPreds[i * 4 + 1],
                bboxPreds[i * 4 + 2], bboxPreds[i * 4 + 3]));
        }

        if (cand.Count == 0)
            return new List<Models.Detection>();

        // 按置信度降序排序
        cand.Sort((a, b) => b.Conf.CompareTo(a.Conf));

        // NMS
        var keep = Nms(cand, iouThreshold: Config.NmsThreshold);

        var dets = new List<Models.Detection>();
        foreach (int k in keep)
        {
            var c = cand[k];
            // k indexes the sorted cand list. Candidates between PreNmsConf and _confThreshold are
            // dropped here, after they have already suppressed overlapping boxes.
            if (c.Conf < _confThreshold) continue;

            // 变换回原始图像坐标 (padLeft/padTop 是整数值, 无小数部分, 可直接减去)
            float x1 = c.X1 - padLeft;
            float y1 = c.Y1 - padTop;
            float x2 = c.X2 - padLeft;
            float y2 = c.Y2 - padTop;

            // 无缩放则跳过除法
            if (Math.Abs(scale - 1.0f) > 1e-6f)
            {
                x1 /= scale;
                y1 /= scale;
                x2 /= scale;
                y2 /= scale;
            }

            // clip 到原始图像范围，确保边框不超出画布
            x1 = Math.Clamp(x1, 0f, (float)(w0 - 1));
            y1 = Math.Clamp(y1, 0f, (float)(h0 - 1));
            x2 = Math.Clamp(x2, 0f, (float)(w0 - 1));
            y2 = Math.Clamp(y2, 0f, (float)(h0 - 1));

            // The int cast truncates toward zero.
            dets.Add(new Models.Detection((int)x1, (int)y1, (int)x2, (int)y2, c.Conf));
        }

        return dets;
    }

    private static List<int> Nms(
        List<(int Idx, float Conf, float X1, float Y1, float X2, float Y2)> boxes,
        float iouThreshold)
    {
        int n = boxes.Count;
        var areas = new float[n];
        for (int i = 0; i < n; i++)
            areas[i] = (boxes[i].X2 - boxes[i].X1) * (boxes[i].Y2 - boxes[i].Y1);

        var keep = new List<int>();
        var suppressed = new bool[n];

        // Greedy pass: each box not yet suppressed is kept and marks every later box whose IoU
        // with it exceeds the threshold.
        for (int i = 0; i < n; i++)
        {
            if (suppressed[i]) continue;
            keep.Add(i);
            for (int j = i + 1; j < n; j++)
            {
                if (suppressed[j]) continue;

                float xx1 = Math.Max(boxes[i].X1, boxes[j].X1);
                float yy1 = Math.Max(boxes[i].Y1, boxes[j].Y1);
                float xx2 = Math.Min(boxes[i].X2, boxes[j].X2);
                float yy2 = Math.Min(boxes[i].Y2, boxes[j].Y2);

                float inter = Math.Max(0f, xx2 - xx1) * Math.Max(0f, yy2 - yy1);
                // The 1e-7 term avoids dividing by zero when both boxes have zero area.
                float iou = inter / (areas[i] + areas[j] - inter + 1e-7f);
                if (iou > iouThreshold)
                    suppressed[j] = true;
            }
        }

        return keep;
    }

    public void Dispose()
    {
        // Repeat calls do nothing; native objects are released in reverse order of creation.
        if (_disposed) return;
        _disposed = true;
        _infer?.Dispose();
        _compiled?.Dispose();
        _core?.Dispose();
    }
}
