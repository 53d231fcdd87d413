/*
 * Wraps a native GIF encoder handle: the constructor opens the output and keeps the frame size and
 * default settings, each frame is passed as a full RGBA buffer, and Dispose closes the handle.
 * Calls run as create, write frames, then dispose, and writing after Dispose throws.
 */
using System;

namespace valrolia
{
    public sealed class GifMaker : IDisposable
    {
        /// <summary>
        /// Native handle owned by this instance; it is reset to zero after closing so it is never
        /// closed twice.
        /// </summary>
        private nint _handle;
        private bool _disposed;
        private readonly int _width;
        private readonly int _height;
        private readonly int _bitDepth;
        private readonly bool _dither;

        /// <summary>
        /// 创建 GIF 文件
        /// </summary>
        /// <param name="filename">输出文件路径</param>
        /// <param name="width">屏幕宽度</param>
        /// <param name="height">屏幕高度</param>
        /// <param name="delay">全局帧延时（单位 1/100 秒）</param>
        /// <param name="bitDepth">默认颜色深度（1-8）</param>
        /// <param name="dither">默认是否抖动</param>
        public GifMaker(string filename, int width, int height, int delay, int bitDepth = 8, bool dither = false)
        {
            _handle = GifNative.Gif_Create(filename, width, height, delay, bitDepth, dither);
            // A zero handle throws before any field is set, so no object exists to dispose.
            if (_handle == IntPtr.Zero)
                throw new Exception("无法创建 GIF 文件，请检查路径或权限。");
            _width = width;
            _height = height;
            _bitDepth = bitDepth;
            _dither = dither;
        }

        /// <summary>
        /// 写入一帧图像数据
        /// </summary>
        /// <param name="rgbaData">RGBA 像素数组 (width * height * 4 字节)</param>
        /// <param name="delay">此帧延时（1/100 秒），覆盖全局设置</param>
        /// <param name="bitDepth">此帧颜色深度，覆盖全局设置</param>
        /// <param name="dither">此帧是否抖动，覆盖全局设置</param>
        public void WriteFrame(byte[] rgbaData, int? delay = null, int? bitDepth = null, bool? dither = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(GifMaker));
            // For a 320x240 frame this is 320*240*4 = 307200 bytes, four bytes per pixel.
            int expectedLength = _width * _height * 4;
            if (rgbaData == null || rgbaData.Length != expectedLength)
                throw new ArgumentException($"像素数据长度必须为 {expectedLength} 字节（{_width}x{_height}x4）。");

            bool result = GifNative.Gif_WriteFrame(
                _handle, rgbaData, _width, _height,
                delay ?? 0, bitDepth ?? _bitDepth, dither ?? _dither);
            if (!result)
                throw new Exception("写入帧失败。");
        }

        /// <summary>
        /// 释放资源，关闭文件
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing, and the disposed flag is set even when the handle is
            // already zero.
            if (!_disposed && _handle != IntPtr.Zero)
            {
                GifNative.Gif_Close(_handle);
                _handle = IntPtr.Zero;
            }
            _disposed = true;
        }
    }
}
