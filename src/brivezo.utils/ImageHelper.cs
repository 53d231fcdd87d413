/*
 * Offers two separate image tools. The first is a static SkiaSharp routine that stacks image files
 * top to bottom into one file. The second is an instance-based GIF builder that uses ImageSharp.
 * WriteImage collects frame bytes into the instance's list, and CreateGifFromBytes encodes them
 * and then empties the list, whether it succeeds or fails. ToHandle, FromHandle and FreeHandle let
 * an instance travel as an IntPtr through a GCHandle. The expected order is ToHandle once, then
 * FromHandle as often as needed, then FreeHandle once for that pointer.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace brivezo.utils
{
    public class ImageHelper {
        /// <summary>
        /// 将多张图片按上下顺序垂直合并为一张（自动缩放对齐宽度）。
        /// </summary>
        /// <param name="imagePaths">图片路径数组（≥1张）。</param>
        /// <param name="outputPath">输出合并图路径。</param>
        /// <param name="outputFormat">输出格式。</param>
        /// <param name="jpegQuality">JPEG质量（仅对 .jpg 有效）。</param>
        public static void MergeImagesVertically(
            string[] imagePaths,
            string outputPath,
            SKEncodedImageFormat outputFormat = SKEncodedImageFormat.Jpeg,
            int jpegQuality = 90)
        {
            // The list is declared outside the try block so that the finally block can dispose
            // every decoded bitmap, even when a later step throws.
            List<SKBitmap>? bitmaps = null;
            try
            {
                if (imagePaths == null || imagePaths.Length == 0)
                    throw new ArgumentException("至少需要一张图片。");

                // 1. 加载并收集位图
                bitmaps = imagePaths.Select(p => SKBitmap.Decode(p)).ToList();
                if (bitmaps == null)
                    return;

                // 2. 确定目标宽度（取所有图片的最宽者）
                int targetWidth = bitmaps.Max(bmp => bmp.Width);

                // 3. 计算缩放后的总高度
                int totalHeight = 0;
                int[] scaledHeights = new int[bitmaps.Count];
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    // Each image keeps its aspect ratio. For example, with a target width of 800,
                    // a 400x300 image gets a scale of 2 and a height of 600, and an 800x600 image
                    // stays the same, so the total height is 1200.
                    float scale = (float)targetWidth / bitmaps[i].Width;
                    float scaledH = bitmaps[i].Height * scale;
                    // The cast truncates, so a height of 333.7 becomes 333. The total is the sum
                    // of these truncated values, so the stacked images fill the canvas exactly.
                    scaledHeights[i] = (int)scaledH;
                    totalHeight += scaledHeights[i];
                }

                // 4. 创建目标画布
                using var result = new SKBitmap(targetWidth, totalHeight);
                using var canvas = new SKCanvas(result);
                canvas.Clear(SKColors.Transparent);

                int currentY = 0;
                // A scale of 1,1 is the identity transform, so the draw offsets below are plain
                // pixel coordinates.
                canvas.SetMatrix(SKMatrix.CreateScale(1f, 1f));  // 恢复画布的坐标变换为默认值
                for (int i = 0; i < bitmaps.Count; i++)
                {
                    // 缩放当前图片
                    using var resized = bitmaps[i].Resize(new SKImageInfo(targetWidth, scaledHeights[i]), SKSamplingOptions.Default);

                    if (resized == null)
                        throw new InvalidOperationException($"图片 {imagePaths[i]} 缩放失败。");

                    // 绘制到指定位置
                    canvas.DrawBitmap(resized, 0, currentY);
                    // The next image starts right below this one, with no gap.
                    currentY += scaledHeights[i];
                }

                // 5. 编码并保存
                canvas.Flush();
                using var image = SKImage.FromBitmap(result);
                // jpegQuality is passed as the encoder quality value.
                using var data = image.Encode(outputFormat, jpegQuality);
                using var outStream = File.Create(outputPath);
                data.SaveTo(outStream);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex.Message, ex, "MergeImagesVertically");
                // The error is logged and then rethrown with its original stack, so callers still
                // see the failure.
                throw;
            }
            finally
            {
                // The null-conditional call skips entries for which Decode produced no bitmap.
                bitmaps?.ForEach(bmp => bmp?.Dispose());
            }
        }

        /// <summary>
        /// A Normal handle keeps this instance alive until the handle is freed. Each call allocates
        /// a new handle and stores it in _handle, and the returned pointer is what FromHandle and
        /// FreeHandle expect.
        /// </summary>
        public IntPtr ToHandle()
        {
            _handle = GCHandle.Alloc(this, GCHandleType.Normal);
            return GCHandle.ToIntPtr(_handle);
        }

        public static void FreeHandle(IntPtr encoderHandle)
        {
            // A zero pointer means there is nothing to free.
            if (encoderHandle == IntPtr.Zero)
                return;

            var gcHandle = GCHandle.FromIntPtr(encoderHandle);

            if (!gcHandle.IsAllocated || gcHandle.Target == null)
                return;

            if (gcHandle.IsAllocated)
                gcHandle.Free();
        }

        // 根据句柄获取编码器实例
        public static ImageHelper FromHandle(IntPtr encoderHandle)
        {
            // A zero pointer, or a handle with no target, gives null instead of an exception.
            if (encoderHandle == IntPtr.Zero)
                return null;

            var gcHandle = GCHandle.FromIntPtr(encoderHandle);

            if (!gcHandle.IsAllocated || gcHandle.Target == null)
                return null;

            // 获取目标实例（强转为当前类型）
            return gcHandle.Target as ImageHelper;
        } 

        /// <summary>
        /// Frames are added in call order, and that order becomes the GIF's frame order.
        /// </summary>
        public void WriteImage(byte[] image) {
            imageDataList.Add(image);
        }

        /// <summary>
        /// 将图片字节数据合并为 GIF
        /// </summary>
        /// <param name="tmp_path"></param>
        /// <param name="delayCentiseconds">每帧延迟（百分之一秒）</param>
        /// <returns></returns>
        public byte[] CreateGifFromBytes(string tmp_path, int delayCentiseconds = 10)
        {
            // Input and encoding failures are caught, logged and turned into a null return, so
            // callers must check for null.
            try
            {
                // 加载所有图片
                if (imageDataList == null || imageDataList.Count == 0)
                    throw new ArgumentException("至少需要一张图片。");

                using var outputStream = new System.IO.MemoryStream();

                // 目标尺寸（用于后续）
                int targetWidth;
                int targetHeight;

                // 初始化第一帧，创建 GIF
                using var baseImage = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(imageDataList[0]);
                // The first image sets the size of every frame in the GIF.
                targetWidth = baseImage.Width;
                targetHeight = baseImage.Height;
                // The delay is counted in hundredths of a second, so the default of 10 shows each
                // frame for 0.1 s.
                baseImage.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = delayCentiseconds;

                // 添加剩余帧
                for (int i = 1; i < imageDataList.Count; i++)
                {
                    using var next = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(imageDataList[i]);
                    // 尺寸不一致的自动调整
                    if (next.Width != targetWidth || next.Height != targetHeight)
                    {
                        // A frame whose size differs from the first frame is resized to exactly
                        // that size.
                        next.Mutate(x => x.Resize(targetWidth, targetHeight));
                    }

                    // AddFrame appends a clone of the frame, so disposing next at the end of this
                    // iteration does not affect the GIF.
                    var frame = baseImage.Frames.AddFrame(next.Frames.RootFrame);
                    // 设置帧延迟
                    frame.Metadata.GetGifMetadata().FrameDelay = delayCentiseconds;
                }

                // 编码为 GIF
                var encoder = new GifEncoder();

                baseImage.Save(outputStream, encoder);
                // 获取数据
                imageDataList.Clear();
                return outputStream.ToArray();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex.Message, ex, "CreateGifFromBytes");
                imageDataList.Clear(); // 失败的批次不留给下一次
                // The list is also cleared on failure, and null is returned instead of throwing.
                return null;
            }
        }
        #region 私有属性
        // 存储批次中的所有图片二进制数据
        private List<byte[]> imageDataList = new List<byte[]>();
        // 用于持有对象的强引用，防止 GC 回收
        private GCHandle _handle;
        #endregion
    }
}
