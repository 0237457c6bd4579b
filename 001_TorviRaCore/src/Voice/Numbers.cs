using System.Text.RegularExpressions;

namespace TorviRa.Core.Voice;

/// <summary>
/// Expands digits into words before phonemising: whole numbers are read as
/// words, and a decimal part as "point" followed by its digits.
/// </summary>
public static class Numbers
{
    private static readonly string[] Small =
    {
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
    };
    private static readonly string[] Tens =
        { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

    private static readonly Regex Number = new(@"[0-9]+(?:\.[0-9]+)?", RegexOptions.Compiled);

    public static string Expand(string text) => Number.Replace(text, m =>
    {
        // The Number pattern allows at most one point, so parts has one or two entries.
        string[] parts = m.Value.Split('.');
        // NumberStyles.None refuses signs and separators; a run of digits too large for long is
        // left unchanged.
        string whole = long.TryParse(parts[0], System.Globalization.NumberStyles.None,
                           System.Globalization.CultureInfo.InvariantCulture, out long n)
            ? Words(n) : m.Value;
        // The decimal part is read digit by digit, so "1.25" gives "one point two five". The words
        // stand apart from letters beside them, so seat "14C" reads "fourteen C", not one word.
        return parts.Length == 2 ? $" {whole} point {Digits(parts[1])} " : $" {whole} ";
    });

    /// <summary>Digit-by-digit reading: "two one zero".</summary>
    public static string Digits(string digits) =>
        string.Join(" ", digits.Where(char.IsAsciiDigit).Select(d => Small[d - '0']));

    public static string Words(long n)
    {
        // Expects n >= 0; a negative value would index out of range. Expand never passes one.
        if (n < 20) return Small[n];
        if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? " " + Small[n % 10] : "");
        foreach (var (divisor, scale) in new[]
                 { (1_000_000_000L, "billion"), (1_000_000L, "million"), (1_000L, "thousand"), (100L, "hundred") })
        {
            if (n >= divisor)
            {
                long rest = n % divisor;
                // "and" is added only for a remainder under a hundred: 1005 is "one thousand and
                // five", 1250 is "one thousand two hundred and fifty".
                return Words(n / divisor) + " " + scale
                       + (rest == 0 ? "" : rest < 100 ? " and " + Words(rest) : " " + Words(rest));
            }
        }
        // Only reached if no branch above returns; every value of 100 or more is handled by the
        // hundred scale.
        return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
