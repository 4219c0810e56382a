/*
 * Generates a QR code PNG, then checks its signature and that its pixel width is a multiple of the
 * second argument.
 */
using System.Buffers.Binary;
using ModUpdater2.Services;
using Xunit;

namespace ModUpdater2.Tests;

public class QrCodeServiceTests
{
    [Fact]
    public void GeneratesPngWhoseWidthIsAWholeNumberOfModules()
    {
        var png = QrCodeService.GeneratePng("https://pay.example/order/123", 8);

        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        // Offset 16 skips the 8-byte signature plus the IHDR chunk's 4-byte length and 4-byte
        // type.
        var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));   // IHDR width
        Assert.True(width > 0);
        Assert.Equal(0, width % 8);
    }
}
