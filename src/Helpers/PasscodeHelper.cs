using SalonManagement.Data;
using SalonManagement.Models;

namespace SalonManagement.Helpers;

/// <summary>Staff sign-in passcodes: four digits, unique per employee, stored as SeedData's hash (compared ignoring case, as the repository does).</summary>
public static class PasscodeHelper
{
    public static string Hash(string passcode) => SeedData.HashPasscode(passcode);

    public static bool IsFourDigit(string? passcode)
        => passcode is { Length: 4 } && passcode.All(char.IsAsciiDigit);

    /// <summary>True when an employee other than <paramref name="exceptEmployeeId"/> already uses the passcode.</summary>
    public static bool IsTaken(string passcode, IEnumerable<Employee> employees, int? exceptEmployeeId)
    {
        var hash = Hash(passcode);
        return employees.Any(e => e.Id != exceptEmployeeId
            && string.Equals(e.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The first passcode from 1000 up that no employee uses.</summary>
    public static string SuggestUnused(IEnumerable<Employee> employees)
    {
        var used = employees.Select(e => e.PasscodeHash).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var n = 1000; n <= 9999; n++)
            if (!used.Contains(Hash(n.ToString())))
                return n.ToString();
        return string.Empty;
    }
}
