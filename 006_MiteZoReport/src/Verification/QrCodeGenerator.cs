/*
 * Encodes a payload string as a QR code at error-correction level Q, renders it as PNG bytes with
 * quiet-zone margins, and returns those bytes as a base64 data URI for inline embedding.
 */
using QRCoder;

namespace MiteZo.Report.Verification;

/// <summary>QR 코드 → PNG (Data URI) 변환. QRCoder NuGet 사용.</summary>
public static class QrCodeGenerator
{
    public static string ToPngDataUri(string payload, int pixelsPerModule = 6)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data);
        var bytes = png.GetGraphic(pixelsPerModule, drawQuietZones: true);
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }
}
