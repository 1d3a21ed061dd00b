namespace SalonManagement.Services.Subscription;

/// <summary>
/// The Microsoft Store certification account: Salon ID MSSTORE, user "storetester", phone 5550001234,
/// PIN and SMS code 2468 (the defaults CloudRegisterViewModel fills in). It links without the cloud;
/// its access comes from its cached subscription profile, as any salon's does.
/// </summary>
public static class StoreTesterAccounts
{
    private const string StoreId = "MSSTORE";
    private const string Username = "storetester";
    private const string Phone = "5550001234";
    private const string Code = "2468";

    public static bool IsTesterStore(string? storeId)
        => string.Equals((storeId ?? string.Empty).Trim(), StoreId, StringComparison.OrdinalIgnoreCase);

    public static bool Matches(string? storeId, string? username, string? phone, string? passcode)
        => IsTesterStore(storeId)
           && string.Equals((username ?? string.Empty).Trim(), Username, StringComparison.OrdinalIgnoreCase)
           && Digits(phone) == Phone
           && Digits(passcode) == Code;

    /// <summary>False when the store is not the tester store (the cloud handles the request).</summary>
    public static bool TryHandleOtpRequest(
        string? storeId, string? username, string? phone, string? passcode, out bool ok, out string message)
    {
        ok = false;
        message = string.Empty;
        if (!IsTesterStore(storeId)) return false;

        ok = Matches(storeId, username, phone, passcode);
        message = ok
            ? "Store tester account: SMS code " + Code + " filled in."
            : "Store tester account: username, phone or passcode does not match.";
        return true;
    }

    private static string Digits(string? s) => new((s ?? string.Empty).Where(char.IsDigit).ToArray());
}
