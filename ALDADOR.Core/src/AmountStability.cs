namespace ALDADOR.Core;

/// <summary>
/// Confirms an OCR amount once the same amount was seen three times in a row, each at or above
/// the minimum confidence, the first at most two seconds before the third. No amount, a lower
/// confidence or another amount starts over.
/// </summary>
public sealed class AmountStability
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(2);
    private readonly Queue<DateTimeOffset> sightings = new();
    private long? amount;

    public bool Observe(long? cents, float confidence, float minimumConfidence, DateTimeOffset at)
    {
        var sighted = cents is not null && confidence >= minimumConfidence;
        if (!sighted || cents != amount) sightings.Clear();
        amount = sighted ? cents : null;
        if (!sighted) return false;
        sightings.Enqueue(at);
        while (at - sightings.Peek() > Window) sightings.Dequeue();
        return sightings.Count >= 3;
    }
}
