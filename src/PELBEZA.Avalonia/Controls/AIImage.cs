/*
 * Draws detection boxes with labels over its own area, plus an optional update-rate readout, from
 * a smoothed copy of the latest results that it keeps between frames. Each new DetectionResults
 * value runs the changed handler. The handler blends the new boxes into _smoothed, counts the
 * update for the rate figure, and asks for a redraw at most about once per 33 ms, with a one-shot
 * timer that catches up on skipped updates. Render reads only _smoothed, so a box survives updates
 * in which the detector briefly loses its target. Box coordinates are fractions of the control's
 * size and are scaled by Bounds at draw time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace PELBEZA.Avalonia.Controls;

public class AIImage : Control
{
    public List<DetectionResult>? DetectionResults
    {
        get => GetValue(DetectionResultsProperty);
        set => SetValue(DetectionResultsProperty, value);
    }

    // 平滑系数 0.0~1.0，值越大越平滑（但延迟更高）
    public double SmoothingFactor
    {
        get => GetValue(SmoothingFactorProperty);
        set => SetValue(SmoothingFactorProperty, value);
    }

    // 连续 N 帧找不到新的匹配时才移除旧框（防止暂时消失）
    public int MaxMissingFrames
    {
        get => GetValue(MaxMissingFramesProperty);
        set => SetValue(MaxMissingFramesProperty, value);
    }

    // 是否在画面右上角显示当前刷新率（FPS）
    public bool ShowFps
    {
        get => GetValue(ShowFpsProperty);
        set => SetValue(ShowFpsProperty, value);
    }

    /// <summary>
    /// Tracked boxes carried from one update to the next. When smoothing is off the list is rebuilt
    /// from scratch; otherwise entries are updated in place, new targets are appended and stale
    /// entries are trimmed.
    /// </summary>
    private List<SmoothedDetection> _smoothed = [];
    // 内部轻量保存平滑后的坐标
    private class SmoothedDetection
    {
        public string Label { get; set; }
        public double Confidence { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Matched is reset at the start of each update and set when a new detection claims this
        /// entry, so one entry absorbs at most one detection per update. MissingFrames counts
        /// consecutive updates in which nothing claimed it.
        /// </summary>
        public bool Matched { get; set; }
        public int MissingFrames { get; set; }

        public SmoothedDetection(DetectionResult r)
        {
            Label = r.Label;
            Confidence = r.Confidence;
            X = r.X;
            Y = r.Y;
            Width = r.Width;
            Height = r.Height;
        }
    }

    // FPS 计算
    private readonly Stopwatch _fpsStopwatch = Stopwatch.StartNew();
    /// <summary>
    /// Counts DetectionResults updates, not Render calls, so the figure shown is the rate at which
    /// results arrive.
    /// </summary>
    private int _fpsFrameCount;
    private double _currentFps;
    private string? _lastFpsText;
    private FormattedText? _cachedFpsFormatted;

    // 渲染节流：ThrottledRedraw
    private long _lastRenderTimestamp;
    private const double MinRenderIntervalMs = 33; // ≈30 FPS 上限
    /// <summary>
    /// Set while a catch-up timer is scheduled, so updates inside the same window queue no extra
    /// timers; they only change _smoothed, and the timer's redraw then shows the latest state.
    /// </summary>
    private bool _redrawPending;

    // 绘制样式（静态复用，避免每帧创建 Pen/Brush）
    private static readonly Pen BoxPen = new(Brushes.Blue, 2);
    private static readonly SolidColorBrush LabelBackground = new(Colors.Blue);
    private static readonly IBrush LabelForeground = Brushes.White;
    private static readonly Typeface LabelTypeface = new("Arial");

    // FPS 绘制样式
    private static readonly SolidColorBrush FpsBackground = new(Color.FromArgb(180, 0, 0, 0));
    private static readonly IBrush FpsForeground = Brushes.LimeGreen;
    private static readonly Typeface FpsTypeface = new("Arial");
    private const double FpsFontSize = 14;

    // AVALONIA PROPERTY 定义
    public static readonly StyledProperty<List<DetectionResult>?> DetectionResultsProperty =
        AvaloniaProperty.Register<AIImage, List<DetectionResult>?>(
            nameof(DetectionResults));

    public static readonly StyledProperty<double> SmoothingFactorProperty =
        AvaloniaProperty.Register<AIImage, double>(nameof(SmoothingFactor), 0.35);

    public static readonly StyledProperty<int> MaxMissingFramesProperty =
        AvaloniaProperty.Register<AIImage, int>(nameof(MaxMissingFrames), 5);

    public static readonly StyledProperty<bool> ShowFpsProperty =
        AvaloniaProperty.Register<AIImage, bool>(nameof(ShowFps), true);

    static AIImage()
    {
        DetectionResultsProperty.Changed.AddClassHandler<AIImage>(OnDetectionResultsChanged);
    }

    public AIImage()
    {
        UseLayoutRounding = true;
        // Clipping stops boxes that extend past the 0..1 range from drawing outside the control.
        ClipToBounds = true;
    }

    // ─── 数据接收 + 平滑 ──────────────────────

    private static void OnDetectionResultsChanged(AIImage sender, AvaloniaPropertyChangedEventArgs e)
    {
        var newResults = e.NewValue as List<DetectionResult>;
        sender.ApplySmoothing(newResults ?? []);
        sender.TickFps();

        // 节流：距离上次 Render 超过阈值才请求重绘
        var now = Stopwatch.GetTimestamp();
        // Ticks are converted to milliseconds. Because _lastRenderTimestamp starts at 0, the first
        // update always redraws at once.
        var elapsed = (now - sender._lastRenderTimestamp) * 1000.0 / Stopwatch.Frequency;
        if (elapsed >= MinRenderIntervalMs)
        {
            sender._lastRenderTimestamp = now;
            sender.InvalidateVisual();
        }
        else if (!sender._redrawPending)
        {
            // 节流期内的更新：到期后补一次重绘，保证最后一次结果会被画出
            sender._redrawPending = true;
            // Example: a redraw 10 ms ago gives a 23 ms timer, so the newest results are drawn no
            // later than 33 ms after the previous redraw.
            DispatcherTimer.RunOnce(() =>
            {
                sender._redrawPending = false;
                sender._lastRenderTimestamp = Stopwatch.GetTimestamp();
                sender.InvalidateVisual();
            }, TimeSpan.FromMilliseconds(MinRenderIntervalMs - elapsed));
        }
    }

    // 每隔 ~500ms 更新一次 FPS 显示（避免每帧 CPU 开销）
    private void TickFps()
    {
        _fpsFrameCount++;
        var elapsed = _fpsStopwatch.Elapsed.TotalSeconds;
        if (elapsed >= 0.5)
        {
            // Example: 12 updates over 0.52 s gives 23.1. The count and the stopwatch then
            // restart, so each figure covers one window of at least half a second.
            _currentFps = _fpsFrameCount / elapsed;
            _fpsFrameCount = 0;
            _fpsStopwatch.Restart();
        }
    }

    // ─── 坐标平滑（指数移动平均）──────────────

    private void ApplySmoothing(List<DetectionResult> newResults)
    {
        var alpha = SmoothingFactor; // 0=完全新位置, 1=完全保持旧位置
        // Clamping keeps both blend weights between 0 and 1 whatever value is bound.
        alpha = Math.Clamp(alpha, 0.0, 1.0);

        // 如果平滑系数为 0，直接替换（无延迟，无抖动，但也不平滑）
        if (alpha <= 0.0)
        {
            // With no smoothing the list is replaced wholesale, which bypasses miss counting: a
            // box disappears on the first update that lacks it.
            _smoothed = newResults.Select(r => new SmoothedDetection(r)).ToList();
            return;
        }

        // 先把所有旧检测项标记为未匹配
        foreach (var s in _smoothed)
            s.Matched = false;

        // 匹配新检测 → 平滑更新
        foreach (var newDet in newResults)
        {
            // Matching is greedy in the order of newResults. An earlier detection takes its best
            // entry first, and later ones only see the entries that remain.
            var matched = FindBestMatch(newDet);
            if (matched is not null)
            {
                // EMA: smoothed = alpha * old + (1 - alpha) * new
                matched.X = matched.X * alpha + newDet.X * (1 - alpha);
                matched.Y = matched.Y * alpha + newDet.Y * (1 - alpha);
                matched.Width = matched.Width * alpha + newDet.Width * (1 - alpha);
                matched.Height = matched.Height * alpha + newDet.Height * (1 - alpha);
                matched.Confidence = matched.Confidence * alpha + newDet.Confidence * (1 - alpha);
                matched.Matched = true;
                matched.MissingFrames = 0;
            }
            else
            {
                // 新目标：直接添加
                var s = new SmoothedDetection(newDet) { Matched = true };
                _smoothed.Add(s);
            }
        }

        // 未匹配到的旧目标：先显示，累计丢失计数
        foreach (var s in _smoothed)
        {
            if (s.Matched) continue;
            s.MissingFrames++;
        }

        // 连续丢失太多帧才真正移除（防止检测器暂时抖动）
        _smoothed.RemoveAll(s => s.MissingFrames > MaxMissingFrames);
    }

    /// <summary>
    /// Returns the unclaimed entry with the same label and the highest overlap, or null when no
    /// entry reaches 0.3.
    /// </summary>
    private SmoothedDetection? FindBestMatch(DetectionResult newResult)
    {
        SmoothedDetection? best = null;
        double bestIou = 0;

        foreach (var s in _smoothed)
        {
            if (s.Matched) continue; // 已匹配的跳过
            if (s.Label != newResult.Label) continue; // Label 不同不算同一目标

            var iou = ComputeIoU(s, newResult);
            if (iou > bestIou)
            {
                bestIou = iou;
                best = s;
            }
        }

        // IoU 阈值：只有重叠超过 30% 才算同一个目标
        return bestIou >= 0.3f ? best : null;
    }

    private static double ComputeIoU(SmoothedDetection a, DetectionResult b)
    {
        // 交集
        var interX1 = Math.Max(a.X, b.X);
        var interY1 = Math.Max(a.Y, b.Y);
        var interX2 = Math.Min(a.X + a.Width, b.X + b.Width);
        var interY2 = Math.Min(a.Y + a.Height, b.Y + b.Height);

        var interW = Math.Max(0, interX2 - interX1);
        var interH = Math.Max(0, interY2 - interY1);
        var interArea = interW * interH;

        // 并集
        var areaA = (a.X + a.Width - a.X) * (a.Y + a.Height - a.Y);
        var areaB = (b.X + b.Width - b.X) * (b.Y + b.Height - b.Y);
        var unionArea = areaA + areaB - interArea;

        // A zero union comes only from zero-size boxes and would otherwise be used as a divisor.
        if (unionArea <= 0) return 0;
        return interArea / unionArea;
    }

    // ─── 绘制 ────────────────────────────────

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        foreach (var result in _smoothed)
        {
            DrawDetectionBox(context, result);
        }

        if (ShowFps)
        {
            DrawFps(context);
        }
    }

    // 绘制右上角 FPS 数值（带半透明背景）
    private void DrawFps(DrawingContext context)
    {
        var viewWidth = Bounds.Width;
        var viewHeight = Bounds.Height;
        if (viewWidth <= 0 || viewHeight <= 0) return;

        var fpsText = $"{_currentFps:F1} FPS";

        // 仅在文本变化时重新构建 FormattedText
        if (_lastFpsText != fpsText)
        {
            _lastFpsText = fpsText;
            _cachedFpsFormatted = new FormattedText(
                fpsText,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                FpsTypeface, // 复用缓存的 Typeface
                FpsFontSize,
                FpsForeground);
        }

        const double padding = 6;
        // The null-forgiving operator holds because _lastFpsText starts null, so the first call
        // always builds the cached text.
        var textWidth = _cachedFpsFormatted!.Width;
        var textHeight = _cachedFpsFormatted.Height;

        // 背景矩形
        var bgRect = new Rect(viewWidth - textWidth - padding * 2, padding, textWidth + padding * 2, textHeight + padding);
        context.DrawRectangle(FpsBackground, null, bgRect);

        // 文字
        context.DrawText(_cachedFpsFormatted, new Point(viewWidth - textWidth - padding, padding));
    }

    private void DrawDetectionBox(DrawingContext context, SmoothedDetection result)
    {
        var viewWidth = Bounds.Width;
        var viewHeight = Bounds.Height;
        if (viewWidth <= 0 || viewHeight <= 0) return;

        // Fractions are scaled to the current size and rounded to whole pixels; for example, X
        // 0.25 in a 640-wide control lands at 160.
        var normalizedRect = new Rect(
            Math.Round(result.X * viewWidth),
            Math.Round(result.Y * viewHeight),
            Math.Round(result.Width * viewWidth),
            Math.Round(result.Height * viewHeight));

        // 复用静态 Pen
        context.DrawRectangle(null, BoxPen, normalizedRect);

        // Confidence is shown as a whole percentage in the current culture's format, so 0.873
        // shows as 87 percent.
        var labelText = new FormattedText(
            $"{result.Label} ({result.Confidence:P0})",
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            LabelTypeface,
            12,
            LabelForeground);

        const double padding = 2;
        // The label sits just above the box. If that would cross the top edge, it moves inside the
        // box, just below its top edge.
        var labelPoint = new Point(normalizedRect.X, normalizedRect.Y - labelText.Height - padding);
        if (labelPoint.Y < 0)
        {
            labelPoint = new Point(normalizedRect.X, normalizedRect.Y + padding);
        }

        // 限制标签在视图内
        var maxX = viewWidth - labelText.Width;
        var maxY = viewHeight - labelText.Height;
        // Math.Max(0, …) keeps the clamp range valid when the label is wider or taller than the
        // control, pinning it to 0.
        labelPoint = new Point(
            Math.Clamp(labelPoint.X, 0, Math.Max(0, maxX)),
            Math.Clamp(labelPoint.Y, 0, Math.Max(0, maxY)));

        context.DrawRectangle(LabelBackground, null, new Rect(labelPoint, new Size(labelText.Width, labelText.Height)));
        context.DrawText(labelText, labelPoint);
    }

}
