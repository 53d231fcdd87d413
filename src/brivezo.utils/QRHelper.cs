/*
 * Encodes text as a 1024-pixel square QR code in PNG format, using error correction level M.
 */
using SkiaSharp.QrCode; 


namespace brivezo.utils
{
    public class QRHelper
    {
        public static byte[] GenerateQRCode(string content)
        {
            return SkiaSharp.QrCode.Image.QRCodeImageBuilder.GetPngBytes(
                content,
                SkiaSharp.QrCode.ECCLevel.M,   // 纠错等级：L/M/Q/H
                1024                           // 像素（边长）
            );
        }
    }
}
