/*
 * Checks Russian taxpayer numbers: Normalize strips non-digits, then IsValid checks the length and
 * recomputes each check digit as a weighted sum of the earlier digits.
 */
namespace CalsaZa.Contracts;

public static class Inn
{
    /// <summary>
    /// Weights for the first nine digits of a 10-digit number, checked against digit 9.
    /// </summary>
    private static readonly int[] Coeff10 = [2, 4, 10, 3, 5, 9, 4, 6, 8];

    // Two checksums for 12-digit inn per ФНС "Контрольные соотношения для
    // проверки корректности ИНН": first checksum takes digits 0–9, second 0–10.
    private static readonly int[] Coeff12First = [7, 2, 4, 10, 3, 5, 9, 4, 6, 8];
    private static readonly int[] Coeff12Second = [3, 7, 2, 4, 10, 3, 5, 9, 4, 6, 8];

    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // Keeps only ASCII 0–9, so "77-07 083893" becomes "7707083893".
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 0 ? null : digits;
    }

    public static bool IsValid(string? raw)
    {
        var inn = Normalize(raw);
        if (inn is null || inn.Length is not (10 or 12)) return false;
        // Degenerate all-zero inn passes the checksum (sum of zero digits = 0 and
        // zero remainder is what a zero check digit expects) but corresponds to no
        // real taxpayer. Reject both explicitly rather than leaning on the
        // coincidence that the checksum arithmetic lands on zero.
        if (inn.All(c => c == '0')) return false;
        // For 12 digits, both check digits must match.
        return inn.Length == 10
            ? WeightedMod(inn, Coeff10) == Digit(inn, 9)
            : WeightedMod(inn, Coeff12First) == Digit(inn, 10)
              && WeightedMod(inn, Coeff12Second) == Digit(inn, 11);
    }

    private static int WeightedMod(string inn, int[] coefficients)
    {
        var sum = 0;
        for (var i = 0; i < coefficients.Length; i++) sum += Digit(inn, i) * coefficients[i];
        // A remainder of 10 maps to check digit 0: a sum of 131 gives 131 % 11 = 10, then 0.
        return sum % 11 % 10;
    }

    /// <summary>
    /// Assumes Normalize left only ASCII digits, so subtracting '0' yields 0–9.
    /// </summary>
    private static int Digit(string inn, int index) => inn[index] - '0';
}
