using ALDADOR.Core;
using ALDADOR.Infrastructure;

namespace ALDADOR.Tests;

/// <summary>Stands in for the Windows clicks and records them.</summary>
sealed class RecordingActions : IPosActions
{
    public List<PosAction> Done { get; } = [];
    public Task ExecuteAsync(PosTarget target, PosAction action, CancellationToken ct) { Done.Add(action); return Task.CompletedTask; }
    public Task<bool> IsTargetWindowActiveAsync(PosTarget target, CancellationToken ct) => Task.FromResult(true);
}

public sealed class PaymentFlowTests : IDisposable
{
    static readonly PosTarget Till = new(42, 1, 0, "kasse", "Kasse", 800, 600, 96);
    static readonly AppSettings Demo = new() { ActionsEnabled = true, Actions = [new(ActionKind.Click, 10, 20), new(ActionKind.Delay, DelayMs: 1), new(ActionKind.DoubleClick, 30, 40)] };
    readonly TempFolder folder = new();
    readonly DemoBriraRix device = new();
    readonly RecordingActions actions = new();
    bool logging = true;

    PaymentCoordinator Payments(IBriraRix? on = null, Func<bool>? authorizeStart = null)
    {
        var payments = new PaymentCoordinator(on ?? device, new FileJournal(folder["journal"]), new AuditLog(folder.Path, () => logging), actions, authorizeStart);
        payments.Load();
        return payments;
    }

    public void Dispose() => folder.Dispose();

    [Fact]
    public async Task Demo_payment_runs_to_completion_and_is_archived_in_the_history()
    {
        var payments = Payments();
        await payments.StartAsync(1250, Demo, Till);
        Assert.NotNull(payments.Current!.OperationId);
        var id = payments.Current.LocalId;
        device.Insert(500);
        await payments.PollAsync();
        Assert.Equal((PaymentState.AcceptingCash, 500L), (payments.Current.State, payments.Current.Snapshot!.TotalIn));
        device.Insert(750);
        await payments.PollAsync();
        Assert.Equal(PaymentState.Dispensing, payments.Current.State);
        Assert.Empty(actions.Done);
        await payments.PollAsync();
        Assert.Null(payments.Current);
        Assert.Equal(Demo.Actions, actions.Done);
        Assert.True(File.Exists(folder[$"journal/history/{id}.json"]));
        Assert.False(File.Exists(folder["journal/active.json"]));
        var entry = Assert.Single(Diagnostics.Read(folder.Path).Payments);
        Assert.Equal((id, "Erfolgreich"), (entry.LocalId, entry.Status));
        Assert.Contains($"\"transaction\":\"{id}\"", File.ReadAllText(folder["logs/aldador.jsonl"]));
    }

    [Fact]
    public async Task Cancels_refund_everything_inserted_and_become_archivable()
    {
        var payments = Payments();
        await payments.StartAsync(1250, Demo);
        device.Insert(500);
        await payments.CancelAsync();
        Assert.Equal((PaymentState.Cancelled, -500L), (payments.Current!.State, payments.Current.Snapshot!.TotalOut));
        Assert.True(PaymentRules.CanArchive(payments.Current));
        await payments.ArchiveAsync();
        Assert.False(payments.HasPending);
        await payments.StartAsync(900, Demo);
        await payments.CancelAsync();
        Assert.Equal(PaymentState.Cancelled, payments.Current!.State);
        Assert.True(PaymentRules.CanArchive(payments.Current));
        Assert.Single(Directory.GetFiles(folder["journal/history"]));
    }

    [Fact]
    public async Task A_change_fault_needs_attention_until_the_demo_refund()
    {
        var payments = Payments();
        await payments.StartAsync(1250, Demo);
        device.Insert(2000);
        device.FailChange();
        await payments.PollAsync();
        Assert.Equal(PaymentState.NeedsAttention, payments.Current!.State);
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.ArchiveAsync());
        await payments.ResolveDemoFaultAsync();
        Assert.Equal((PaymentState.Cancelled, -2000L), (payments.Current!.State, payments.Current.Snapshot!.TotalOut));
    }

    [Fact]
    public async Task A_restart_while_dispensing_is_uncertain_until_recovered()
    {
        var simulator = new DemoBriraRix(folder["demo-brirarix.json"]);
        var before = Payments(simulator);
        await before.StartAsync(1250, Demo, Till);
        simulator.Insert(1250);
        await before.PollAsync();
        var after = Payments(new DemoBriraRix(folder["demo-brirarix.json"]));
        Assert.Equal(PaymentState.ActionsUncertain, after.Current!.State);
        await after.RecoverAsync();
        Assert.Null(after.Current);
        Assert.Equal(Demo.Actions, actions.Done);
    }

    [Fact]
    public async Task Offline_demo_device_leaves_the_outcome_unknown()
    {
        var payments = Payments();
        await payments.StartAsync(1250, Demo);
        device.Offline = true;
        await Assert.ThrowsAsync<BriraRixException>(() => payments.PollAsync());
        Assert.Equal(PaymentState.ActionsUncertain, payments.Current!.State);
        Assert.StartsWith("Geräteergebnis prüfen", payments.Current.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.StartAsync(900, Demo));
    }

    [Fact]
    public async Task Real_start_needs_authorization_then_runs_through_the_client()
    {
        var real = Demo with { Connection = new("cash.local", 443, "user", "T1", false) };
        var asks = 0;
        var handler = new Handler(r =>
        {
            if (!r.RequestUri!.Query.Contains("operation=askOperation&")) return BriraRixClientTests.Device(r, "");
            var (state, paidIn, paidOut) = asks++ == 0 ? ("E", 0, 0) : ("F", 2000, -750);
            return Handler.Json($$$$"""{"code":1,"response":{"operation":{"operation":{"operationid":"41","state":"{{{{state}}}}","total":"1250","totalin":"{{{{paidIn}}}}","totalout":"{{{{paidOut}}}}","amountchangenotavailable":"0"},"withError":false}}}""");
        });
        using var client = new BriraRixClient(real.Connection, "pw", handler);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Payments(client, () => false).StartAsync(1250, real, Till));
        Assert.Empty(handler.Seen);
        var payments = Payments(client, () => true);
        Assert.False(payments.HasPending);
        await payments.StartAsync(1250, real, Till);
        Assert.Equal(("41", PaymentState.AcceptingCash), (payments.Current!.OperationId, payments.Current.State));
        Assert.Contains($"aliasid={payments.Current.LocalId}", string.Join(" ", handler.Seen.Select(s => s.Uri.Query)));
        await payments.PollAsync();
        Assert.Null(payments.Current);
        Assert.Equal(Demo.Actions, actions.Done);
        handler.Seen.Clear();
        new FileJournal(folder["journal"]).Save(new PaymentRecord { Connection = real.Connection, AmountCents = 1250 });
        await Assert.ThrowsAsync<InvalidOperationException>(() => Payments(client, () => false).PollAsync());
        Assert.DoesNotContain(handler.Seen, s => s.Uri.Query.Contains("operation=startOperation"));
    }

    [Fact]
    public async Task Logging_off_writes_no_log()
    {
        logging = false;
        await Payments().StartAsync(1250, Demo);
        Assert.False(File.Exists(folder["logs/aldador.jsonl"]));
    }
}
