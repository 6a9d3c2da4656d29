/*
 * Checks that LicenseClient.FriendlyDate turns an ISO date into a zero-padded day with its ordinal
 * suffix, month name and year, passes unparsable text through unchanged and maps null to empty.
 */
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class FriendlyDateTests
{
    [Theory]
    [InlineData("2026-09-01", "01st September 2026")]
    [InlineData("2026-09-02", "02nd September 2026")]
    [InlineData("2026-09-03", "03rd September 2026")]
    [InlineData("2026-09-13", "13th September 2026")]
    [InlineData("not a date", "not a date")]
    [InlineData(null, "")]
    public void FriendlyDate_GivesTheDaySuffixAndMonthName(string? iso, string expected)
        => Assert.Equal(expected, LicenseClient.FriendlyDate(iso));
}
