// Stand-in for FlashCap (not served here; these machines have no camera). Only the members that
// brivezo.video's DeviceEnumerator and Camera_FlashCap call: one V4L2-type stand-in camera with a few
// characteristics, whose started device hands generated frames (a moving gradient, YUYV bytes or a
// JPEG) of the chosen size and format to the callback until it is stopped.
using SkiaSharp;

namespace FlashCap;

public enum DeviceTypes
{
    DirectShow,
    VideoForWindows,
    V4L2
}

public enum PixelFormats
{
    Unknown,
    YUYV,
    MJPG
}

public enum TranscodeFormats
{
    Auto
}

public sealed class VideoCharacteristics
{
    public PixelFormats PixelFormat { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double FramesPerSecond { get; init; }
}

public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

public sealed class PixelBuffer
{
    private readonly byte[] _image;
    internal PixelBuffer(byte[] image) => _image = image;
    public byte[] CopyImage() => (byte[])_image.Clone();
}

public sealed class PixelBufferScope
{
    public PixelBuffer Buffer { get; }
    internal PixelBufferScope(PixelBuffer buffer) => Buffer = buffer;
}

public sealed class CaptureDevices
{
    private static readonly CaptureDeviceDescriptor StandIn = new("Stand-in Camera", "/dev/video0", DeviceTypes.V4L2, new[]
    {
        new VideoCharacteristics { PixelFormat = PixelFormats.YUYV, Width = 640, Height = 480, FramesPerSecond = 30 },
        new VideoCharacteristics { PixelFormat = PixelFormats.MJPG, Width = 640, Height = 480, FramesPerSecond = 30 },
        new VideoCharacteristics { PixelFormat = PixelFormats.MJPG, Width = 1280, Height = 720, FramesPerSecond = 30 },
        new VideoCharacteristics { PixelFormat = PixelFormats.YUYV, Width = 1280, Height = 720, FramesPerSecond = 10 },
    });

    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => new[] { StandIn };

    public IEnumerable<CaptureDeviceDescriptor> GetDescriptors() => EnumerateDescriptors();
}

public sealed class CaptureDeviceDescriptor
{
    public string Name { get; }
    public object Identity { get; }
    public DeviceTypes DeviceType { get; }
    public VideoCharacteristics[] Characteristics { get; }

    internal CaptureDeviceDescriptor(string name, object identity, DeviceTypes type, VideoCharacteristics[] characteristics)
    {
        Name = name;
        Identity = identity;
        DeviceType = type;
        Characteristics = characteristics;
    }

    /// <summary>
    /// The transcode argument is ignored, so frames arrive as raw YUYV bytes or JPEG; in FlashCap
    /// it decides whether frames are transcoded to RGB.
    /// </summary>
    public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, TranscodeFormats transcodeFormat,
        PixelBufferArrivedDelegate pixelBufferArrived) =>
        Task.FromResult(new CaptureDevice(characteristics, pixelBufferArrived));
}

public sealed class CaptureDevice : IAsyncDisposable
{
    private readonly VideoCharacteristics _characteristics;
    private readonly PixelBufferArrivedDelegate _arrived;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    internal CaptureDevice(VideoCharacteristics characteristics, PixelBufferArrivedDelegate arrived)
    {
        _characteristics = characteristics;
        _arrived = arrived;
    }

    public Task StartAsync()
    {
        if (_loop != null) return Task.CompletedTask;
        var cts = _cts = new CancellationTokenSource();
        _loop = Task.Run(async () =>
        {
            var interval = TimeSpan.FromSeconds(1 / _characteristics.FramesPerSecond);
            for (int frame = 0; !cts.IsCancellationRequested; frame++)
            {
                _arrived(new PixelBufferScope(new PixelBuffer(Generate(frame))));
                try { await Task.Delay(interval, cts.Token); } catch (OperationCanceledException) { }
            }
        });
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loop != null) await _loop;
        _loop = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private byte[] Generate(int frame)
    {
        int w = _characteristics.Width, h = _characteristics.Height;
        if (_characteristics.PixelFormat == PixelFormats.YUYV)
        {
            var yuyv = new byte[w * h * 2];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    yuyv[(y * w + x) * 2] = (byte)(x + y + frame * 4);
                    yuyv[(y * w + x) * 2 + 1] = 128;
                }
            return yuyv;
        }
        using var bitmap = new SKBitmap(w, h);
        using (var canvas = new SKCanvas(bitmap))
        using (var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(frame * 4 % w, 0), new SKPoint(w, h), new[] { SKColors.Black, SKColors.White }, SKShaderTileMode.Mirror) })
            canvas.DrawRect(0, 0, w, h, paint);
        using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
        return jpeg.ToArray();
    }
}
