/*
 * Adjusts the brightness, contrast and saturation of one camera through a backend chosen from the
 * operating system at construction: a DsLib instance on Windows, a V4L2 file descriptor on Linux.
 * Init must run first, because it creates the DsLib object or opens the descriptor; Dispose
 * releases whichever was made. On Linux the getters return (success, min, max, value, default,
 * step, value equals default). On any other system the getters return an all-zero failure tuple
 * and the setters return false.
 */
using System;

namespace brivezo.video
{
    public class VideoProcAmp
    {
        private bool isWindows;
        private bool isLinux;
        private DsLib dsLib;
        /// <summary>
        /// Stays -1 until Init opens the device on Linux. The v4l2 setters refuse any negative
        /// descriptor, so calls made before Init or after Dispose return false.
        /// </summary>
        private int fd = -1;
        public VideoProcAmp()
        {
            isWindows = OperatingSystem.IsWindows();
            isLinux = OperatingSystem.IsLinux();
        }

        public void Init(string deviceName)
        {
            if (isWindows)
            {
                dsLib = new DsLib();
                dsLib.Init(deviceName);
            }
            else if (isLinux)
            {
                // deviceName is passed to open unchanged, so it must be a full device path. On
                // failure the negative result is stored and later calls fail.
                fd = v4l2.OpenCamera(deviceName);
            }
        }

        public void Dispose()
        {
            if (isWindows)
            {
                dsLib?.Dispose();
            }
            else if (isLinux)
            {
                v4l2.CloseCamera(fd);
                // Reset so that later Set calls take the fd < 0 refusal path instead of reaching
                // ioctl.
                fd = -1;
            }
        }

        public (bool, int, int, int, int, int, bool) GetBrightness()
        {
            if (isWindows)
            {
                return dsLib.GetBrightness();
            }
            else if (isLinux)
            {
                return v4l2.GetBrightness(fd);
            }
            return (false, 0, 0, 0, 0, 0, false);
        }

        public bool SetBrightness(int targetValue, bool isAuto)
        {
            if (isWindows)
            {
                return dsLib.SetBrightness( targetValue, isAuto);
            }
            else if (isLinux)
            {
                // isAuto is used only by the Windows backend; on Linux only the value is written.
                return v4l2.SetBrightnessValue(fd, targetValue);
            }

            return false;
        }



        public (bool, int, int, int, int, int, bool) GetCONTRAST()
        {
            if (isWindows)
            {
                return dsLib.GetContrast();
            }
            else if (isLinux)
            {
                return v4l2.GetCONTRAST(fd);
            }
            return (false, 0, 0, 0, 0, 0, false);
        }

        public bool SetCONTRAST(int targetValue, bool isAuto)
        {
            if (isWindows)
            {
                return dsLib.SetContrast(targetValue, isAuto);
            }
            else if (isLinux)
            {
                return v4l2.SetContrastValue(fd, targetValue);
            }

            return false;
        }


        public (bool, int, int, int, int, int, bool) GetSATURATION()
        {
            if (isWindows)
            {
                return dsLib.GetSaturation();
            }
            else if (isLinux)
            {
                return v4l2.GetSATURATION(fd);
            }
            return (false, 0, 0, 0, 0, 0, false);
        }

        public bool SetSATURATION(int targetValue, bool isAuto)
        {
            if (isWindows)
            {
                return dsLib.SetSaturation(targetValue, isAuto);
            }
            else if (isLinux)
            {
                return v4l2.SetSaturationValue(fd, targetValue);
            }

            return false;
        }
    }
}
