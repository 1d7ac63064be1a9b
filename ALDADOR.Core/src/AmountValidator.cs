using System.Globalization;
using System.Text.RegularExpressions;

namespace ALDADOR.Core;

/// <summary>
/// Reads one positive euro amount in German notation, such as "12,50 €", "EUR 12,50" or
/// "1.234,56". Anything else (a sign, brackets, a second amount, digits split by spaces, one
/// decimal, another currency or word, a currency on both sides, zero or more than the maximum)
/// gives no amount.
/// </summary>
public static partial class AmountValidator
{
    [GeneratedRegex(@"\A\s*(?:(?<before>€|EUR|Euro)\s*)?(?<euros>[0-9]{1,3}(?:\.[0-9]{3}){1,4}|[0-9]{1,15})(?:\s*,\s*(?<cents>[0-9]{2}))?\s*(?<after>€|EUR|Euro)?\s*\z", RegexOptions.IgnoreCase)]
    private static partial Regex Amount();

    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public static bool TryParse(string text, long maximumCents, out long cents)
    {
        cents = 0;
        var match = Amount().Match(text);
        if (!match.Success || (match.Groups["before"].Success && match.Groups["after"].Success)) return false;
        var value = long.Parse(match.Groups["euros"].Value.Replace(".", ""), CultureInfo.InvariantCulture) * 100
            + (match.Groups["cents"].Success ? int.Parse(match.Groups["cents"].Value, CultureInfo.InvariantCulture) : 0);
        if (value <= 0 || value > maximumCents) return false;
        cents = value;
        return true;
    }

    /// <summary>
    /// German text that TryParse reads back: 1250 gives "12,50 €", 123456 gives "1.234,56 €".
    /// </summary>
    public static string Format(long cents) => (cents / 100m).ToString("#,##0.00", German) + " €";
}
