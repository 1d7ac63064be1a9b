/*
 * Runs one cash payment at a time against a BriraRix device and saves every state change to a
 * journal before the next step. Starting, polling, cancelling, recovering, demo-fault handling and
 * archiving all serialize through a one-slot semaphore. StartAsync, ResolveDemoFaultAsync,
 * CancelAsync and RecoverAsync release it and then call PollAsync, which takes it again. PollAsync
 * reads the device, classifies the snapshot through PaymentRules and runs the configured POS
 * actions only once the payment is Paid. It saves progress after each action so that a restart
 * resumes instead of repeating. Load restores a pending record from the journal, and StopAsync
 * blocks new work after the running call finishes.
 */
using System.Security.Cryptography;

namespace ALDADOR.Core;

/// <summary>
/// One device reading. State is a device code compared against literal letters in the coordinator.
/// OperationId is empty in snapshots the coordinator builds itself when no device operation exists.
/// </summary>
public sealed record DeviceSnapshot(string OperationId, string State, long Total, long TotalIn, long TotalOut, long ChangeUnavailable, bool WithError, DateTimeOffset ObservedAt);
/// <summary>
/// Immutable payment state, changed only through `with` copies that Persist saves whole.
/// </summary>
public sealed record PaymentRecord
{
    public int Version { get; init; } = 1;
    public float? OcrConfidence { get; init; }
    /// <summary>
    /// Fresh hex GUID per record. It is passed to the device as the alias when the operation is
    /// created, and ArchiveAsync matches it against expectedId.
    /// </summary>
    public string LocalId { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public ConnectionSettings Connection { get; init; } = new("", 443, "", "ALDADOR-01");
    public long AmountCents { get; init; }
    public string? OperationId { get; init; }
    public PaymentState State { get; init; } = PaymentState.Queued;
    /// <summary>
    /// Once set, PollAsync no longer creates a device operation for this record.
    /// </summary>
    public bool CancelIntent { get; init; }
    /// <summary>
    /// PollAsync ORs this with the earlier value on later polls, so once true it stays true.
    /// </summary>
    public bool Imported { get; init; }
    public bool Archived { get; init; }
    public DeviceSnapshot? Snapshot { get; init; }
    public PosTarget? Target { get; init; }
    public PosAction[] Actions { get; init; } = [];
    /// <summary>
    /// Index of the next POS action to run. It is saved after each non-delay action so that a
    /// resumed run skips the finished ones.
    /// </summary>
    public int ActionsCompleted { get; init; }
    public string Message { get; init; } = "";
}

public sealed class PaymentCoordinator
{
    private IBriraRix device; private IPaymentJournal journal; private IAudit audit; private IPosActions actions;
    /// <summary>
    /// Null means no licence check. It is only consulted for non-demo connections, both at start
    /// and again right before the device operation is created.
    /// </summary>
    private Func<bool>? authorizeStart;
    /// <summary>
    /// Only one operation may touch Current or the device at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// True after Load found a pending record or after RecoverAsync. It lets a Paid record that is
    /// already ActionsUncertain proceed to POS actions.
    /// </summary>
    private bool recovered;
    private bool stopping;
    public PaymentCoordinator(IBriraRix device, IPaymentJournal journal, IAudit audit, IPosActions actions, Func<bool>? authorizeStart = null)
    { this.device = device; this.journal=journal; this.audit=audit; this.actions=actions; this.authorizeStart=authorizeStart; }


