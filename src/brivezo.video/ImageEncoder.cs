/*
 * Turns raw camera frames into JPEG bytes at three sizes: a thumbnail 160 pixels wide by default,
 * half resolution, and full resolution. One set of overloads takes 4:2:0 YUV, converts it pixel by
 * pixel to BGRA in YuvToBgra, and hands the result to EncodeBgraToJpeg. That method loads it into
 * a SkiaSharp bitmap, resizes only when the size changes, and encodes at quality 80. A second set
 * takes BGRA directly and repeats the bitmap, resize and encode steps inline. All methods are
 * static and share no state; each checks the buffer length against width and height and throws
 * ArgumentException on a mismatch.
 */
using System.Runtime.InteropServices;

using SkiaSharp;

namespace brivezo.video
{
    public class ImageEncoder
    {
        /// <summary>
        /// 将YUV数据转换为160px宽度的ICON图标JPEG图像
        /// </summary>
        public static byte[] ToIconJpeg(byte[] yuvData, int width, int height, YuvFormat format, int targetWidth = 160)
        {
            byte[] bgraData = YuvToBgra(yuvData, width, height, format);
            // 按比例计算高度，最小为1
            int targetHeight = (int)Math.Round((double)height * targetWidth / width);
            if (targetHeight < 1) targetHeight = 1;
            // Passes the source size as well, so the encoder can check the BGRA length before
            // scaling.
            return EncodeBgraToJpeg(bgraData, width, height, targetWidth, targetHeight);
        }

        /// <summary>
        /// 将YUV数据转换为普通分辨率的JPEG图像
        /// </summary>
        public static byte[] ToNormalJpeg(byte[] yuvData, int width, int height, YuvFormat format)
        {
            byte[] bgraData = YuvToBgra(yuvData, width, height, format);
            // Integer halving drops an odd pixel: 641x481 becomes 320x240.
            return EncodeBgraToJpeg(bgraData, width, height, width / 2, height / 2); // 一半分辨率
        }

        /// <summary>
        /// 将YUV数据转换为高清(原始分辨率)的JPEG图像
        /// </summary>
        public static byte[] ToHDJpeg(byte[] yuvData, int width, int height, YuvFormat format)
        {
            byte[] bgraData = YuvToBgra(yuvData, width, height, format);
            // Equal source and target sizes make the encoder skip Resize.
            return EncodeBgraToJpeg(bgraData, width, height, width, height); // 原始分辨率
        }

        #region 公共方法：生成三种格式图像

