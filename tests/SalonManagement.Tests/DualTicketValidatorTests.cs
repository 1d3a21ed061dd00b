/*
 * Checks that DualTicketValidator.Validate returns null for an acceptable split ticket and a
 * non-null result otherwise, given a flag, a tip total, and per-technician amounts and tips.
 */
using SalonManagement.Validators;

namespace SalonManagement.Tests;

public class DualTicketValidatorTests
{
    [Fact]
    public void Validate_accepts_a_split_whose_tips_match_the_total()
    {
        // The tips are 10.01 + 9.98 = 19.99, a cent under the 20 total, and the split is still
        // accepted.
        Assert.Null(DualTicketValidator.Validate(true, 20m, new[] { 30m, 25m }, new[] { 10.01m, 9.98m }));
    }

    [Fact]
    public void Validate_rejects_one_technician_negative_amounts_and_tips_off_the_total()
    {
        Assert.NotNull(DualTicketValidator.Validate(true, 0m, new[] { 30m }, Array.Empty<decimal>()));
        Assert.NotNull(DualTicketValidator.Validate(true, 0m, new[] { 30m, -1m }, new[] { 0m, 0m }));
        Assert.NotNull(DualTicketValidator.Validate(true, 20m, new[] { 30m, 25m }, new[] { 10m, 5m }));
    }
}
