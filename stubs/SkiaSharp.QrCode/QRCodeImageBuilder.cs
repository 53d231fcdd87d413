// Stand-in for the SkiaSharp.QrCode package, which no registry serves here. Only the members that
// brivezo.utils.QRHelper calls: the QR encoding is handed on to QRCoder, the PNG is drawn with SkiaSharp.
using QRCoder;

namespace SkiaSharp.QrCode
{
    public enum ECCLevel { L, M, Q, H }
}

namespace SkiaSharp.QrCode.Image
{
    public static class QRCodeImageBuilder
    {
        public static byte[] GetPngBytes(string content, ECCLevel eccLevel, int size)
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(content, (QRCodeGenerator.ECCLevel)(int)eccLevel);
            var modules = data.ModuleMatrix;
            float cell = (float)size / modules.Count;

            using var bitmap = new SKBitmap(size, size);
            using (var canvas = new SKCanvas(bitmap))
            using (var black = new SKPaint { Color = SKColors.Black, IsAntialias = false })
            {
                canvas.Clear(SKColors.White);
                for (int y = 0; y < modules.Count; y++)
                    for (int x = 0; x < modules.Count; x++)
                        if (modules[y][x])
                            canvas.DrawRect(SKRect.Create(x * cell, y * cell, cell, cell), black);
            }
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return png.ToArray();
        }
    }
}
