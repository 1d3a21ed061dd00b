/*
 * Fixed support phone text; Line embeds the same number as Phone.
 */
namespace SalonManagement.Helpers;

/// <summary>Customer-facing support contact.</summary>
public static class SupportContact
{
    public const string Phone = "555 010 0123";

    public const string Line = "Need help? Call 555 010 0123";
}
