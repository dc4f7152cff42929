/*
 * INN normalisation and check: both lengths, a wrong check digit, all zeros and separators.
 */
using CalsaZa.Contracts;

namespace CalsaZa.Tests.Contracts;

public class InnTests
{
    /// <summary>
    /// The cases cover both valid lengths (10 and 12 digits), separators stripped before the check,
    /// a changed last digit, a changed eleventh digit in a 12-digit number, strings of all zeros of
    /// either length, an 11-digit string, and empty or null input, all of which must be rejected
    /// except the first three.
    /// </summary>
    [Theory]
    [InlineData("7707083893", true)]
    [InlineData("500100732259", true)]
    [InlineData("77-07 083893", true)]
    [InlineData("7707083894", false)]
    [InlineData("500100732258", false)]
    [InlineData("500100732269", false)]
    [InlineData("0000000000", false)]
    [InlineData("000000000000", false)]
    [InlineData("77070838931", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void IsValid_checks_length_and_check_digits(string? raw, bool valid)
    {
        Assert.Equal(valid, Inn.IsValid(raw));
    }

    /// <summary>
    /// Only ASCII digits survive, so a text prefix such as "ИНН: " is dropped, and input with no
    /// digits at all gives null, as null does.
    /// </summary>
    [Theory]
    [InlineData("77-07 083893", "7707083893")]
    [InlineData("ИНН: 7707083893", "7707083893")]
    [InlineData("--", null)]
    [InlineData(null, null)]
    public void Normalize_keeps_ascii_digits_only(string? raw, string? expected)
    {
        Assert.Equal(expected, Inn.Normalize(raw));
    }
}