    /// <summary>
    /// Sets the flag first, then acquires and releases the gate, so the call returns only after the
    /// current holder finishes. Later operations fail in EnsureRunning, and the flag is never
    /// cleared.
    /// </summary>
    public async Task StopAsync()
    {
        stopping = true;
        await gate.WaitAsync();
        gate.Release();
    }
    private void EnsureRunning()
    {
        if (stopping) throw new InvalidOperationException("ALDADOR wird beendet. Keine neue Geräteaktion möglich.");
    }
    public PaymentRecord? Current { get; private set; }
    /// <summary>
    /// A non-archived record blocks StartAsync until it is archived or completed.
    /// </summary>
    public bool HasPending => Current is { Archived:false };
    public bool IsStarting { get; private set; }
    public event Action<PaymentRecord>? Changed;
    public void Load()
    {
        Current = journal.Load(); recovered = HasPending;
        if (HasPending)
        {
            // A record saved mid-dispense or mid-cancel is downgraded to ActionsUncertain, so the
            // device result is checked again instead of being assumed.
            var safe = Current.State is PaymentState.Dispensing or PaymentState.CancelRequested ? PaymentState.ActionsUncertain : Current.State;
            Persist(Current with { State = safe, Message = "Wiederanlauf: Geräteergebnis prüfen. POS-Aktionen werden nicht wiederholt." });
        }
    }
    /// <summary>
    /// The journal is saved first. If Save throws, Current, the audit log and Changed subscribers
    /// all keep the previous record.
    /// </summary>
    private void Persist(PaymentRecord record)
    {
        journal.Save(record); Current = record;
        audit.Write("payment.state", record.LocalId, record.AmountCents, record.State.ToString());
        Changed?.Invoke(record);
    }
    public async Task StartAsync(long cents, AppSettings settings, PosTarget? target = null, CancellationToken ct = default, float? ocrConfidence = null)
    {
        // IsStarting stays true while validation runs under the gate. It is reset before polling
        // begins.
        await gate.WaitAsync(ct); IsStarting = true; var started = false;
        try
        {
            EnsureRunning();
            if (HasPending) throw new InvalidOperationException("Laufenden Vorgang erst beenden, prüfen oder archivieren.");
            if (!settings.Connection.Demo) { EnsureRunning(); if (authorizeStart != null && !authorizeStart()) throw new InvalidOperationException("Keine gültige Lizenz. Nur Demo-Modus verfügbar."); }
            if (cents <= 0) throw new InvalidOperationException("Betrag muss größer als 0 sein.");
            // Demo rejects 100 cents or less, so 100 fails and 101 passes.
            if (settings.Connection.Demo && cents <= 100) throw new InvalidOperationException("Demo: bitte mindestens 2 Euro wählen.");
            // With no OCR value, demo records 100 and live records null.
            float? confidence = ocrConfidence ?? (settings.Connection.Demo ? 100f : null);
            // Actions are copied only when they are enabled and a target is given. Otherwise the
            // array is empty and a Paid result goes straight to Completed.
            Current = new PaymentRecord {
                Connection = settings.Connection, AmountCents = cents,
                Target = target, Actions = settings.ActionsEnabled && target is not null ? settings.Actions : [],
                OcrConfidence = confidence, Message = Message(PaymentState.Queued)};
            // The flag is set only after the record is saved, so failed validation never triggers
            // a poll. Exceptions from the poll surface from StartAsync.
            Persist(Current); started=true;
        }
        finally { IsStarting = false; gate.Release(); if (started) await PollAsync(ct); }
    }
    public async Task PollAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            EnsureRunning();
            if (!HasPending) return;
            // A cancel intent that has not been sent to the device yet.
            if (Current!.CancelIntent && Current.State != PaymentState.CancelRequested)
            {
                // The device never received an operation, so the record is marked Cancelled
                // locally with a synthetic empty snapshot and the device is not contacted.
                if (Current.OperationId == null) { var never = new DeviceSnapshot(Current.OperationId ?? "", "F", 0, 0, 0, 0, false, DateTimeOffset.UtcNow); Persist(Current with { Snapshot = never, State = PaymentState.Cancelled, Message = PaymentRules.PosActionsAllowed(Current.State==PaymentState.Cancelled) ? Message(Current.State) : "Abbruch bestätigt. Quittierung außerhalb von ALDADOR prüfen." }); return; }
                // If the device cancel throws, the outer handler saves ActionsUncertain instead of
                // CancelRequested.
                await device.CancelAsync(Current.OperationId, ct); Persist(Current with { State = PaymentState.CancelRequested, Message = Message(PaymentState.CancelRequested) });
            }
            if (Current.OperationId == null)
            {
                // Looks the operation up by alias before creating one, so a crash between device
                // creation and saving does not create a second sale.
                var found = await device.FindByAliasAsync(Current, ct);
                if (found != null) Persist(Current with { OperationId = found, State = PaymentState.OutcomeUnknown, Message = Message(PaymentState.Queued) });
                else if (!Current.CancelIntent)
                {
                    // Create only once.
                    if (!Current.Connection.Demo && authorizeStart != null && !authorizeStart()) throw new InvalidOperationException("Keine gültige Lizenz. Nur Demo-Modus verfügbar.");
                    var snap = await device.AskAsync(await device.StartAsync(Current.AmountCents, Current.LocalId, ct), ct);
                    // On an error or state "P", a cancel is sent before the snapshot is saved.
                    if (snap.WithError || snap.State == "P") await device.CancelAsync(snap.OperationId, ct);
                    Persist(Current with { OperationId = snap.OperationId, Snapshot = snap, State = PaymentRules.Classify(Current with { OperationId = snap.OperationId }, snap), Imported = PaymentRules.DispenseStarted(snap, Current.AmountCents), Message = Message(PaymentState.Queued) });
                    return;
                }
                else
                {
                    // Cancel was requested before the device ever created the operation.
                    var snap = new DeviceSnapshot("", "F", 0, 0, 0, 0, false, DateTimeOffset.UtcNow);
                    Persist(Current with { OperationId = snap.OperationId, Snapshot = snap, State = PaymentState.Cancelled, Message = PaymentRules.PosActionsAllowed(Current.State==PaymentState.Cancelled) ? Message(Current.State) : "Abbruch bestätigt. Quittierung außerhalb von ALDADOR prüfen." });
                    return;
                }
            }
            var snapshot = await device.AskAsync(Current.OperationId!, ct);
            var state = PaymentRules.Classify(Current with { Snapshot = snapshot }, snapshot);
            // The OR keeps Imported true once dispensing was seen in any earlier snapshot.
            Persist(Current with { Snapshot = snapshot, State = state, Imported = PaymentRules.DispenseStarted(snapshot, Current.AmountCents) || Current.Imported, Message = Message(state) });
            // The BriraRixException rethrown here is caught by the outer handler, which saves the
            // record again as ActionsUncertain.
            if (snapshot.WithError && state is PaymentState.Failed or PaymentState.ActionsUncertain && PaymentRules.PosActionsAllowed(Current.State==PaymentState.Cancelled))
                try { await device.CancelAsync(Current.OperationId!, ct); }
                catch (BriraRixException ex)
                {
                    Persist(Current with { Message = ex.Message + " Nach Wiederanlauf erneut prüfen." + (Current.OperationId == null ? " " : "") });
                    throw;
                }
            // The loop body runs at most once, and only when ActionsCompleted > 0. POS actions
            // that already ran on a cancelled, failed or uncertain payment leave the record
            // ActionsUncertain and raise an error.
            if (state is PaymentState.Cancelled or PaymentState.Failed or PaymentState.ActionsUncertain && PaymentRules.Confirmation(PaymentRules.Classify(Current, snapshot))==Confirmation.NeedsOperator && PaymentRules.PosActionsAllowed(Current.State==PaymentState.Cancelled))
                for (int n = 0; n < Current.ActionsCompleted; n++)
                {
                    Persist(Current with { State = PaymentState.ActionsUncertain, Message = Message(PaymentState.ActionsUncertain) });
                    throw new InvalidOperationException("Abgeschlossener POS-Ablauf erreicht. Keine weitere Kassenaktion ausgeführt.");
                }
            if (state != PaymentState.Paid) return;
            // Without recovery, a Paid result on a record already marked ActionsUncertain runs no
            // actions.
            if (Current.State == PaymentState.ActionsUncertain && !recovered)
                throw new InvalidOperationException("POS-Ablauf bereits abgeschlossen. Erweiterter POS-Text wird nicht erneut gesendet.");
            // Resumes at the saved index. For example, with three actions and ActionsCompleted =
            // 1, only indexes 1 and 2 run.
            for (var done = Current.ActionsCompleted; done < Current.Actions.Length; done++)
            {
                var action = Current.Actions[done];
                // Actions aimed at screen coordinates skip the foreground-window check.
                if (!action.ScreenCoordinates && !await actions.IsTargetWindowActiveAsync(Current.Target!, ct)) throw new InvalidOperationException("POS-Fenster nicht im Vordergrund.");
                var completed = Current with { ActionsCompleted = done };
                // ActionsRunning is saved with the count of the action not yet confirmed, so a
                // crash during it leaves that action unconfirmed.
                Persist(completed with { State = PaymentState.ActionsRunning, Message = "POS-Aktion wird ausgeführt." });
                await actions.ExecuteAsync(Current.Target!, action, ct);
                // A delay does not advance the saved count. The next action's save covers it: for
                // [Click, Delay, Click], the last save stores 3.
                if (action.Kind == ActionKind.Delay) continue;
                Persist(completed with { ActionsCompleted = done + 1 });
            }
            Persist(Current with { ActionsCompleted = Current.Actions.Length, State = PaymentState.Completed, Archived = true, Message = "Abschlussaktion gesendet." });
            // The record is saved as Completed and Archived, then the journal is cleared and
            // Current dropped.
            await journal.ClearAsync();
            Current = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any error except cancellation leaves the record ActionsUncertain. A cancellation
            // token keeps the last saved state.
            if (Current != null) Persist(Current with { State = PaymentState.ActionsUncertain, Message = PaymentRules.ResultIsAmbiguous(ex)
                ? "Geräteergebnis prüfen. Ein falsches Gerätefehlersignal führt keine POS-Aktionen aus." : ex.Message });
            throw;
        }
        finally { gate.Release(); }
    }
    public async Task ResolveDemoFaultAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            EnsureRunning();
            // Requires a pending demo record with a known operation and a device implementing
            // IDemoFaultRecovery.
            if (!HasPending || !Current!.Connection.Demo || device is not IDemoFaultRecovery demo || Current.OperationId == null) throw new InvalidOperationException("Nur für simulierte Demo-Fehler verfügbar.");
            var snapshot = await device.AskAsync(Current.OperationId, ct);
            if (snapshot.OperationId != Current.OperationId || snapshot.State != "F" || !snapshot.WithError)
                throw new InvalidOperationException("Kein bestätigter Demo-Fehler vorhanden.");
            // CancelRequested is saved before the refund is requested, so an interrupted refund
            // reloads as ActionsUncertain.
            Persist(Current with { CancelIntent = true, State = PaymentState.CancelRequested, Snapshot = snapshot, Message = "DEMO: vollständige Rückzahlung wird simuliert." });
            await demo.RefundFaultAsync(Current.OperationId, ct);
        }
        finally { gate.Release(); }
        await PollAsync(ct);
    }
    public async Task CancelAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            EnsureRunning();
            // Returns without polling when there is no record, and likewise below when the cancel
            // is settled locally.
            if (Current == null) return;
            if (Current.OperationId == null) {
                var seen = await device.FindByAliasAsync(Current, ct);
                // No device operation exists under the alias, so the cancel completes locally
                // without a device call.
                if (seen == null) { var never = new DeviceSnapshot("", "F", 0, 0, 0, 0, false, DateTimeOffset.UtcNow); Persist(Current with { OperationId = never.OperationId, Snapshot = never, State = PaymentState.Cancelled, Message = Message(PaymentState.Cancelled) }); return; }
                Persist(Current with { OperationId = seen, State = PaymentState.CancelRequested, CancelIntent = true, Message = "Abbruch wird gesendet." });
            }
            else Persist(Current with { CancelIntent = true, State = PaymentState.CancelRequested, Message = "Abbruch wird gesendet." });
            // Uses the operation ID just saved, whether it was found by alias or already known.
            await device.CancelAsync(Current.OperationId!, ct);
        }
        finally { gate.Release(); }
        await PollAsync(ct);
    }
    public async Task RecoverAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            EnsureRunning();
            // Recovery is set before the alias lookup, so it holds even if that lookup throws.
            if (!HasPending) return; recovered = true;
            if (Current!.OperationId == null)
            {
                var seen = await device.FindByAliasAsync(Current, ct);
                // Recovery never creates a new sale. A record without a device operation needs the
                // alias lookup to succeed.
                if (seen == null) throw new InvalidOperationException("Kein eindeutiger Vorgang in der Bewegungsliste. Am BriraRix prüfen; es wird kein neuer Verkauf angelegt.");
                Persist(Current with { OperationId = seen, State = PaymentState.OutcomeUnknown, Message = "Vorgang über Terminal und Alias wiedergefunden. Status wird abgeglichen." });
            }
        }
        finally { gate.Release(); }
        await PollAsync(ct);
    }
    public async Task ArchiveAsync(bool manuallyCheckedPos = false, string? expectedId = null)
    {
        await gate.WaitAsync();
        try
        {
            EnsureRunning();
            if (!HasPending) return;
            // A mismatched ID returns silently, so archiving a record that was already replaced
            // has no effect.
            if (expectedId != null && Current!.LocalId != expectedId) return;
            // Beyond CanArchive, an operator may archive an ActionsUncertain record only if POS
            // was checked manually, dispensing was seen, the last snapshot has state "F" and it
            // classifies as Paid.
            if (!PaymentRules.CanArchive(Current!) && !(manuallyCheckedPos && Current!.State == PaymentState.ActionsUncertain && Current.Imported && Current.Snapshot is { State:"F" } s && PaymentRules.Classify(Current, s)==PaymentState.Paid)) throw new InvalidOperationException("Geräteergebnis ist noch ungeklärt. Neue Zahlung bleibt gesperrt.");
            // The archived record stays in the journal but no longer counts as pending, which
            // unblocks StartAsync.
            Persist(Current with { Archived = true });
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// States not listed fall through to a generic text asking the operator to clarify.
    /// </summary>
    static string Message(PaymentState state) => state switch {
        PaymentState.AcceptingCash => "Bitte Geld einwerfen.",
        PaymentState.Dispensing => "Betrag erreicht. Abschluss und Rückgeld abwarten.",
        PaymentState.CancelRequested => "Abbruch angefordert. Rückzahlung abwarten.",
        PaymentState.Cancelled => "Abgebrochen – vollständige Rückzahlung bestätigt.",
        PaymentState.Paid => "Zahlung finanziell bestätigt. Verarbeitung wird quittiert.",
        PaymentState.Queued => "BriraRix bereitet den Vorgang vor."
        , _ => "Klärung erforderlich. Keine automatische Kassenbestätigung."
    };
}
