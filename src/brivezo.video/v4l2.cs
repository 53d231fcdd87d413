/*
 * Talks to Linux V4L2 camera devices through libc open, close and ioctl. ProbeV4l2Capabilities
 * opens a device on its own and copies control ranges and current values into a DeviceInfoModel.
 * It then walks pixel formats, discrete frame sizes and frame intervals to record which sizes each
 * format supports, and closes the descriptor. OpenCamera returns a descriptor that the caller
 * keeps for the Get and Set methods and later passes to CloseCamera. Enumeration and query request
 * codes are computed from Marshal.SizeOf of the structs, so each struct's managed layout decides
 * the code the driver receives.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using brivezo.utils;

namespace brivezo.video
{
    public partial class v4l2
    {


        // 常量定义
        private const uint V4L2_BUF_TYPE_VIDEO_CAPTURE = 1;
        /// <summary>
        /// The buffer type goes into every format enumeration. The size and interval type codes
        /// tell which reading of union_data applies to a returned entry.
        /// </summary>
        private const uint V4L2_FRMSIZE_TYPE_DISCRETE = 1;
        private const uint V4L2_FRMSIZE_TYPE_STEPWISE = 2;
        private const uint V4L2_FRMIVAL_TYPE_DISCRETE = 1;
        private const uint V4L2_FRMIVAL_TYPE_STEPWISE = 2;

        // P/Invoke 声明
        [DllImport("libc", SetLastError = true)]
        private static extern int open(string pathname, int flags);

        /// <summary>
        /// SetLastError on these imports lets Marshal.GetLastWin32Error recover errno after a
        /// negative return; the error paths then turn it into text with strerror.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        /// <summary>
        /// There is one ioctl overload per struct, each passed by ref so the fields the driver
        /// fills in are copied back into the caller's variable.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, int request, ref v4l2_fmtdesc arg);

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, int request, ref v4l2_frmsizeenum arg);

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, int request, ref v4l2_frmivalenum arg);

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, int request, ref v4l2_queryctrl arg);

        /// <summary>
        /// This overload takes a uint request because the VIDIOC_G_CTRL and VIDIOC_S_CTRL literals
        /// have the top bit set and do not fit a non-negative int.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, uint request, ref v4l2_control arg);

        // 结构体定义
        [StructLayout(LayoutKind.Sequential)]
        private struct v4l2_frmsizeenum
        {
            /// <summary>
            /// Three uints, a six-uint union and two reserved uints make 44 bytes with Sequential
            /// layout, and that size is encoded into VIDIOC_ENUM_FRAMESIZES. The properties read
            /// the union either as a discrete width and height or as a stepwise min, max and step
            /// for each axis.
            /// </summary>
            public uint index;
            public uint pixel_format;
            public uint type;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public uint[] union_data; // 对于stepwise或continuous类型可能存储overlay等信息

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public uint[] reserved;

            public uint discrete_width
            {
                get { return union_data[0]; } // 离散宽度
            }

            public uint discrete_height
            {
                get { return union_data[1]; } // 离散高度
            }
            // 以下为步进 (stepwise) 范围
            public uint stepwise_min_width
            {
                get { return union_data[0]; }
            }

            public uint stepwise_max_width
            {
                get { return union_data[1]; }
            }

            public uint stepwise_step_width
            {
                get { return union_data[2]; }
            }

            public uint stepwise_min_height
            {
                get { return union_data[3]; }
            }

            public uint stepwise_max_height
            {
                get { return union_data[4]; }
            }

            public uint stepwise_step_height
            {
                get { return union_data[5]; }
            }
        }

        /// <summary>
        /// Same shape for frame intervals, at 52 bytes, with width and height naming the size being
        /// asked about. Intervals are fractions of a second, numerator over denominator, so 1/30
        /// means 30 frames per second.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct v4l2_frmivalenum
        {
            public uint index;
            public uint pixel_format;
            public uint width;
            public uint height;
            public uint type;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public uint[] union_data; // stepwise或continuous范围

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public uint[] reserved;

            public uint discrete_num => union_data[0];
            public uint discrete_den => union_data[1];

            // 以下为帧间隔 (stepwise) 范围
            public uint stepwise_min_num => union_data[0];
            public uint stepwise_min_den => union_data[1];
            public uint stepwise_max_num => union_data[2];
            public uint stepwise_max_den => union_data[3];
            public uint stepwise_step_num => union_data[4];
            public uint stepwise_step_den => union_data[5];
        }

        // 结构体定义
        [StructLayout(LayoutKind.Sequential)]
        private struct v4l2_fmtdesc
        {
            /// <summary>
            /// 64 bytes in all. description is a NUL-padded ASCII name, and pixelformat is a
            /// four-character code stored lowest byte first.
            /// </summary>
            public uint index;
            public uint type;
            public uint flags;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] description;

            public uint pixelformat;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public uint[] reserved;
        }

        // 辅助方法
        private static int _IOC(int dir, int type, int nr, int size)
        {
            // Packs nr into bits 0-7, type into bits 8-15, size into bits 16-29 and direction into
            // bits 30-31. For VIDIOC_ENUM_FMT this gives 3<<30 | 64<<16 | 0x56<<8 | 2 =
            // 0xC0405602, a negative int that the int-request overloads accept as is.
            return ((dir << IOC_DIRSHIFT) | (type << IOC_TYPESHIFT) | (nr << IOC_NRSHIFT) | (size << IOC_SIZESHIFT));
        }

        private static int _IOWR(int type, int nr, int size)
        {
            return _IOC(IOC_READ | IOC_WRITE, type, nr, size);
        }

        /// <summary>
        /// Each property is recomputed on access from Marshal.SizeOf, so adding or resizing a
        /// struct field changes the request code sent to the driver.
        /// </summary>
        private static int VIDIOC_ENUM_FMT => _IOWR('V', 2, Marshal.SizeOf<v4l2_fmtdesc>());
        private static int VIDIOC_ENUM_FRAMESIZES => _IOWR('V', 74, Marshal.SizeOf<v4l2_frmsizeenum>());
        private static int VIDIOC_ENUM_FRAMEINTERVALS => _IOWR('V', 75, Marshal.SizeOf<v4l2_frmivalenum>());
        private static int VIDIOC_QUERYCTRL => _IOWR('V', 36, Marshal.SizeOf<v4l2_queryctrl>());

        // 常量
        private const int O_RDWR = 2;
        /// <summary>
        /// Both open calls in this file OR these flags to 2050.
        /// </summary>
        private const int O_NONBLOCK = 2048;

        // Native Methods
        [DllImport("libc", SetLastError = true)]
        private static extern nint strerror(int errnum);

        /// <summary>
        /// The four widths sum to 32 bits, which gives shifts of 0, 8, 16 and 30 below.
        /// </summary>
        private const int IOC_NRBITS = 8;
        private const int IOC_TYPEBITS = 8;
        private const int IOC_SIZEBITS = 14;
        private const int IOC_DIRBITS = 2;

        private const int IOC_NRSHIFT = 0;
        private const int IOC_TYPESHIFT = IOC_NRSHIFT + IOC_NRBITS;
        private const int IOC_SIZESHIFT = IOC_TYPESHIFT + IOC_TYPEBITS;
        private const int IOC_DIRSHIFT = IOC_SIZESHIFT + IOC_SIZEBITS;

        private const int IOC_NONE = 0;
        /// <summary>
        /// These are separate bits, so _IOWR ORs them into direction 3.
        /// </summary>
        private const int IOC_READ = 2;
        private const int IOC_WRITE = 1;


        // 定义控件 ID（参考 linux/v4l2/ctrls.h）
        private const uint V4L2_CID_BRIGHTNESS = 0x00980900 + 0; // 亮度
        /// <summary>
        /// Each control ID is the shared base plus a per-control offset. The same ID goes to
        /// QUERYCTRL for the range and to G_CTRL or S_CTRL for the value.
        /// </summary>
        private const uint V4L2_CID_CONTRAST = 0x00980900 + 1;   // 对比度
        private const uint V4L2_CID_SATURATION = 0x00980900 + 2; // 饱和度
        private const uint V4L2_CID_AUTO_WHITE_BALANCE = 0x00980900 + 12; // 自动白平衡
        private const uint V4L2_CID_SHARPNESS = 0x00980900 + 27; // 锐度


        // 定义 ioctl 命令（参考 linux/videodev2.h）
        private const uint VIDIOC_G_CTRL = 0xC008561B; // 读取控件值
        /// <summary>
        /// Written as fixed literals rather than built through _IOWR, and sent through the
        /// uint-request overload.
        /// </summary>
        private const uint VIDIOC_S_CTRL = 0xC008561C; // 设置控件值

        // 控件结构体（参考 struct v4l2_control）
        [StructLayout(LayoutKind.Sequential)]
        struct v4l2_control
        {
            /// <summary>
            /// Eight bytes: the control ID and a signed value. The value is read back after G_CTRL
            /// and sent unchanged with S_CTRL.
            /// </summary>
            public uint id;    // 控件 ID
            public int value; // 控件值
        }

        // 控件查询结构体
        [StructLayout(LayoutKind.Sequential)]
        private struct v4l2_queryctrl
        {
            /// <summary>
            /// 68 bytes, with name marshalled as a fixed 32-byte ANSI string. Callers here copy
            /// only minimum, maximum, step and default_value from it.
            /// </summary>
            public uint id;        // 控件ID
            public uint type;      // 控件类型
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string name;    // 控件名称
            public int minimum;    // 最小值
            public int maximum;    // 最大值
            public int step;       // 步长
            public int default_value; // 默认值
            public uint flags;     // 标志
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public uint[] reserved; // 保留
        }


        /// <summary>
        /// 进行参数探测
        /// </summary>
        /// <param name="device"></param>
        internal static void ProbeV4l2Capabilities(DeviceInfoModel device)
        {
            // A bare name such as video0 becomes /dev/video0. The probe opens its own descriptor;
            // if open fails, the error is logged and device is left untouched. Results are merged
            // into device.Capabilities, so probing a model that already has entries only adds new
            // sizes and formats.
            string devicePath = device.Name;
            if (!devicePath.StartsWith("/dev/"))
                devicePath = "/dev/" + devicePath;

            int fd = open(devicePath, O_RDWR | O_NONBLOCK);
            if (fd < 0)
            {
                int errno = Marshal.GetLastWin32Error();
                LogHelper.LogError("无法打开 " + devicePath + " 进行参数探测: " + Marshal.PtrToStringAnsi(strerror(errno)));
                return;
            }
            #region 基础参数
            // Control ranges and current values are read on the same descriptor before any
            // enumeration starts.
            QueryBaseSetting(fd, device);
            #endregion



            try
            {
                // 枚举格式
                uint fmtIndex = 0;
                // Every enumeration here asks for index 0, 1, 2 and so on, and stops at the first
                // negative ioctl return, which is how V4L2 marks the end of a list.
                while (true)
                {
                    // The arrays are allocated at their SizeConst lengths on every call so that
                    // the by-value marshalling matches the fixed layout.
                    var fmtdesc = new v4l2_fmtdesc
                    {
                        index = fmtIndex,
                        type = V4L2_BUF_TYPE_VIDEO_CAPTURE,
                        description = new byte[32],
                        reserved = new uint[4]
                    };

                    if (ioctl(fd, VIDIOC_ENUM_FMT, ref fmtdesc) < 0)
                        break;

                    string fourcc = FourCCToString(fmtdesc.pixelformat);
                    // Trailing NULs of the fixed 32-byte field are dropped; the name is only
                    // logged.
                    var description = Encoding.ASCII.GetString(fmtdesc.description).TrimEnd('\0');
                    LogHelper.LogInfo($"    像素格式 [{fmtIndex}]: {fourcc} ({description})");


                    // 枚举分辨率
                    uint sizeIndex = 0;
                    var resolutions = new List<string>();
                    while (true)
                    {
                        var sizeInfo = new v4l2_frmsizeenum
                        {
                            index = sizeIndex,
                            pixel_format = fmtdesc.pixelformat,
                            union_data = new uint[6],
                            reserved = new uint[2]
                        };

                        if (ioctl(fd, VIDIOC_ENUM_FRAMESIZES, ref sizeInfo) < 0)
                            break;

                        if (sizeInfo.type == V4L2_FRMSIZE_TYPE_DISCRETE)
                        {
                            string resolution = $"{sizeInfo.discrete_width}x{sizeInfo.discrete_height}";

                            bool fpsValid = true;
                            uint fpsIndex = 0;
                            while (true)
                            {
                                var fpsInfo = new v4l2_frmivalenum
                                {
                                    index = fpsIndex,
                                    pixel_format = fmtdesc.pixelformat,
                                    width = sizeInfo.discrete_width,
                                    height = sizeInfo.discrete_height,
                                    union_data = new uint[6],
                                    reserved = new uint[2]
                                };

                                if (ioctl(fd, VIDIOC_ENUM_FRAMEINTERVALS, ref fpsInfo) < 0)
                                    break;

                                if (fpsInfo.type == V4L2_FRMIVAL_TYPE_DISCRETE)
                                {
                                    // The rate is den/num. An interval of 1/30 gives 30, and
                                    // 1001/30000 gives about 29.97, which rounds to 30 below. A
                                    // zero denominator gives 0, which fails the 20 fps test.
                                    var fps = fpsInfo.discrete_den > 0 ? (float)fpsInfo.discrete_den / fpsInfo.discrete_num : 0f;
                                    // At index 0 the flag is simply whether this rate rounds to at
                                    // least 20; after that it stays true once any discrete rate
                                    // has passed. Intervals 1/15 then 1/30 give false then true,
                                    // while 1/30 then 1/5 give true then true. Non-discrete
                                    // entries leave the flag as it was.
                                    fpsValid = (int)Math.Round(fps) >= 20 || (fpsIndex > 0 && fpsValid);
                                }
                                fpsIndex++;
                            }

                            // A size whose interval list is empty, or holds only non-discrete
                            // entries, keeps the initial true and is recorded.
                            if (fpsValid)
                            {
                                resolutions.Add(resolution);
                            }
                        }
                        else if (sizeInfo.type == V4L2_FRMSIZE_TYPE_STEPWISE)
                        {
                            // A stepwise answer ends the size walk for this format without
                            // recording it; any other non-discrete type just moves on to the next
                            // index.
                            break;
                        }

                        sizeIndex++;
                    }

                    // Capabilities is keyed by the WxH string, and each entry lists format names
                    // without duplicates. Because MJPG and JPEG both map to mjpeg, a size offered
                    // under both codes still lists mjpeg once.
                    foreach (var item in resolutions)
                    {
                        if (!device.Capabilities.ContainsKey(item))
                        {
                            device.Capabilities.Add(item, new DeviceCapabilities());
                        }
                        if (!device.Capabilities[item].PixelFormats.Contains(fourcc))
                        {
                            device.Capabilities[item].PixelFormats.Add(fourcc);
                        }
                    }

                    fmtIndex++;
                }
            }
            finally
            {
                // Runs even when the enumeration throws, releasing the probe's descriptor.
                close(fd);
            }

            LogHelper.LogInfo($"    ─ 探测完成: {device.Capabilities}");
        }

        private static string FourCCToString(uint fourcc)
        {
            byte[] fourccBytes = new byte[4];
            // The lowest byte is the first character, so a pixelformat of 0x56595559 reads as Y,
            // U, Y, V.
            fourccBytes[0] = (byte)(fourcc & 0xFF);
            fourccBytes[1] = (byte)((fourcc >> 8) & 0xFF);
            fourccBytes[2] = (byte)((fourcc >> 16) & 0xFF);
            fourccBytes[3] = (byte)((fourcc >> 24) & 0xFF);

            string fourccstr = Encoding.ASCII.GetString(fourccBytes).TrimEnd('\0');
            // Known codes become FFmpeg-style pixel format names such as yuyv422 and yuv420p, and
            // MJPG and JPEG both become mjpeg. Any other code is lowercased. Only NUL bytes are
            // trimmed, so trailing spaces in a code are kept.
            return fourccstr switch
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
                _ => fourccstr.ToLowerInvariant(), // 默认返回小写形式
            };
        }

        /// <summary>
        /// 获取基本信息
        /// </summary>
        /// <param name="fd"></param>
        public static (bool, DeviceInfoModel?) GetBaseSet(int fd)
        {
            // Fills a fresh DeviceInfoModel from the descriptor. If anything throws, the
            // descriptor is closed here and (false, null) is returned, so the caller must not use
            // or close it again; on success the caller still owns it.
            DeviceInfoModel deviceInfo = new DeviceInfoModel();
            try
            {
                QueryBaseSetting(fd, deviceInfo);
                return (true, deviceInfo);
            }
            catch
            {
                close(fd);
                return (false, null);
            }
        }

        #region 基础参数获取

        /// <summary>
        /// 通用函数：查询控件范围
        /// </summary>
        /// <param name="fd"></param>
        /// <param name="deviceInfo"></param>
        public static void QueryBaseSetting(int fd, DeviceInfoModel deviceInfo)
        {
            // 查询对比度范围
            var contrastInfo = QueryControl(fd, V4L2_CID_CONTRAST);
            // Contrast, brightness, sharpness and saturation are each handled in two independent
            // steps: range first, then current value. A control the driver does not report, or
            // whose read fails, leaves those fields of deviceInfo as they were, while the other
            // controls are still filled.
            if (contrastInfo != null)
            {
                Console.WriteLine($"对比度范围: [{contrastInfo.Value.minimum}, {contrastInfo.Value.maximum}], 步长: {contrastInfo.Value.step}");
                deviceInfo.CONTRASTInfo.minimum = contrastInfo.Value.minimum;
                deviceInfo.CONTRASTInfo.maximum = contrastInfo.Value.maximum;
                deviceInfo.CONTRASTInfo.step = contrastInfo.Value.step;
                deviceInfo.CONTRASTInfo.default_value = contrastInfo.Value.default_value;
            }

            // 查询对比度
            var contrast = GetControlValue(fd, V4L2_CID_CONTRAST);
            if (contrast != null)
            {
                Console.WriteLine($"对比度当前值: [{contrast.Value}]");
                deviceInfo.CONTRASTInfo.value = contrast.Value;
            }



            // 查询亮度范围
            var brightnessInfo = QueryControl(fd, V4L2_CID_BRIGHTNESS);
            if (brightnessInfo != null)
            {
                Console.WriteLine($"亮度范围: [{brightnessInfo.Value.minimum}, {brightnessInfo.Value.maximum}], 步长: {brightnessInfo.Value.step}");
                deviceInfo.BRIGHTNESSInfo.minimum = brightnessInfo.Value.minimum;
                deviceInfo.BRIGHTNESSInfo.maximum = brightnessInfo.Value.maximum;
                deviceInfo.BRIGHTNESSInfo.step = brightnessInfo.Value.step;
                deviceInfo.BRIGHTNESSInfo.default_value = brightnessInfo.Value.default_value;
            }

            // 查询亮度
            var brightness = GetControlValue(fd, V4L2_CID_BRIGHTNESS);
            if (brightness != null)
            {
                Console.WriteLine($"亮度当前值: [{brightness.Value}]");
                deviceInfo.BRIGHTNESSInfo.value = brightness.Value;
            }


            // 查询清晰度范围
            var sharpnessInfo = QueryControl(fd, V4L2_CID_SHARPNESS);
            if (sharpnessInfo != null)
            {
                Console.WriteLine($"清晰度范围: [{sharpnessInfo.Value.minimum}, {sharpnessInfo.Value.maximum}], 步长: {sharpnessInfo.Value.step}");
                deviceInfo.SHARPNESSInfo.minimum = sharpnessInfo.Value.minimum;
                deviceInfo.SHARPNESSInfo.maximum = sharpnessInfo.Value.maximum;
                deviceInfo.SHARPNESSInfo.step = sharpnessInfo.Value.step;
                deviceInfo.SHARPNESSInfo.default_value = sharpnessInfo.Value.default_value;
            }

            // 查询清晰度
            var sharpness = GetControlValue(fd, V4L2_CID_SHARPNESS);
            if (sharpness != null)
            {
                Console.WriteLine($"清晰度当前值: [{sharpness.Value}]");
                deviceInfo.SHARPNESSInfo.value = sharpness.Value;
            }


            // 查询饱和度范围
            var saturationInfo = QueryControl(fd, V4L2_CID_SATURATION);
            if (saturationInfo != null)
            {
                Console.WriteLine($"对比度范围: [{saturationInfo.Value.minimum}, {saturationInfo.Value.maximum}], 步长: {saturationInfo.Value.step}");
                deviceInfo.SATURATIONInfo.minimum = saturationInfo.Value.minimum;
                deviceInfo.SATURATIONInfo.maximum = saturationInfo.Value.maximum;
                deviceInfo.SATURATIONInfo.step = saturationInfo.Value.step;
                deviceInfo.SATURATIONInfo.default_value = saturationInfo.Value.default_value;
            }

            // 查询饱和度
            var saturation = GetControlValue(fd, V4L2_CID_SATURATION);
            if (saturation != null)
            {
                Console.WriteLine($"对比度当前值: [{saturation.Value}]");
                deviceInfo.SATURATIONInfo.value = saturation.Value;
            }


        }




        /// <summary>
        /// 获取亮度
        /// </summary>
        /// <param name="fd"></param>
        /// <returns></returns>
        public static (bool, int, int, int, int, int, bool) GetBrightness(int fd)
        {
            // The tuple order is (success, min, max, value, default, step, value == default), so
            // value comes before default and step comes last. For example, a range of 0 to 255
            // with step 1, default 128 and current 128 gives (true, 0, 255, 128, 128, 1, true). If
            // the range query or the value read fails, an all-zero tuple with false is returned.
            int min, max, step, def, value;

            var brightnessInfo = QueryControl(fd, V4L2_CID_BRIGHTNESS);
            if (brightnessInfo != null)
            {
                min = brightnessInfo.Value.minimum;
                max = brightnessInfo.Value.maximum;
                step = brightnessInfo.Value.step;
                def = brightnessInfo.Value.default_value;

                var brightness = GetControlValue(fd, V4L2_CID_BRIGHTNESS);
                if (brightness != null)
                {
                    value = brightness.Value;
                    return (true, min, max, value, def, step, value == def);
                }
                return (false, 0, 0, 0, 0, 0, false);
            }
            return (false, 0, 0, 0, 0, 0, false);
        }

        /// <summary>
        /// 获取对比度
        /// </summary>
        /// <param name="fd"></param>
        /// <returns></returns>
        public static (bool, int, int, int, int, int, bool) GetCONTRAST(int fd)
        {
            // Same steps and tuple order as GetBrightness, for the contrast control.
            int min, max, step, def, value;

            var contrastInfo = QueryControl(fd, V4L2_CID_CONTRAST);
            if (contrastInfo != null)
            {
                min = contrastInfo.Value.minimum;
                max = contrastInfo.Value.maximum;
                step = contrastInfo.Value.step;
                def = contrastInfo.Value.default_value;

                var contrast = GetControlValue(fd, V4L2_CID_CONTRAST);
                if (contrast != null)
                {
                    value = contrast.Value;
                    return (true, min, max, value, def, step, value == def);
                }
                return (false, 0, 0, 0, 0, 0, false);
            }
            return (false, 0, 0, 0, 0, 0, false);
        }

        /// <summary>
        /// 获取饱和度
        /// </summary>
        /// <param name="fd"></param>
        /// <returns></returns>
        public static (bool, int, int, int, int, int, bool) GetSATURATION(int fd)
        {
            // Same steps and tuple order as GetBrightness, for saturation.
            int min, max, step, def, value;

            var saturationInfo = QueryControl(fd, V4L2_CID_SATURATION);
            if (saturationInfo != null)
            {
                min = saturationInfo.Value.minimum;
                max = saturationInfo.Value.maximum;
                step = saturationInfo.Value.step;
                def = saturationInfo.Value.default_value;

                var saturation = GetControlValue(fd, V4L2_CID_SATURATION);
                if (saturation != null)
                {
                    value = saturation.Value;
                    return (true, min, max, value, def, step, value == def);
                }
                return (false, 0, 0, 0, 0, 0, false);
            }
            return (false, 0, 0, 0, 0, 0, false);
        }




        #endregion 基础参数获取


        /// <summary>
        /// Only id is set before the call, and the driver fills in the rest. On failure it returns
        /// null without logging, unlike GetControlValue.
        /// </summary>
        private static v4l2_queryctrl? QueryControl(int fd, uint controlId)
        {
            v4l2_queryctrl qc = new v4l2_queryctrl
            {
                id = controlId
            };

            if (ioctl(fd, VIDIOC_QUERYCTRL, ref qc) < 0)
                return null;

            return qc;
        }

        private static int? GetControlValue(int fd, uint controlId)
        {
            v4l2_control ctrl = new v4l2_control
            {
                id = controlId
            };

            // On failure, errno is printed to the console and null is returned, so callers treat
            // the control as unreadable.
            if (ioctl(fd, VIDIOC_G_CTRL, ref ctrl) < 0)
            {
                int errno = Marshal.GetLastWin32Error();
                string errmsg = Marshal.PtrToStringAnsi(strerror(errno));
                Console.WriteLine($"ioctl 失败: errno={errno} ({errmsg})");
                return null;
            }

            return ctrl.value;
        }

        /// <summary>
        /// The value is not checked against the range from QueryControl. Anything the driver
        /// rejects comes back as false after the error is logged with the control ID.
        /// </summary>
        private static bool SetControlValue(int fd, uint controlId, int value)
        {
            v4l2_control ctrl = new v4l2_control
            {
                id = controlId,
                value = value
            };

            if (ioctl(fd, VIDIOC_S_CTRL, ref ctrl) < 0)
            {
                int errno = Marshal.GetLastWin32Error();
                LogHelper.LogError($"设置控件 {controlId} 失败: {Marshal.PtrToStringAnsi(strerror(errno))}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// devPath is opened as given, without the /dev/ prefix that the probe adds. On failure the
        /// negative descriptor is returned after logging, and the Set methods refuse it.
        /// </summary>
        public static int OpenCamera(string devPath)
        {

            int fd = open(devPath, O_RDWR | O_NONBLOCK);
            if (fd < 0)
            {
                int errno = Marshal.GetLastWin32Error();
                LogHelper.LogError("无法打开 " + devPath + " 进行参数探测: " + Marshal.PtrToStringAnsi(strerror(errno)));
                return fd;
            }

            return fd;
        }

        public static void CloseCamera(int fd)
        {
            // Only positive descriptors are closed, so the -1 from a failed open is skipped.
            if (fd > 0)
            {
                close(fd);
            }
        }




        public static bool SetContrastValue(int fd, int value)
        {
            // Refuses a negative descriptor without calling ioctl, for example after a failed
            // OpenCamera or after VideoProcAmp.Dispose resets it to -1.
            if (fd < 0)
            {
                return false;
            }
            return SetControlValue(fd, V4L2_CID_CONTRAST, value);
        }

        public static bool SetBrightnessValue(int fd, int value)
        {
            if (fd < 0)
            {
                return false;
            }
            return SetControlValue(fd, V4L2_CID_BRIGHTNESS, value);
        }

        public static bool SetSharpnessValue(int fd, int value)
        {
            if (fd < 0)
            {
                return false;
            }
            return SetControlValue(fd, V4L2_CID_SHARPNESS, value);
        }


        public static bool SetSaturationValue(int fd, int value)
        {
            if (fd < 0)
            {
                return false;
            }
            return SetControlValue(fd, V4L2_CID_SATURATION, value);
        }
    }
}
