using System.Windows.Media.Imaging;

namespace SalonManagement.Services.Interfaces;

public interface IQrCodeService
{
    /// <summary>
    /// May return null. size defaults to 256.
    /// </summary>
    BitmapSource? GenerateQrImage(string payload, int size = 256);
    /// <summary>
    /// Takes raw pixels plus width and height. It may return null.
    /// </summary>
    string? DecodeQrFromPixels(byte[] pixels, int width, int height);

    /// <summary>
    /// Every builder here is synchronous and returns a string.
    /// </summary>
    string CreateGiftCardPayload(string code);
    string CreateCheckInPayload(string qrCode);
    /// <summary>Payload of an employee login QR code.</summary>
    string CreateLoginPayload(int employeeId, string token);
    /// <summary>(EmployeeId, Token) of a login payload, or null.</summary>
    (int? EmployeeId, string Token)? ParseLoginPayload(string payload);

    /// <summary>Payload of a printed customer-card QR code with phone and name.</summary>
    string CreatePhoneNamePayload(string? phone, string? name);
    /// <summary>
    /// Returns a bool and gives phone and name through out parameters. payload may be null.
    /// </summary>
    bool TryParsePhoneName(string? payload, out string phone, out string name);
}
