/*
 * Encodes a URL as a QR code with quartile error correction and returns the PNG bytes as a Base64
 * string.
 */
using QRCoder;

namespace ObraTo;

public static class QrCodeGenerator
{
    public static string GetUrlQrCodeBase64(string url)
    {
        var payloadGenerator = new PayloadGenerator.Url(url);
        var payload = payloadGenerator.ToString();

        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        using var pngQrCode = new PngByteQRCode(qrCodeData);

        // The first argument renders each module as 20 pixels.
        var pngBytesWithTransparency = pngQrCode.GetGraphic(20, true);
        return Convert.ToBase64String(pngBytesWithTransparency);
    }
}
