namespace ALDADOR.Core;

/// <summary>
/// Decisions on what the screen shows that need no Windows API: the visual validation zone and
/// the vote over the OCR readings of several prepared variants of one image.
/// </summary>
public static class ScreenReading
{
    /// <summary>
    /// The largest mean grey difference (0–255) at which a zone still matches its reference.
    /// </summary>
    public const double MaximumMeanDifference = 16;

    public static bool Matches(byte[] current, byte[] reference) =>
        current.Length == reference.Length && current.Length > 0 &&
        current.Zip(reference, (a, b) => Math.Abs(a - b)).Average() <= MaximumMeanDifference;

    /// <summary>
    /// Windows OCR gives no confidence, so it is the share of variants that read the amount. A
    /// variant that read digits but no valid amount (a sign, a second amount) blocks the reading,
    /// and so do two different amounts; a variant that read no digits only lowers the confidence.
    /// </summary>
    public static (string Text, long? Cents, float Confidence) Vote(IReadOnlyList<string> texts, long maximumCents)
    {
        var readings = texts.Select(text => (Text: text, Cents: AmountValidator.TryParse(text, maximumCents, out var cents) ? cents : (long?)null)).ToArray();
        var amounts = readings.Where(r => r.Cents is not null).Select(r => r.Cents).Distinct().ToArray();
        var blocked = readings.Any(r => r.Cents is null && r.Text.Any(char.IsAsciiDigit));
        var text = readings.FirstOrDefault(r => r.Cents is not null || r.Text.Trim().Length > 0).Text ?? "";
        if (blocked || amounts.Length != 1 || readings.Length == 0) return (text, null, 0f);
        return (text, amounts[0], readings.Count(r => r.Cents == amounts[0]) / (float)readings.Length);
    }
}
