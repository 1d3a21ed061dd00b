/*
 * Builds QR images from text with ZXing and reads QR text back from raw camera pixels. It also
 * creates and parses the text payloads for staff login, gift cards, check-in and phone/name cards.
 * Generation turns ZXing pixel data into a frozen WPF bitmap. Decoding first packs four-byte
 * pixels down to three bytes and then hands them to CameraBarcodeDecoder.ReadQr. The two parsers
 * accept only their own format and return null or false for any other text. The class holds no
 * state.
 */
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SalonManagement.Services.Interfaces;
using ZXing;
using ZXing.QrCode;

namespace SalonManagement.Services;

/// <summary>
/// QR images and the payloads the program scans: staff login <c>SMLOGIN:{id}:{token}</c>, gift
/// cards <c>GIFTCARD:{code}</c>, check-in <c>CHECKIN:{code}</c>, and the staff phone app's
/// phone-and-name card <c>{"phone":…,"name":…}</c>.
/// </summary>
public sealed class QrCodeService : IQrCodeService
{
    private const string LoginPrefix = "SMLOGIN:";

    public BitmapSource? GenerateQrImage(string payload, int size = 256)
    {
        // A blank or whitespace payload gives null rather than an empty code.
        if (string.IsNullOrWhiteSpace(payload))
            return null;
        try
        {
            // A margin of 1 keeps the quiet zone narrow, and UTF-8 lets non-ASCII text survive.
            // The final bitmap takes its size from the writer's output, not from the requested
            // size.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = size, Height = size, Margin = 1, CharacterSet = "UTF-8" }
            };
            var pixels = writer.Write(payload);
            // The stride is width × 4 because Bgra32 uses four bytes a pixel. At 96 DPI, one pixel
            // is one device-independent unit.
            var image = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgra32, null,
                pixels.Pixels, pixels.Width * 4);
            // Freezing makes the bitmap immutable, so it can be used from threads other than the
            // one that created it.
            image.Freeze();
            return image;
        }
        catch
        {
            // Any exception from encoding or bitmap creation gives null instead of reaching the
            // caller.
            return null;
        }
    }

    /// <summary>Pixels are BGR (3 bytes) or BGRA (4 bytes) a pixel, rows packed.</summary>
    public string? DecodeQrFromPixels(byte[] pixels, int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;
        // Integer division finds the pixel size. For example, a 640×480 BGRA buffer of 1,228,800
        // bytes gives 4.
        var bytesPerPixel = pixels.Length / (width * height);
        if (bytesPerPixel == 4)
        {
            var bgr = new byte[width * height * 3];
            // Copies the first three bytes of every four and drops alpha. i steps 4 through the
            // source while j steps 3 through the target.
            for (int i = 0, j = 0; j < bgr.Length; i += 4, j += 3)
                Buffer.BlockCopy(pixels, i, bgr, j, 3);
            pixels = bgr;
        }
        else if (bytesPerPixel != 3)
        {
            // Any other layout is refused, including a buffer too short for even one byte a pixel,
            // which gives 0.
            return null;
        }
        // The buffer is now packed BGR, so the stride is width × 3.
        return CameraBarcodeDecoder.ReadQr(pixels, width, height, width * 3);
    }

    public string CreateGiftCardPayload(string code) => "GIFTCARD:" + code;

    public string CreateCheckInPayload(string qrCode) => "CHECKIN:" + qrCode;

    /// <summary>
    /// Employee 12 with token "abc" gives "SMLOGIN:12:abc".
    /// </summary>
    public string CreateLoginPayload(int employeeId, string token) => $"{LoginPrefix}{employeeId}:{token}";

    /// <summary>Reads <c>SMLOGIN:{id}:{token}</c>, or <c>SMLOGIN:{token}</c> without the id.</summary>
    public (int? EmployeeId, string Token)? ParseLoginPayload(string payload)
    {
        var text = (payload ?? string.Empty).Trim();
        // The prefix matches in any letter case.
        if (!text.StartsWith(LoginPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var rest = text[LoginPrefix.Length..].Trim();
        // Splitting into at most two parts lets the token contain colons: "SMLOGIN:12:ab:cd" gives
        // id 12 and token "ab:cd".
        var parts = rest.Split(':', 2);
        if (parts.Length == 2 && int.TryParse(parts[0], out var id))
            return string.IsNullOrWhiteSpace(parts[1]) ? null : (id, parts[1].Trim());
        // When the first part is not an integer, all of the rest is the token and there is no id.
        // "SMLOGIN:abc" gives (null, "abc"), and "SMLOGIN:x:y" gives (null, "x:y").
        return rest.Length == 0 ? null : (null, rest);
    }

    /// <summary>
    /// Null values become empty strings. The JSON property names come out lower case because they
    /// follow the anonymous type's member names.
    /// </summary>
    public string CreatePhoneNamePayload(string? phone, string? name) =>
        JsonSerializer.Serialize(new { phone = (phone ?? string.Empty).Trim(), name = (name ?? string.Empty).Trim() });

    public bool TryParsePhoneName(string? payload, out string phone, out string name)
    {
        phone = string.Empty;
        name = string.Empty;
        var text = payload?.Trim() ?? string.Empty;
        // Only text starting with '{' is tried as JSON, so other payload kinds skip parsing.
        if (!text.StartsWith('{'))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("phone", out var p)
                || p.ValueKind != JsonValueKind.String)
                return false;
            phone = p.GetString()!.Trim();
            if (doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                name = n.GetString()!.Trim();
            // Success needs at least one digit in the phone, and the name is optional.
            // {"phone":"n/a"} returns false even though phone is set to "n/a".
            return phone.Any(char.IsDigit);
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are caught here.
            return false;
        }
    }
}
