/*
 * Encodes text as a QR code with medium error correction and returns it as PNG bytes,
 * pixelsPerModule pixels per module.
 */
using QRCoder;

namespace ModUpdater2.Services;

/// <summary>支付链接二维码（PNG）。</summary>
public static class QrCodeService
{
    public static byte[] GeneratePng(string content, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        return png.GetGraphic(pixelsPerModule);
    }
}
