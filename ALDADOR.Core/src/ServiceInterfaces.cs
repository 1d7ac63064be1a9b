/*
 * Contracts the core works through. They cover device commands keyed by an operation id string,
 * storage of at most one current payment record, screen actions against a target window, audit
 * entries with optional transaction, amount and detail, and a refund hook for demo faults.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ALDADOR.Core;

public interface IBriraRix
{
    Task TestAsync(CancellationToken ct);
    Task<bool> DiagnosisAsync(CancellationToken ct);
    Task<string?> ExecutingAsync(CancellationToken ct);
    Task<string> StartAsync(long cents, string alias, CancellationToken ct);
    Task AcknowledgeAsync(string id, CancellationToken ct);
    Task<DeviceSnapshot> AskAsync(string id, CancellationToken ct);
    Task CancelAsync(string id, CancellationToken ct);
    Task ImportAsync(string id, CancellationToken ct);
    Task<string?> FindByAliasAsync(PaymentRecord record, CancellationToken ct);
}

public interface IPaymentJournal
{
    /// <summary>
    /// Null when no record is stored.
    /// </summary>
    PaymentRecord? Load();
    void Save(PaymentRecord record);
    Task ClearAsync();
}

public interface IPosActions
{
    Task ExecuteAsync(PosTarget target, PosAction action, CancellationToken ct);
    Task<bool> IsTargetWindowActiveAsync(PosTarget target, CancellationToken ct);
}

public interface IAudit
{
    /// <summary>
    /// Only the event name is required; the other fields default to null.
    /// </summary>
    void Write(string eventName, string? transaction = null, long? cents = null, string? detail = null);
}

public interface IDemoFaultRecovery
{
    Task RefundFaultAsync(string operationId, CancellationToken ct);
}
