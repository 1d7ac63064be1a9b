using ALDADOR.Core;

namespace ALDADOR.Infrastructure;

/// <summary>
/// The built-in cash machine simulator of demo mode. Operations keep their own amounts in cents:
/// inserted cash counts into TotalIn; once the total is covered the machine dispenses for one more
/// query and then finishes with the change in TotalOut. A cancel or a fault refund pays back all
/// that was inserted. Given a file, it keeps its operations there across restarts, as a device
/// does; Offline stays in memory.
/// </summary>
public sealed class DemoBriraRix : IBriraRix, IDemoFaultRecovery
{
    private const int UnknownOperation = 3, OperationFinished = 4;

    private sealed record Stored(long NextId, List<Operation> Operations);

    private sealed class Operation(string id, string alias, long total)
    {
        public string Id { get; } = id;
        public string Alias { get; } = alias;
        public long Total { get; } = total;
        public string State { get; set; } = "E";
        public long TotalIn { get; set; }
        public long TotalOut { get; set; }
        public long ChangeUnavailable { get; set; }
        public bool WithError { get; set; }
        public bool Dispensing { get; set; }
    }

    private readonly object sync = new();
    private readonly List<Operation> operations = [];
    private readonly string? file;
    private long nextId = 1000;

    public DemoBriraRix(string? file = null)
    {
        this.file = file;
        if (file is not null && AtomicJson.Load<Stored>(file) is { } stored) (nextId, operations) = (stored.NextId, stored.Operations);
    }

    /// <summary>
    /// While set, every call fails as an unreachable device would.
    /// </summary>
    public bool Offline { get; set; }

    private T Use<T>(Func<T> call)
    {
        lock (sync)
        {
            if (Offline) throw new BriraRixException("DEMO: BriraRix nicht erreichbar (Netzwerk getrennt).");
            return call();
        }
    }

    private void Save() { if (file is not null) AtomicJson.Save(file, new Stored(nextId, operations)); }

    private T Change<T>(Func<T> call) => Use(() =>
    {
        var result = call();
        Save();
        return result;
    });

    private Operation Find(string id) => operations.FirstOrDefault(o => o.Id == id) ?? throw new BriraRixException("DEMO: Vorgang unbekannt.", UnknownOperation);

    private Operation Executing() => operations.LastOrDefault(o => o.State == "E") ?? throw new InvalidOperationException("Demo zuerst starten.");

    /// <summary>
    /// Inserts cash into the executing operation.
    /// </summary>
    public void Insert(long cents) => Change(() => Executing().TotalIn += cents);

    /// <summary>
    /// Ends the executing operation with a device error: the change could not be paid.
    /// </summary>
    public void FailChange() => Change(() =>
    {
        var operation = Executing();
        operation.State = "F";
        operation.WithError = true;
        operation.ChangeUnavailable = Math.Max(0, operation.TotalIn - operation.Total);
        return operation;
    });

    public Task TestAsync(CancellationToken ct) => Task.FromResult(Use(() => true));

    public Task<bool> DiagnosisAsync(CancellationToken ct) => Task.FromResult(Use(() => operations.Any(o => o.WithError)));

    public Task<string?> ExecutingAsync(CancellationToken ct) => Task.FromResult(Use(() => operations.LastOrDefault(o => o.State == "E")?.Id));

    public Task<string> StartAsync(long cents, string alias, CancellationToken ct) => Task.FromResult(Change(() =>
    {
        if (cents == 0 || cents == long.MinValue) throw new ArgumentOutOfRangeException(nameof(cents));
        var operation = new Operation((nextId++).ToString(System.Globalization.CultureInfo.InvariantCulture), alias, Math.Abs(cents));
        // A refund pays out at once.
        if (cents < 0) { operation.TotalOut = cents; operation.State = "F"; }
        operations.Add(operation);
        return operation.Id;
    }));

    public Task AcknowledgeAsync(string id, CancellationToken ct) => Task.FromResult(Use(() => Find(id)));

    public Task<DeviceSnapshot> AskAsync(string id, CancellationToken ct) => Task.FromResult(Use(() =>
    {
        var o = Find(id);
        // Only a covered amount moves the operation on, so only then is the file written.
        if (o.State == "E" && o.TotalIn >= o.Total)
        {
            if (o.Dispensing) { o.State = "F"; o.TotalOut = o.Total - o.TotalIn; }
            o.Dispensing = true;
            Save();
        }
        return new DeviceSnapshot(o.Id, o.State, o.Total, o.TotalIn, o.TotalOut, o.ChangeUnavailable, o.WithError, DateTimeOffset.UtcNow);
    }));

    public Task CancelAsync(string id, CancellationToken ct) => Task.FromResult(Change(() =>
    {
        var operation = Find(id);
        if (operation.State == "F") throw new BriraRixException("DEMO: Vorgang bereits abgeschlossen.", OperationFinished);
        operation.TotalOut = -operation.TotalIn;
        operation.State = "F";
        return operation;
    }));

    public Task ImportAsync(string id, CancellationToken ct) => Task.FromResult(Use(() => Find(id)));

    public Task<string?> FindByAliasAsync(PaymentRecord record, CancellationToken ct) => Task.FromResult(Use(() => operations.SingleOrDefault(o => o.Alias == record.LocalId)?.Id));

    public Task RefundFaultAsync(string operationId, CancellationToken ct) => Task.FromResult(Change(() =>
    {
        var operation = Find(operationId);
        operation.TotalOut = -operation.TotalIn;
        operation.ChangeUnavailable = 0;
        operation.WithError = false;
        return operation;
    }));
}
