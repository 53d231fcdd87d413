/*
 * Prepares a logo image for burning into I420 video frames and blends it in. LoadFromFile decodes
 * the image, pads it to even dimensions, and keeps both its RGBA pixels and an I420 copy.
 * AddWaterMarkI420 then draws that logo 12 pixels from the left and bottom edges of a frame. It
 * takes colour from the I420 copy and per-pixel opacity from the RGBA alpha channel, so both
 * buffers of a WaterLogoData must describe the same Width and Height.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace brivezo.video
{
    public class WaterLogoData
    {
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Width*Height*4 bytes in R, G, B, A order; during blending only the alpha byte of each
        /// pixel is read.
        /// </summary>
        public byte[] RgbaBuffer { get; set; }
        /// <summary>
        /// Holds a Width*Height Y plane followed by U and V planes of (Width/2)*(Height/2) bytes
        /// each.
        /// </summary>
        public byte[] Yuv420Buffer { get; set; }
    }

    public class WatermarkLoaderSkia
    {
        public static WaterLogoData LoadFromFile(Stream filestream)
        {
            using var originalBitmap = SKBitmap.Decode(filestream);
            if (originalBitmap == null)
                throw new Exception("无法解码图片");

            // 偶数化分辨率
            int originalWidth = originalBitmap.Width;
            int originalHeight = originalBitmap.Height;
            // Odd sizes grow by one so that every 2x2 chroma block is complete; for example, a
            // 101x50 image becomes 102x50.
            int width = (originalWidth % 2 == 0) ? originalWidth : originalWidth + 1;
            int height = (originalHeight % 2 == 0) ? originalHeight : originalHeight + 1;

            SKBitmap workingBitmap;
            if (width != originalWidth || height != originalHeight)
            {
                // The original is drawn at the origin on a transparent canvas. The added column or
                // row therefore sits at the right or bottom with alpha 0, and it leaves the frame
                // unchanged where it lands.
                workingBitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
                using var canvas = new SKCanvas(workingBitmap);
                canvas.Clear(SKColors.Transparent);
                canvas.DrawBitmap(originalBitmap, 0, 0);
            }
            else
            {
                // Even-sized images are converted to Rgba8888 as well, by copying or by redrawing,
                // so the byte order read below is R, G, B, A in every branch.
                workingBitmap = originalBitmap.ColorType == SKColorType.Rgba8888
                    ? originalBitmap.Copy(SKColorType.Rgba8888)
                    : new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
                if (originalBitmap.ColorType != SKColorType.Rgba8888)
                {
                    using var canvas = new SKCanvas(workingBitmap);
                    canvas.Clear(SKColors.Transparent);
                    canvas.DrawBitmap(originalBitmap, 0, 0);
                }
            }

            // 获取RGBA数据
            byte[] rgbaBuffer = new byte[width * height * 4];
            using (SKPixmap pixmap = workingBitmap.PeekPixels())
            {
                if (pixmap == null)
                    throw new Exception("无法读取像素");

                Marshal.Copy(pixmap.GetPixels(), rgbaBuffer, 0, rgbaBuffer.Length);
            }

            // 转换为I420格式
            int yPlaneSize = width * height;
            int uvPlaneWidth = width / 2;
            int uvPlaneHeight = height / 2;
            int uvPlaneSize = uvPlaneWidth * uvPlaneHeight;

            byte[] yuv420Buffer = new byte[yPlaneSize + uvPlaneSize * 2];

            // Y平面
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = (y * width + x) * 4;
                    byte r = rgbaBuffer[index];
                    byte g = rgbaBuffer[index + 1];
                    byte b = rgbaBuffer[index + 2];
                    // Full-range BT.601 luma, with +0.5 added for rounding; white (255,255,255)
                    // gives 255.5, which truncates to 255.
                    yuv420Buffer[y * width + x] = (byte)(0.299 * r + 0.587 * g + 0.114 * b + 0.5);
                }
            }

            // U/V平面 (2x2抽样)
            for (int y = 0; y < uvPlaneHeight; y++)
            {
                for (int x = 0; x < uvPlaneWidth; x++)
                {
                    int uSum = 0, vSum = 0;
                    for (int dy = 0; dy < 2; dy++)
                    {
                        for (int dx = 0; dx < 2; dx++)
                        {
                            int px = x * 2 + dx;
                            int py = y * 2 + dy;
                            int index = (py * width + px) * 4;
                            byte r = rgbaBuffer[index];
                            byte g = rgbaBuffer[index + 1];
                            byte b = rgbaBuffer[index + 2];
                            uSum += (int)(-0.169 * r - 0.331 * g + 0.5 * b + 128);
                            // Grey pixels give 128 for both U and V. Pure red gives a per-pixel U
                            // of 84 and V of 255 after truncation, and the four samples of each
                            // block are then averaged.
                            vSum += (int)(0.5 * r - 0.419 * g - 0.081 * b + 128);
                        }
                    }
                    yuv420Buffer[yPlaneSize + y * uvPlaneWidth + x] = (byte)Math.Clamp(uSum / 4, 0, 255);
                    yuv420Buffer[yPlaneSize + uvPlaneSize + y * uvPlaneWidth + x] = (byte)Math.Clamp(vSum / 4, 0, 255);
                }
            }

            workingBitmap.Dispose();

            return new WaterLogoData
            {
                Width = width,
                Height = height,
                RgbaBuffer = rgbaBuffer,
                Yuv420Buffer = yuv420Buffer
            };
        }


        /// <summary>
        /// buffer must be an I420 frame of width by height whose chroma planes are (width/2) by
        /// (height/2). It is modified in place. No bounds checks are made, so the logo must fit:
        /// logoWidth + 12 &lt;= width and logoHeight + 12 &lt;= height.
        /// </summary>
        public static void AddWaterMarkI420(byte[] buffer, int width, int height, WaterLogoData watermark)
        {
            // 水印位置（左下角）
            int posX = 12;
            int posY = 12;

            int logoWidth = watermark.Width;
            int logoHeight = watermark.Height;
            byte[] rgbaBuffer = watermark.RgbaBuffer;
            byte[] logoYuvBuffer = watermark.Yuv420Buffer;


            int inyPlaneSize = width * height;
            int inuvPlaneSize = (width / 2) * (height / 2);
            int inuOffset = inyPlaneSize;
            int invOffset = inyPlaneSize + inuvPlaneSize;

            // 分离水印Y、U、V平面
            int yPlaneSize = logoWidth * logoHeight;
            int uvPlaneSize = (logoWidth / 2) * (logoHeight / 2);
            int uPlaneOffset = yPlaneSize;
            int vPlaneOffset = yPlaneSize + uvPlaneSize;

            // 计算水印垂直位置
            int startX = posX;
            // Rows count down from the top, so the logo's last row sits 12 rows above the bottom
            // edge. For example, a 720-row frame with a 64-row logo gives startY 644.
            int startY = height - posY - logoHeight; // 左下角Y坐标

            // 逐像素融合
            for (int j = 0; j < logoHeight; j++)
            {
                int srcY = startY + j;

                int bgYPos = srcY * width + startX;
                int logoYPos = j * logoWidth;

                // Logo and frame chroma rows are both found by halving the luma row, and each
                // chroma row is half its plane's width.
                int uvY = j >> 1;
                int uvPos = uPlaneOffset + uvY * (logoWidth >> 1);
                int vPos = vPlaneOffset + uvY * (logoWidth >> 1);

                int bgUvY = (srcY) >> 1;
                int bgUOffset = inuOffset + bgUvY * (width >> 1);
                int bgVOffset = invOffset + bgUvY * (width >> 1);

                for (int i = 0; i < logoWidth; i++)
                {
                    int srcX = startX + i;

                    int alphaIndex = (j * logoWidth + i) * 4 + 3; // A通道
                    byte alpha = rgbaBuffer[alphaIndex];

                    // Y通道融合
                    int logoY = logoYuvBuffer[logoYPos + i];
                    int bgY = buffer[bgYPos + i];
                    // Blends with weight alpha/256 using shifts. Alpha 0 keeps bgY. With logoY 200
                    // and bgY 100, alpha 255 gives 199 + 100 - 99 = 200, and alpha 128 gives 100 +
                    // 100 - 50 = 150.
                    buffer[bgYPos + i] = (byte)((logoY * alpha >> 8) + bgY - (bgY * alpha >> 8));

                    // 每个2x2块的UV只融合一次，透明度取块内平均
                    if (((i | j) & 1) != 0) continue;
                    // The right and lower neighbours read here exist because the logo's dimensions
                    // are even and i and j are both even at this point.
                    int blockAlpha = (alpha + rgbaBuffer[alphaIndex + 4] + rgbaBuffer[alphaIndex + logoWidth * 4] + rgbaBuffer[alphaIndex + logoWidth * 4 + 4]) / 4;

                    // 计算UV平面坐标
                    int uvX = (startX + i) >> 1;

                    // The frame chroma column comes from the absolute x while the logo chroma
                    // column is i/2. With startX 12 and i = 10, logo chroma column 5 is blended
                    // into frame chroma column 11.
                    int uvIndex = i >> 1;

                    // 读取前景（水印）UV分量
                    int finalbgUOffset = bgUOffset + uvX;
                    int finalbgVOffset = bgVOffset + uvX;
                    int finalUPos = uvPos + uvIndex;
                    int finalVPos = vPos + uvIndex;
                    int fgU = logoYuvBuffer[finalUPos];
                    int fgV = logoYuvBuffer[finalVPos];

                    // 读取背景UV分量
                    int bgU = buffer[finalbgUOffset];
                    int bgV = buffer[finalbgVOffset];

                    // UV融合
                    buffer[finalbgUOffset] = (byte)((fgU * blockAlpha >> 8) + bgU - (bgU * blockAlpha >> 8));
                    buffer[finalbgVOffset] = (byte)((fgV * blockAlpha >> 8) + bgV - (bgV * blockAlpha >> 8));
                }
            }
        }

    }
}
