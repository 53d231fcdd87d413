/*
 * Opens a DirectShow video input device chosen by a name substring and reads or writes its
 * brightness, contrast and saturation through the IAMVideoProcAmp interface of its capture filter.
 * Init must run first: it releases any earlier filter through Dispose, binds the first matching
 * device's moniker to an IBaseFilter, and keeps that filter and its IAMVideoProcAmp view in fields
 * that every getter and setter uses. Each Get method asks the driver for the property's range,
 * then for its current value, and packs both into a tuple. Each Set method writes one value with
 * an auto or manual flag. When procAmp is null, the methods report failure without touching the
 * device.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DirectShowLib;

namespace brivezo.video
{
    public class DsLib
    {
        /// <summary>
        /// Filter bound from the selected device in Init; Dispose releases it and sets it to null.
        /// </summary>
        private IBaseFilter cameraFilter;
        /// <summary>
        /// Same filter seen as IAMVideoProcAmp; it is null when no camera is open or the filter
        /// lacks that interface, and then every Get and Set reports failure.
        /// </summary>
        private IAMVideoProcAmp procAmp;

        private List<DsDevice> _cameraDevices = new List<DsDevice>();

        /// <summary>
        /// 枚举所有DirectShow摄像头设备
        /// </summary>
        private void EnumerateCameras()
        {
            foreach (DsDevice device in DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice))
            {
                _cameraDevices.Add(device);
            }
        }

        /// <summary>
        /// 初始化DirectShow摄像头
        /// </summary>
        public void Init(string cameraName)
        {
            // Releases any filter from an earlier Init, so calling Init again switches cameras
            // without keeping the old one.
            Dispose();

            // Starts empty so the finally block has nothing to dispose if enumeration itself
            // throws.
            DsDevice[] devices = [];
            try
            {
                devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                // Takes the first device whose name contains cameraName, a case-sensitive ordinal
                // match. If none matches, selectedDevice is null and the dereference below throws,
                // which the catch logs before clearing the fields.
                DsDevice selectedDevice = devices.ToList().Where((x) => x.Name.Contains(cameraName)).FirstOrDefault();
                // BindToObject takes the interface id by reference; asking for IBaseFilter makes
                // the moniker return the device's capture filter.
                Guid baseFilterGuid = typeof(IBaseFilter).GUID;
                selectedDevice!.Mon.BindToObject(null!, null!, ref baseFilterGuid, out object filterObj);
                cameraFilter = (IBaseFilter)filterObj;
                // The as cast yields null instead of throwing when the filter has no proc amp, so
                // Init only logs and keeps cameraFilter.
                procAmp = cameraFilter as IAMVideoProcAmp;
                if (procAmp == null)
                {
                    utils.LogHelper.LogError("该设备不支持通过 IAMVideoProcAmp 调整参数。");
                }
            }
            catch (Exception ex)
            {
                // Any failure in enumeration, matching or binding lands here; Dispose then leaves
                // both fields null, so later Get and Set calls return failure.
                utils.LogHelper.LogError($"初始化摄像头失败: {ex.Message}");
                // 清理资源
                Dispose();
            }
            finally
            {
                foreach (DsDevice device in devices) device.Dispose(); // 枚举出的设备各持有一个 COM moniker
            }
        }

        #region 改变设置方法

        /// <summary>
        /// Releases both COM references and nulls the fields; a second call finds nulls and does
        /// nothing, which is why Init can call it first unconditionally.
        /// </summary>
        public void Dispose()
        {
            if (procAmp != null) Marshal.ReleaseComObject(procAmp);
            if (cameraFilter != null) Marshal.ReleaseComObject(cameraFilter);
            procAmp = null;
            cameraFilter = null;
        }

        public (bool isReadSuccess, int min, int max, int current, int defalut, int step, bool isAuto) GetBrightness()
        {
            if (procAmp == null) return (false, 0, 0, 0, 0, 0, false);
            int min, max, step, defalut;
            VideoProcAmpFlags flag;

            int value = 0;
            bool isAuto = false;

            // GetRange returning 0 (S_OK) fills min, max, step, default and the capability flag;
            // only after that is the current value read.
            if (procAmp.GetRange(VideoProcAmpProperty.Brightness, out min, out max, out step, out defalut, out flag) == 0)
            {
                if (procAmp.Get(VideoProcAmpProperty.Brightness, out value, out flag) == 0)
                {
                    // isAuto is true when the driver reports Auto, or when the value equals the
                    // default even under Manual. For example, default 128 and value 128 with
                    // Manual gives true, while value 130 gives false.
                    if (((flag != VideoProcAmpFlags.Auto) && (defalut == value)) || (flag == VideoProcAmpFlags.Auto)) isAuto = true;

                    return (true, min, max, value, defalut, step, isAuto);
                }
                else return (false, min, max, value, defalut, step, false);
            }
            // Reached when GetRange fails; current is 0 and the other numbers are whatever the
            // failed call left in the out parameters.
            return (false, min, max, 0, defalut, step, false);
        }

        public bool SetBrightness(int targetValue, bool isAuto = false)
        {
            if (procAmp == null) return false;
            // A returned HRESULT of 0 means the driver accepted the write; with isAuto the Auto
            // flag is sent and targetValue is still passed along.
            int flag = procAmp.Set(VideoProcAmpProperty.Brightness, targetValue, isAuto ? VideoProcAmpFlags.Auto : VideoProcAmpFlags.Manual);
            return flag == 0;
        }

        /// <summary>
        /// Same range-then-value sequence and isAuto rule as GetBrightness, applied to contrast.
        /// </summary>
        public (bool isReadSuccess, int min, int max, int current, int defalut, int step, bool isAuto) GetContrast()
        {
            if (procAmp == null) return (false, 0, 0, 0, 0, 0, false);
            //调整对比度
            if (procAmp.GetRange(VideoProcAmpProperty.Contrast, out int min, out int max, out int step, out int defalut, out VideoProcAmpFlags flag) == 0)
            {
                if (procAmp.Get(VideoProcAmpProperty.Contrast, out int value, out flag) == 0)
                {
                    bool isAuto = false;
                    if (((flag != VideoProcAmpFlags.Auto) && (defalut == value)) || (flag == VideoProcAmpFlags.Auto))
                        isAuto = true;

                    return (true, min, max, value, defalut, step, isAuto);
                }
                else return (false, min, max, value, defalut, step, false);
            }

            return (false, min, max, 0, defalut, step, false);
        }

        /// <summary>
        /// Same write as SetBrightness, for contrast; true only when the driver returns 0.
        /// </summary>
        public bool SetContrast(int targetValue, bool isAuto = false)
        {
            if (procAmp == null) return false;
            //调整对比度
            int flag = procAmp.Set(VideoProcAmpProperty.Contrast, targetValue, isAuto ? VideoProcAmpFlags.Auto : VideoProcAmpFlags.Manual);

            return flag == 0;
        }


        /// <summary>
        /// Saturation version of the range-then-value read, with the same tuple layout and isAuto
        /// rule.
        /// </summary>
        public (bool isReadSuccess, int min, int max, int current, int defalut, int step, bool isAuto) GetSaturation()
        {
            if (procAmp == null) return (false, 0, 0, 0, 0, 0, false);
            // 调整饱和度
            if (procAmp.GetRange(VideoProcAmpProperty.Saturation, out int min, out int max, out int step, out int defalut, out VideoProcAmpFlags flag) == 0)
            {
                if (procAmp.Get(VideoProcAmpProperty.Saturation, out int value, out flag) == 0)
                {
                    bool isAuto = false;
                    if (((flag != VideoProcAmpFlags.Auto) && (defalut == value)) || (flag == VideoProcAmpFlags.Auto))
                        isAuto = true;

                    return (true, min, max, value, defalut, step, isAuto);
                }
                else return (false, min, max, value, defalut, step, false);
            }

            return (false, min, max, 0, defalut, step, false);
        }

        /// <summary>
        /// Writes saturation with the Auto or Manual flag; returns true only for a 0 HRESULT.
        /// </summary>
        public bool SetSaturation(int targetValue, bool isAuto = false)
        {
            if (procAmp == null) return false;
            // 调整饱和度
            int flag = procAmp.Set(VideoProcAmpProperty.Saturation, targetValue, isAuto ? VideoProcAmpFlags.Auto : VideoProcAmpFlags.Manual);

            return flag == 0;
        }

        #endregion
    }
}
