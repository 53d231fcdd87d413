/*
 * Holds camera description models and a second capture path built on FlashCap. Camera_FlashCap
 * finds a device by exact name and picks the characteristic whose pixel format, width and height
 * all match. It opens that device with automatic transcoding and forwards each frame's bytes, with
 * the requested size, through FrameYUVCaptured. StartAsync stops and disposes any device it opened
 * before, and StopAsync does the same.
 */
using System.Diagnostics.CodeAnalysis;
using FlashCap;

namespace brivezo.video;

//摄像头信息
public class DeviceInfoModel
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// One capability entry per string key, each listing pixel formats and frame rates.
    /// </summary>
    public Dictionary<string, DeviceCapabilities> Capabilities { get; set; } =
        new Dictionary<string, DeviceCapabilities>();

    public ControlInfo BRIGHTNESSInfo { get; set; } = new ControlInfo();
    public ControlInfo CONTRASTInfo { get; set; } = new ControlInfo();
    public ControlInfo SATURATIONInfo { get; set; } = new ControlInfo();
    public ControlInfo SHARPNESSInfo { get; set; } = new ControlInfo();

    /// <summary>
    /// （1：普通摄像头）
    /// （2：红外摄像头）
    /// （3：远红外摄像头）
    /// （4：RGB）
    /// （5：DEPTH）
    /// （6：IR）
    /// (7：VIDEO)
    /// </summary>
    public int DeviceType { get; set; }
}

public class DeviceCapabilities
{
    /// <summary>
    /// Writes one indented line per non-empty list; with both lists empty it returns an empty
    /// string.
    /// </summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        if (PixelFormats.Count > 0)
        {
            sb.AppendLine($"  - 像素格式: {string.Join(", ", PixelFormats)}");
        }

        if (Fps.Count > 0)
        {
            sb.AppendLine($"  - 帧率 (fps): {string.Join(", ", Fps)}");
        }

        return sb.ToString();
    }

    public List<string> PixelFormats { get; set; } = new List<string>();

    public List<int> Fps { get; set; } = new List<int>();
}

public class ControlInfo
{
    public uint id;
    public uint type;
    public string name;
    public int minimum;
    public int maximum;
    public int step;
    public int default_value;
    public int value { get; set; }
    public uint flags;
    public uint[] reserved;
}

public class Camera_FlashCap
{
    private CaptureDevice? captureDevice;
    private int _width;
    private int _height;
    public CaptureDeviceDescriptor? Device { get; set; }
    public event Action<byte[], int, int>? FrameYUVCaptured;

    public Camera_FlashCap()
    {
    }

    /// <summary>
    /// Returns false if no device has exactly this name or no characteristic matches. pixformat
    /// must be a PixelFormats member name, since Enum.Parse converts it inside the filter.
    /// </summary>
    public async Task<bool> StartAsync(string cameraName, string pixformat, int width, int height)
    {
        _width = width;
        _height = height;
        var captureDevices = new CaptureDevices();
        var devices = captureDevices.GetDescriptors();
  
        var descriptor = devices.Where(x => x.Name.Equals(cameraName)).FirstOrDefault();
        if (descriptor == null)
        {
            return false;
        }

        Device = descriptor;
        var characteristics = descriptor.Characteristics.Where(x => x.PixelFormat.Equals(Enum.Parse(typeof(PixelFormats), pixformat)) &&
                                                                 x.Width.Equals(width) && x.Height.Equals(height)).FirstOrDefault();
        // The field is cleared before the old device is awaited, so the frame callback and other
        // callers stop seeing it during teardown.
        var tempCaptureDevice = captureDevice; // 保存引用
        if (tempCaptureDevice != null)
        {
            captureDevice = null; // 先清除引用，防止回调中使用
            await tempCaptureDevice.StopAsync();
            await tempCaptureDevice.DisposeAsync();
        }

        if (Device != null && characteristics != null)
        {
            captureDevice = await Device.OpenAsync(
                characteristics,
                TranscodeFormats.Auto,
                OnPixelBufferArrivedAsync);
        }

        // Also reached when no characteristic matched, in which case nothing was opened.
        if (captureDevice == null) return false;
        await captureDevice.StartAsync();
        return true;
    }

    public async Task StopAsync()
    {
        var tempCaptureDevice = captureDevice; // 保存引用
        if (tempCaptureDevice != null)
        {
            captureDevice = null; // 先清除引用，防止回调中使用
            await tempCaptureDevice.StopAsync();
            await tempCaptureDevice.DisposeAsync();
        }
    }

    /// <summary>
    /// CopyImage gives an array that outlives the buffer scope; the event reports the requested
    /// width and height, not values read from the buffer.
    /// </summary>
    private async void OnPixelBufferArrivedAsync(PixelBufferScope bufferScope)
    {
        byte[] yuvBytes = bufferScope.Buffer.CopyImage();
        FrameYUVCaptured?.Invoke(yuvBytes, _width, _height);
    }
}
