/*
 * Converts raw BGRA and YUV420P frames into SkiaSharp bitmaps, and converts an SKBitmap into a
 * System.Drawing Bitmap. Each method returns a new bitmap that the caller owns and must dispose.
 */
namespace brivezo.ai;

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SkiaSharp;


public static class ImageConvert
{

    /// <summary>
    /// 将连续的 width×height×4 BGRA8888 数据（无行填充）复制到新的 SKBitmap
    /// </summary>
    public static unsafe SKBitmap BgraToSkBitmap(byte[] bgraData, int width, int height)
    {
        // Rows are read as tightly packed; a 2x2 image needs 16 bytes.
        int stride = width * 4;               // 每行有效字节数（无 padding）
        int totalBytes = stride * height;

        if (bgraData.Length < totalBytes)
            throw new ArgumentException($"BGRA 数据长度不足，期望 {totalBytes}，实际 {bgraData.Length}");

        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var skBitmap = new SKBitmap(info);

        try
        {
            // 直接拿到像素首地址
            IntPtr pixels = skBitmap.GetPixels();
            if (pixels == IntPtr.Zero)
                throw new InvalidOperationException("SKBitmap.GetPixels() 返回空指针");

            // 整块复制
            byte* dst = (byte*)pixels;
            fixed (byte* src = bgraData)
            {
                Buffer.MemoryCopy(src, dst, totalBytes, totalBytes);
            }
            return skBitmap;
        }
        catch
        {
            // Disposes the half-built bitmap before rethrowing, so a failure leaves nothing for
            // the caller to clean up.
            skBitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// YUV420P 转 BGRA8888 的 SKBitmap
    /// </summary>
    public static unsafe SKBitmap Yuv420pToSKBitmap(byte[] yuvData, int width, int height)
    {
        int yLen = width * height;
        // U and V each take (width/2)*(height/2) bytes after the Y plane; odd widths or heights
        // round the chroma size down.
        int uvLen = (width / 2) * (height / 2);
        if (yuvData.Length < yLen + uvLen * 2)
            throw new ArgumentException("YUV420P 数据长度不足");

        var skBitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        byte* ptr = (byte*)skBitmap.GetPixels();

        fixed (byte* pYuv = yuvData)
        {
            byte* pY = pYuv;
            byte* pU = pYuv + yLen;
            byte* pV = pYuv + yLen + uvLen;

            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    int yIdx = j * width + i;
                    // Each 2x2 pixel block shares one chroma sample.
                    int uvIdx = (j / 2) * (width / 2) + (i / 2);

                    // Y is offset by 16 and U, V by 128 before the formula; Y = 16 with U = V =
                    // 128 gives r = g = b = 0.
                    int y = pY[yIdx] - 16;
                    int u = pU[uvIdx] - 128;
                    int v = pV[uvIdx] - 128;

                    // 标准 YUV→BGR 公式（BT.601）
                    int r = (int)(1.164 * y + 1.596 * v);
                    int g = (int)(1.164 * y - 0.392 * u - 0.813 * v);
                    int b = (int)(1.164 * y + 2.017 * u);

                    r = Math.Clamp(r, 0, 255);
                    g = Math.Clamp(g, 0, 255);
                    b = Math.Clamp(b, 0, 255);

                    // Alpha is always 255, so premultiplied and straight colour values are the
                    // same for every pixel written here.
                    int idx = (j * width + i) * 4;
                    ptr[idx] = (byte)b;      // B
                    ptr[idx + 1] = (byte)g;  // G
                    ptr[idx + 2] = (byte)r;  // R
                    ptr[idx + 3] = 255;      // A（不透明）
                }
            }
        }

        return skBitmap;
    }
    
    /// <summary>
    /// 通过整块内存拷贝将 SKBitmap 转为 System.Drawing.Bitmap
    /// </summary>
    public static Bitmap ToBitmapFast(this SKBitmap skBitmap)
    {
        // Format32bppArgb keeps each pixel in memory as B, G, R, A, the same byte order as
        // Bgra8888, so the bytes are copied without reordering.
        var bmp = new Bitmap(skBitmap.Width, skBitmap.Height, PixelFormat.Format32bppArgb);
        var srcData = bmp.LockBits(
            new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.WriteOnly,
            bmp.PixelFormat);

        // 直接拷贝整块内存
        byte[] buffer = skBitmap.Bytes; // SkiaSharp 会返回完整像素数组（有效数据部分）
        // Copies the whole byte array in one call, starting at the first row of the locked bits.
        Marshal.Copy(buffer, 0, srcData.Scan0, buffer.Length);

        // Unlocking commits the written pixels to the Bitmap, which no longer depends on skBitmap.
        bmp.UnlockBits(srcData);
        return bmp;
    }
}