        /// <summary>
        /// YUV转BGRA（含数据长度检查）
        /// </summary>
        private static byte[] YuvToBgra(byte[] yuvData, int width, int height, YuvFormat format)
        {
            int ySize = width * height;
            // Expects a 4:2:0 layout: a full Y plane plus chroma at half the Y size, so 640x480
            // needs 307200 + 153600 = 460800 bytes.
            int uvSize = ySize * 3 / 2;
            if (yuvData.Length != uvSize)
                throw new ArgumentException($"YUV 数据长度应为 {uvSize} 字节");

            byte[] bgraData = new byte[ySize * 4];
            int yPlaneOffset = 0;
            // Chroma starts right after the Y plane in both layouts handled below.
            int uPlaneOffset = ySize;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte yValue = yuvData[yPlaneOffset + y * width + x];
                    // Each chroma sample covers a 2x2 pixel block: at x=5, y=3 with width 640, the
                    // planar index is 1*320 + 2 = 322.
                    int uvIndex = (y / 2) * (width / 2) + (x / 2);

                    int uValue, vValue;
                    // I420 stores all U samples and then all V samples, so V sits a quarter of
                    // ySize further on.
                    if (format == YuvFormat.I420)
                    {
                        uValue = yuvData[uPlaneOffset + uvIndex];
                        vValue = yuvData[uPlaneOffset + ySize / 4 + uvIndex];
                    }
                    else
                    {
                        // Any format other than I420 is read as interleaved U,V pairs, one row of
                        // pairs per two pixel rows taking width bytes; the same pixel maps to
                        // 1*640 + 2*2 = 644, with V at 645.
                        int uvInterleavedIndex = (y / 2) * width + (x / 2) * 2;
                        uValue = yuvData[uPlaneOffset + uvInterleavedIndex];
                        vValue = yuvData[uPlaneOffset + uvInterleavedIndex + 1];
                    }

                    // YUV转RGB（ITU-R BT.601标准）
                    int r = yValue + (int)(1.402 * (vValue - 128));
                    // Example: Y=100, U=128, V=200 gives r = 100 + (int)100.944 = 200, g = 100 -
                    // (int)51.408 = 49 and b = 100; the casts truncate toward zero.
                    int g = yValue - (int)(0.344 * (uValue - 128) + 0.714 * (vValue - 128));
                    int b = yValue + (int)(1.772 * (uValue - 128));

                    // Offsets can push results outside a byte; for example, Y=250 with V=200 gives
                    // r=350, which is clipped to 255.
                    r = Math.Clamp(r, 0, 255);
                    g = Math.Clamp(g, 0, 255);
                    b = Math.Clamp(b, 0, 255);

                    // Output is tightly packed at four bytes per pixel in B,G,R,A order, matching
                    // SKColorType.Bgra8888, with alpha always opaque.
                    int pixelIndex = (y * width + x) * 4;
                    bgraData[pixelIndex] = (byte)b;     // B
                    bgraData[pixelIndex + 1] = (byte)g; // G
                    bgraData[pixelIndex + 2] = (byte)r; // R
                    bgraData[pixelIndex + 3] = 255;     // A
                }
            }
            return bgraData;
        }

        /// <summary>
        /// 核心编码逻辑：BGRA → 缩放 → 压缩为JPEG
        /// </summary>
        private static byte[] EncodeBgraToJpeg(byte[] bgraData, int srcWidth, int srcHeight, int targetWidth, int targetHeight)
        {
            // 1. 创建原始位图
            if (bgraData.Length != srcWidth * srcHeight * 4)
                throw new ArgumentException("BGRA 数据长度与指定宽高不匹配");

            using var originalBitmap = new SKBitmap(new SKImageInfo(
                srcWidth, srcHeight, SKColorType.Bgra8888));
            // Copies the whole buffer into the bitmap's pixel memory in one block, row after row.
            Marshal.Copy(bgraData, 0, originalBitmap.GetPixels(), bgraData.Length);

            // 2. 缩放图片（高清模式跳过缩放，直接使用原始图）
            SKBitmap? targetBitmap = originalBitmap;
            // Resizes only when either dimension differs; the full-resolution path encodes
            // originalBitmap itself.
            if (targetWidth != srcWidth || targetHeight != srcHeight)
            {
                var targetInfo = new SKImageInfo(targetWidth, targetHeight);
                // A null result from Resize is turned into an InvalidOperationException.
                targetBitmap = originalBitmap.Resize(targetInfo, SKSamplingOptions.Default);
                if (targetBitmap == null)
                    throw new InvalidOperationException("缩放失败");
            }

            // 3. 编码为JPEG（质量80%）
            using var image = SKImage.FromBitmap(targetBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 80);
            // Copies the encoded bytes out before the SKData is disposed; the resized bitmap is
            // not under a using declaration, so it is disposed by hand, while originalBitmap is
            // left to its using.
            var result = data.ToArray();

            // 释放缩放后的位图（如果创建了新实例）
            if (targetBitmap != originalBitmap)
                targetBitmap.Dispose();

            return result;
        }

        /// <summary>
        /// BGRA overload: a call with three arguments binds here, not to the YUV version, which
        /// needs a YuvFormat. Unlike EncodeBgraToJpeg, this method calls Resize even when
        /// targetWidth equals srcWidth.
        /// </summary>
        public static byte[] ToIconJpeg(byte[] bgraData, int srcWidth, int srcHeight, int targetWidth = 160)
        {
            if (bgraData.Length != srcWidth * srcHeight * 4)
                throw new ArgumentException("数据长度与指定的宽高不匹配");

            // 1. 从BGRA字节数组创建原始位图
            using var originalBitmap = new SKBitmap(new SKImageInfo(
                srcWidth, srcHeight, SKColorType.Bgra8888));
            Marshal.Copy(bgraData, 0, originalBitmap.GetPixels(), bgraData.Length);

            // 2. 计算缩放后的高度（保持宽高比）
            int targetHeight = (int)Math.Round((double)srcHeight * targetWidth / srcWidth);
            // Same rounding as the YUV overload; 1920x1080 at width 160 gives 90.
            if (targetHeight < 1) targetHeight = 1; // 避免高度为0

            // 3. 缩放图片为ICON尺寸
            var targetInfo = new SKImageInfo(targetWidth, targetHeight);
            // The resized bitmap is disposed by its using declaration when the method returns.
            using var targetBitmap = originalBitmap.Resize(
                targetInfo, SKSamplingOptions.Default);

            // 4. 编码为JPEG字节数组
            using var image = SKImage.FromBitmap(targetBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality: 80);

            return data.ToArray();
        }

        /// <summary>
        /// Half-size BGRA path: 1280x720 becomes 640x360, and an odd size loses a pixel to integer
        /// division.
        /// </summary>
        public static byte[] ToNormalJpeg(byte[] bgraData, int srcWidth, int srcHeight)
        {
            if (bgraData.Length != srcWidth * srcHeight * 4)
                throw new ArgumentException("数据长度与指定的宽高不匹配");

            //将数据缩放为原来的一半
            int targetWidth = srcWidth / 2;
            int targetHeight = srcHeight / 2;

            // 1. 从BGRA字节数组创建原始位图
            using var originalBitmap = new SKBitmap(new SKImageInfo(
                srcWidth, srcHeight, SKColorType.Bgra8888));
            Marshal.Copy(bgraData, 0, originalBitmap.GetPixels(), bgraData.Length);

            // 2. 缩放图片为一半尺寸
            var targetInfo = new SKImageInfo(targetWidth, targetHeight);
            using var targetBitmap = originalBitmap.Resize(
                targetInfo, SKSamplingOptions.Default);

            // 4. 编码为JPEG字节数组
            using var image = SKImage.FromBitmap(targetBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality: 80);

            return data.ToArray();
        }

        /// <summary>
        /// Full-resolution BGRA path, encoded without any resize.
        /// </summary>
        public static byte[] ToHDJpeg(byte[] bgraData, int srcWidth, int srcHeight)
        {
            // Through the null-conditional length, a null buffer compares unequal and raises
            // ArgumentException rather than NullReferenceException.
            if (bgraData?.Length != srcWidth * srcHeight * 4)
                throw new ArgumentException("数据长度与指定的宽高不匹配");

            // 1. 从BGRA字节数组创建原始位图
            using var originalBitmap = new SKBitmap(new SKImageInfo(
                srcWidth, srcHeight, SKColorType.Bgra8888));
            Marshal.Copy(bgraData, 0, originalBitmap.GetPixels(), bgraData.Length);

            // 3. 编码为JPEG字节数组（质量80%，平衡体积和清晰度）
            using var image = SKImage.FromBitmap(originalBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality: 80);

            return data.ToArray();
        }
        #endregion
    }

}
