/*
 * Finds DirectShow and V4L2 cameras through FlashCap and groups each device's modes of at least 20
 * fps under a "WxH" key in DeviceInfoModel.Capabilities, using FFmpeg pixel format names.
 * GetSupportResolution and GetResoltuionById run the same enumeration again for one camera and
 * pick a mode for a numeric resolution id. ProbeDeviceCapabilities fills the same Capabilities
 * dictionary in another way. On Windows it runs ffmpeg with -list_options and parses its stderr
 * with a regex. On Linux it hands the device to v4l2.ProbeV4l2Capabilities. GetInputFormatName
 * gives the FFmpeg input format name for the current OS.
 */
using System.Runtime.InteropServices;
using System.Text;
using brivezo.utils;
using FFmpeg.AutoGen;
using FlashCap;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace brivezo.video
{
    public static class DeviceEnumerator
    {
        public static string DefaultPixe { get; set; } = "mjpeg";

        /// <summary>
        /// COM initialization entry point, called from GetInputFormatName on Windows; its return
        /// code is ignored there.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(nint pvReserved, int dwCoInit);

        /// <summary>
        /// Builds one DeviceInfoModel for each DirectShow or V4L2 descriptor that reports at least
        /// one characteristic. The bool is true on every return, and the list is empty when no
        /// descriptor qualifies.
        /// </summary>
        public static (bool, List<DeviceInfoModel>) EnumerateVideoDevices(bool allcamera = false)
        {
            List<DeviceInfoModel> deviceInfos = new List<DeviceInfoModel>();
            var captureDevices = new CaptureDevices();
            var devices = captureDevices.EnumerateDescriptors()
            .Where(x => (x.DeviceType == DeviceTypes.DirectShow || x.DeviceType == DeviceTypes.V4L2)
            && x.Characteristics.Length > 0);
            foreach (var item in devices)
            {

                DeviceInfoModel deviceInfo = new DeviceInfoModel
                {
                    Name = item.Name
                };
                Console.WriteLine(item.Identity.ToString());
                // On Linux the identity string replaces the name; GetSupportResolution matches
                // Linux cameras by identity, so a name from here works as its cameraName.
                if (OperatingSystem.IsLinux()) deviceInfo.Name = item.Identity.ToString();
                foreach (var video in item.Characteristics)
                {
                    // Modes under 20 fps are dropped, so a camera offering 640x480 only at 15 fps
                    // gets no 640x480 entry.
                    if (video.FramesPerSecond >= 20)
                    {
                        var key = $"{video.Width}x{video.Height}";
                        LogHelper.LogInfo($"Suport params:{video.PixelFormat.ToString()},Size:{key},FPS:{video.FramesPerSecond}");
                        // Known four-character names map to FFmpeg pixel format names, and any
                        // other name falls through lowercased, so a format printed as "Unknown"
                        // becomes "unknown" and is skipped below.
                        var value = video.PixelFormat.ToString() switch
                        {
                            "YUYV" => "yuyv422",
                            "UYVY" => "uyvy422",
                            "YU12" => "yuv420p",
                            "NV12" => "nv12",
                            "NV21" => "nv21",
                            "MJPG" => "mjpeg",
                            "JPEG" => "mjpeg",
                            "H264" => "h264",
                            "BGR3" => "bgr24",
                            "RGB3" => "rgb24",
                            "GREY" => "gray8",
                            _ => video.PixelFormat.ToString().ToLowerInvariant()
                        };
                        if (value == "unknown") continue;

                        // PixelFormats and Fps grow together, one element per mode, duplicates
                        // kept. For example, MJPG at 30 and YUYV at 30 for 640x480 give [mjpeg,
                        // yuyv422] and [30, 30].
                        if (deviceInfo.Capabilities.ContainsKey(key))
                        {
                            deviceInfo.Capabilities[key].PixelFormats.Add(value);
                            // Casting through double to int truncates a fractional rate, so 29.97
                            // becomes 29.
                            deviceInfo.Capabilities[key].Fps.Add((int)(double)video.FramesPerSecond);
                        }
                        else
                        {
                            deviceInfo.Capabilities.Add(key, new DeviceCapabilities
                            {
                                PixelFormats = new List<string> { value },
                                Fps = new List<int> { (int)(double)video.FramesPerSecond }
                            });
                        }

                    }
                }
                deviceInfos.Add(deviceInfo);
            }

            return (true, deviceInfos);
        }

        /// <summary>
        /// Returns distinct (width, height, format) triples of the modes of at least 20 fps. The
        /// device must match cameraName exactly, by identity on Linux and by name elsewhere. When
        /// no device matches, the list is empty. Unlike EnumerateVideoDevices, an "unknown" format
        /// is kept here.
        /// </summary>
        public static List<(int width, int height, string pixelFormat)> GetSupportResolution(string cameraName)
        {
            var captureDevices = new CaptureDevices();

            var devices = captureDevices.EnumerateDescriptors().Where(x =>
                (x.DeviceType == DeviceTypes.DirectShow || x.DeviceType == DeviceTypes.V4L2)
                && (x.Characteristics.Length > 0 && (OperatingSystem.IsLinux() ? x.Identity.ToString().Equals(cameraName) : x.Name.Equals(cameraName))));
            List<(int width, int height, string pixelFormat)> res = new List<(int width, int height, string pixelFormat)>();
            foreach (var item in devices)
            {
                foreach (var video in item.Characteristics)
                {
                    if (video.FramesPerSecond >= 20)
                    {
                        var value = video.PixelFormat.ToString() switch
                        {
                            "YUYV" => "yuyv422",
                            "UYVY" => "uyvy422",
                            "YU12" => "yuv420p",
                            "NV12" => "nv12",
                            "NV21" => "nv21",
                            "MJPG" => "mjpeg",
                            "JPEG" => "mjpeg",
                            "H264" => "h264",
                            "BGR3" => "bgr24",
                            "RGB3" => "rgb24",
                            "GREY" => "gray8",
                            _ => video.PixelFormat.ToString().ToLowerInvariant()
                        };
                        // Tuples compare by value, so a size and format offered at several frame
                        // rates is listed once.
                        if (!res.Contains((video.Width, video.Height, value)))
                        {
                            res.Add((video.Width, video.Height, value));
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Ids 0 and 1 both mean 640x480, and 2, 4, 8, 16 and 32 step up to 3840x2160. An unlisted
        /// id, or a size the camera lacks, returns (0, 0, null). For example, id 4 with (1280, 720,
        /// mjpeg) and (1280, 720, yuyv422) returns the yuyv422 entry.
        /// </summary>
        public static (int width, int height, string pixelFormat) GetResoltuionById(string cameraName, int id)
        {
            int targetWidth, targetHeight;
            // Devices are enumerated before the id is checked, so an unlisted id still pays for a
            // full enumeration.
            var resolutions = GetSupportResolution(cameraName);

            switch (id)
            {
                case 0:
                    targetWidth = 640;
                    targetHeight = 480;
                    break;
                case 1:
                    targetWidth = 640;
                    targetHeight = 480;
                    break;
                case 2:
                    targetWidth = 800;
                    targetHeight = 600;
                    break;
                case 4:
                    targetWidth = 1280;
                    targetHeight = 720;
                    break;
                case 8:
                    targetWidth = 1920;
                    targetHeight = 1080;
                    break;
                case 16:
                    targetWidth = 2560;
                    targetHeight = 1440;
                    break;
                case 32:
                    targetWidth = 3840;
                    targetHeight = 2160;
                    break;
                default:
                    return default;
            }

            var filteredItems = resolutions.Where(x => x.width == targetWidth && x.height == targetHeight).ToList();

            if (!filteredItems.Any()) return default;

            var item = filteredItems.FirstOrDefault(x => x.pixelFormat == "yuyv422");

            // FirstOrDefault yields (0, 0, null) when no yuyv422 entry exists, so a result that
            // differs from that means one was found; otherwise the first entry in enumeration
            // order is used.
            if (item != default((int width, int height, string pixelFormat))) return item;
            return filteredItems.First();
        }
        #region 判断播放器的类型
        /// <summary>
        /// Throws PlatformNotSupportedException on any OS other than Windows, macOS or Linux. On
        /// Windows it calls CoInitializeEx again on each call, before returning "dshow".
        /// </summary>
        internal static string GetInputFormatName()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                CoInitializeEx(nint.Zero, 0); // COINIT_MULTITHREADED = 0
                return "dshow";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return "avfoundation";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return "v4l2";
            }
            throw new PlatformNotSupportedException("当前操作系统不受支持。");
        }
        #endregion

        #region 探测设备支持参数
        /// <summary>
        /// Points FFmpeg.AutoGen's native library lookup at the application base directory.
        /// </summary>
        private static void SetFFmpegSharePath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            ffmpeg.RootPath = baseDir;
        }


        /// <summary>
        /// 探测设备支持的参数并写入 DeviceInfoModel
        /// </summary>
        public static void ProbeDeviceCapabilities(DeviceInfoModel device)
        { 
            // Platforms other than Linux and Windows leave the device unchanged.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                v4l2.ProbeV4l2Capabilities(device);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ProbeDshowCapabilities(device);
            } 
        }

        /// <summary>
        /// Failures are logged rather than thrown, leaving the device's Capabilities as they were.
        /// </summary>
        private static void ProbeDshowCapabilities(DeviceInfoModel device)
        {
            var ffmpegPath = FindFFmpegPath();
            if (ffmpegPath == null)
            {
                brivezo.utils.LogHelper.LogError("找不到 ffmpeg.exe，无法探测 Windows 设备参数。请将 ffmpeg.exe 放入程序目录或添加到 PATH。");
                return;
            }

            // The device name goes into dshow's "video=" form; ArgumentList quotes each argument,
            // so names with spaces need no extra quoting.
            string deviceArg = $"video={device.Name}";

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                ArgumentList = { "-f", "dshow", "-list_options", "true", "-i", deviceArg },
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
                StandardErrorEncoding = Encoding.UTF8
            };

            try
            {
                using var process = System.Diagnostics.Process.Start(psi);
                if (process == null)
                {
                    brivezo.utils.LogHelper.LogError("启动 ffmpeg 进程失败：Process.Start 返回 null");
                    return;
                }
                // All of stderr is read before WaitForExit, so ffmpeg cannot block on a full pipe
                // while this thread waits for it to exit.
                string stderrOutput = process.StandardError.ReadToEnd();
                process.WaitForExit();

                ParseDshowListOptionsOutput(stderrOutput, device);
            }
            catch (Exception ex)
            {
                brivezo.utils.LogHelper.LogError("启动 ffmpeg 进程失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks in the application directory first, then in each PATH entry in order, and returns
        /// the first ffmpeg.exe that exists, or null. A blank PATH entry combines to a bare
        /// "ffmpeg.exe", which is checked against the current directory.
        /// </summary>
        private static string? FindFFmpegPath()
        {
            var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
            if (File.Exists(localPath)) return localPath;

            var pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (pathEnv != null)
            {
                foreach (var dir in pathEnv.Split(Path.PathSeparator))
                {
                    var full = Path.Combine(dir.Trim(), "ffmpeg.exe");
                    if (File.Exists(full)) return full;
                }
            }
            return null;
        }

        /// <summary>
        /// Groups: 1 is the pixel format, 2 and 3 the minimum size, 4 the minimum fps, 5 and 6 the
        /// maximum size, 7 the maximum fps. Lines that list vcodec= instead of pixel_format= never
        /// match.
        /// </summary>
        private static readonly Regex DshowOptionRegex = new(
            @"pixel_format=(\w+)\s+min\s+s=(\d+)x(\d+)\s+fps=(\d+)\s+max\s+s=(\d+)x(\d+)\s+fps=(\d+)",
            RegexOptions.Compiled);

        private static void ParseDshowListOptionsOutput(string output, DeviceInfoModel device)
        {
            if (string.IsNullOrEmpty(output))
            {
                brivezo.utils.LogHelper.LogError("ffmpeg -list_options 输出为空");
                return;
            }

            // A trailing '\r' left on each line does not matter, because the pattern is not
            // anchored at the end.
            var lines = output.Split('\n');
            bool foundAny = false;

            foreach (var line in lines)
            {
                var match = DshowOptionRegex.Match(line);
                if (match.Success)
                {
                    // The flag is set before the fps filter, so the warning below fires only when
                    // no line matched at all, not when every match was under 20 fps.
                    foundAny = true;

                    var maxfps = int.Parse(match.Groups[7].Value);
                    // Each line adds only its maximum size and fps. For example,
                    // "pixel_format=yuyv422 min s=640x480 fps=5 max s=640x480 fps=30" adds format
                    // yuyv422 and fps 30 under 640x480.
                    if (maxfps < 20) continue;

                    var maxw = uint.Parse(match.Groups[5].Value);
                    var maxh = uint.Parse(match.Groups[6].Value);
                    AddDictSizeValue(device, $"{maxw}x{maxh}");
                    var format = match.Groups[1].Value;
                    AddDictFormat(device, $"{maxw}x{maxh}", format);
                    AddDictFPSValue(device, $"{maxw}x{maxh}", maxfps);

                }
            }

            if (!foundAny)
            {
                brivezo.utils.LogHelper.LogWarning("未从 ffmpeg -list_options 输出中解析到任何设备选项");
            }
        }

        /// <summary>
        /// Each of these helpers creates the entry for the size key on first use, so they can be
        /// called in any order.
        /// </summary>
        private static void AddDictSizeValue(DeviceInfoModel device, string key)
        {
            if (!device.Capabilities.ContainsKey(key))
            {
                device.Capabilities.Add(key, new DeviceCapabilities());
            }
        }

        private static void AddDictFPSValue(DeviceInfoModel device, string key, int value)
        {
            if (!device.Capabilities.ContainsKey(key))
            {
                device.Capabilities.Add(key, new DeviceCapabilities());
            }
            // Frame rates are appended even when repeated, while AddDictFormat skips repeated
            // formats, so on this path Fps and PixelFormats can differ in length.
            device.Capabilities[key].Fps.Add(value);
        }
        private static void AddDictFormat(DeviceInfoModel device, string key, string value)
        {
            if (!device.Capabilities.ContainsKey(key))
            {
                device.Capabilities.Add(key, new DeviceCapabilities());
            }
            if (!device.Capabilities[key].PixelFormats.Contains(value))
            {
                device.Capabilities[key].PixelFormats.Add(value);
            }
        }
        #endregion
    }
}
