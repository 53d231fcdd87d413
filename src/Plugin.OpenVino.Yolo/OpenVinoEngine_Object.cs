/*
 * Detects objects with a YOLO model through OpenVINO on the CPU. Init compiles the model once and
 * keeps one infer request. Predict letterboxes each bitmap into the square input, runs that
 * request and maps the boxes that pass the score threshold back to fractions of the source image.
 * PredictAsync and Predict_Result both go through Predict and share that request. Dispose frees
 * the native objects and nulls them, so predictions then report nothing, as before Init.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AIAbstractions;
using Sdcb.OpenVINO;
using SkiaSharp;

namespace Plugin.OpenVino.Yolo;

/// <summary>
/// YOLO26 物体检测引擎（OpenVINO 推理）
///
/// 输入 (1, 3, 640, 640) RGB 0~1，letterbox 灰色 114 填充；
/// 输出端到端结果 (1, 300, 6)：x1, y1, x2, y2, score, class（输入像素坐标）
/// </summary>
public class OpenVinoEngine_Object : IAIObjectEngine, IDisposable
{
    private const int InputSize = 640;
    private const float ScoreThreshold = 0.25f;

    public string EngineName => "OpenVinoEngine_Object";

    public HardwareCapability RequiredCapability => HardwareCapability.CPU;

    public event IAIObjectEngine.Result_CallBack? ResultCallBack;

    /// <summary>
    /// Set together by Init and cleared together by Dispose; a null _infer is what marks the engine
    /// as not ready.
    /// </summary>
    private OVCore? _core;
    private CompiledModel? _compiled;
    private InferRequest? _infer;

    public bool Init(string modelPath)
    {
        if (!File.Exists(modelPath))
        {
            Console.WriteLine($"[Yolo] 模型文件不存在: {modelPath}");
            return false;
        }

        try
        {
            _core = new OVCore();
            using var model = _core.ReadModel(modelPath);
            _compiled = _core.CompileModel(model, "CPU");
            _infer = _compiled.CreateInferRequest();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Yolo] 模型加载失败: {ex.Message}");
            // Frees what was created before the failure, so _infer stays null and Predict reports
            // no detection.
            Dispose();
            return false;
        }
    }

    public (bool isDetection, List<ObjectDetectionResult> services) Predict(PredictionRequest request)
    {
        var list = new List<ObjectDetectionResult>();
        if (_infer == null)
            return (false, list);

        var src = request.SKImg;
        // Fit the whole image into the square: e.g. 1280x720 gives scale = min(0.5, 0.889) = 0.5,
        // a 640x360 picture, padX 0 and padY (640 - 360) / 2 = 140.
        float scale = Math.Min((float)InputSize / src.Width, (float)InputSize / src.Height);
        int padX = (InputSize - (int)Math.Round(src.Width * scale)) / 2;
        int padY = (InputSize - (int)Math.Round(src.Height * scale)) / 2;

        using var inputTensor = Tensor.FromArray(Letterbox(src, scale, padX, padY), new Shape(1, 3, InputSize, InputSize));
        _infer.Inputs[0] = inputTensor;
        _infer.Run();
        using var output = _infer.Outputs[0];
        var rows = output.GetData<float>();

        for (int i = 0; i + 6 <= rows.Length; i += 6)
        {
            float score = rows[i + 4];
            if (score < ScoreThreshold) continue;

            // Undo the letterbox, then clamp to the image: with padY 140 and scale 0.5, a model y
            // of 200 becomes (200 - 140) / 0.5 = 120 source pixels.
            float x1 = Math.Clamp((rows[i] - padX) / scale, 0, src.Width);
            float y1 = Math.Clamp((rows[i + 1] - padY) / scale, 0, src.Height);
            float x2 = Math.Clamp((rows[i + 2] - padX) / scale, 0, src.Width);
            float y2 = Math.Clamp((rows[i + 3] - padY) / scale, 0, src.Height);
            list.Add(new ObjectDetectionResult
            {
                Label = ((int)rows[i + 5]).ToString(),
                Confidence = score,
                X = x1 / src.Width,
                Y = y1 / src.Height,
                Width = (x2 - x1) / src.Width,
                Height = (y2 - y1) / src.Height
            });
        }

        return (list.Count > 0, list);
    }

    // 等比缩放到 640x640（居中，灰色 114 填充），转为 RGB CHW 0~1
    private static float[] Letterbox(SKBitmap src, float scale, int padX, int padY)
    {
        using var canvasBitmap = new SKBitmap(InputSize, InputSize, SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(canvasBitmap))
        using (var image = SKImage.FromBitmap(src))
        {
            canvas.Clear(new SKColor(114, 114, 114));
            var dest = SKRect.Create(padX, padY, src.Width * scale, src.Height * scale);
            canvas.DrawImage(image, dest, new SKSamplingOptions(SKFilterMode.Linear));
        }

        var rgba = new byte[InputSize * InputSize * 4];
        Marshal.Copy(canvasBitmap.GetPixels(), rgba, 0, rgba.Length);
        int plane = InputSize * InputSize;
        var data = new float[plane * 3];
        // Splits interleaved RGBA into three planes, R then G then B, each 640x640, scaling 0..255
        // to 0..1 and dropping alpha.
        for (int i = 0; i < plane; i++)
        {
            data[i] = rgba[i * 4] / 255f;
            data[plane + i] = rgba[i * 4 + 1] / 255f;
            data[2 * plane + i] = rgba[i * 4 + 2] / 255f;
        }
        return data;
    }

    public async Task<(bool isDetection, List<ObjectDetectionResult> services)> PredictAsync(
        PredictionRequest request, CancellationToken cancellationToken = default)
    {
        // Runs the synchronous Predict on the thread pool; the token can only stop the task before
        // it starts, not an inference already running.
        var (isDetection, services) = await Task.Run(() => Predict(request), cancellationToken);
        return (isDetection, services ?? new List<ObjectDetectionResult>());
    }

    /// <summary>
    /// The argument is not consulted; the answer is whether OpenVINO's shared core lists a CPU
    /// device.
    /// </summary>
    public bool IsSuported(HardwareCapability capability)
    {
        foreach (var device in OVCore.Shared.AvailableDevices)
        {
            if (device == "CPU") return true;
        }
        return false;
    }

    public void Predict_Result(PredictionRequest request)
    {
        // Without a ready request no handler is invoked at all; handlers are not given an empty
        // list.
        if (_infer == null) return;
        ResultCallBack?.Invoke(Predict(request).services);
    }

    public void Dispose()
    {
        // Nulling the fields after release makes a second Dispose harmless and sends later
        // predictions down the not-ready path.
        _infer?.Dispose();
        _compiled?.Dispose();
        _core?.Dispose();
        _infer = null;
        _compiled = null;
        _core = null;
    }
}
