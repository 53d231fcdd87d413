// Stand-in for DirectShowLib (Windows only, not served here): declarations only, the members that
// brivezo.video.DsLib uses. It enumerates no devices: the device list is empty.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib;

public static class FilterCategory
{
    public static readonly Guid VideoInputDevice = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
}

public class DsDevice : IDisposable
{
    public string Name { get; }
    public IMoniker Mon { get; }

    public DsDevice(IMoniker mon, string name)
    {
        Mon = mon;
        Name = name;
    }

    public static DsDevice[] GetDevicesOfCat(Guid filterCategory) => Array.Empty<DsDevice>();

    public void Dispose()
    {
        if (Mon != null && Marshal.IsComObject(Mon)) Marshal.ReleaseComObject(Mon);
    }
}

[ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IBaseFilter
{
}

/// <summary>
/// Only three members are declared; DirectShowLib's enum also has Hue (2), Sharpness, Gamma,
/// WhiteBalance, Gain and others, numbered the same way.
/// </summary>
public enum VideoProcAmpProperty
{
    Brightness = 0,
    Contrast = 1,
    Saturation = 3
}

[Flags]
public enum VideoProcAmpFlags
{
    None = 0,
    Auto = 1,
    Manual = 2
}

[ComImport, Guid("C6E13360-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAMVideoProcAmp
{
    [PreserveSig]
    int GetRange(VideoProcAmpProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out VideoProcAmpFlags capsFlags);

    [PreserveSig]
    int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);

    [PreserveSig]
    int Get(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags flags);
}
