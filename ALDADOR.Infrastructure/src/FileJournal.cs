using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

/// <summary>
/// The open payment lives in active.json; finished ones move to history/&lt;LocalId&gt;.json, where
/// Diagnostics.Read finds them.
/// </summary>
public sealed class FileJournal(string folder) : IPaymentJournal
{
    private string Active => Path.Combine(folder, "active.json");

    private void MoveToHistory(PaymentRecord record)
    {
        Directory.CreateDirectory(Path.Combine(folder, "history"));
        File.Move(Active, Path.Combine(folder, "history", record.LocalId + ".json"), true);
    }

    public PaymentRecord? Load() => AtomicJson.Load<PaymentRecord>(Active);

    /// <summary>
    /// A new payment saved over an archived one moves the archived one to the history first.
    /// </summary>
    public void Save(PaymentRecord record)
    {
        if (Load() is { } previous && previous.LocalId != record.LocalId) MoveToHistory(previous);
        AtomicJson.Save(Active, record);
    }

    public Task ClearAsync()
    {
        if (Load() is { } record) MoveToHistory(record);
        return Task.CompletedTask;
    }
}
