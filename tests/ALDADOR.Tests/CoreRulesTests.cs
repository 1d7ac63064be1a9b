using ALDADOR.Core;

namespace ALDADOR.Tests;

public class CoreRulesTests
{
    static readonly PaymentRecord Record = new() { AmountCents = 1500, OperationId = "7" };
    static DeviceSnapshot Snap(string state, long totalIn, long totalOut, long total = 1500, string id = "7", bool error = false) =>
        new(id, state, total, totalIn, totalOut, 0, error, DateTimeOffset.UtcNow);

    [Fact]
    public void Classify_paid_with_change_cancel_with_full_refund_and_mismatches()
    {
        Assert.Equal(PaymentState.Paid, PaymentRules.Classify(Record, Snap("F", 2000, -500)));
        Assert.Equal(PaymentState.AcceptingCash, PaymentRules.Classify(Record, Snap("E", 500, 0)));
        Assert.Equal(PaymentState.Dispensing, PaymentRules.Classify(Record, Snap("E", 2000, 0)));
        Assert.Equal(PaymentState.Cancelled, PaymentRules.Classify(Record with { CancelIntent = true }, Snap("F", 500, -500)));
        Assert.Equal(PaymentState.NeedsAttention, PaymentRules.Classify(Record with { CancelIntent = true }, Snap("F", 500, -200)));
        Assert.Equal(PaymentState.NeedsAttention, PaymentRules.Classify(Record, Snap("F", 2000, -500, id: "8")));
        Assert.Equal(PaymentState.NeedsAttention, PaymentRules.Classify(Record, Snap("F", 2000, -500, total: 1400)));
        Assert.Equal(PaymentState.NeedsAttention, PaymentRules.Classify(Record, Snap("F", 2000, -500, error: true)));
        Assert.Equal(PaymentState.Paid, PaymentRules.Classify(Record with { AmountCents = -800 }, Snap("F", 0, -800, total: 800)));
    }

    [Fact]
    public void Dispense_confirmation_and_ambiguity_rules()
    {
        Assert.False(PaymentRules.DispenseStarted(Snap("E", 500, 0), 1500));
        Assert.True(PaymentRules.DispenseStarted(Snap("E", 1500, 0), 1500));
        Assert.True(PaymentRules.DispenseStarted(Snap("E", 0, 0), -800));
        Assert.True(PaymentRules.DispenseStarted(Snap("F", 0, 0), 1500));
        Assert.Equal(Confirmation.NeedsOperator, PaymentRules.Confirmation(PaymentState.Cancelled));
        Assert.NotEqual(Confirmation.NeedsOperator, PaymentRules.Confirmation(PaymentState.Paid));
        Assert.True(PaymentRules.ResultIsAmbiguous(new BriraRixException("timeout")));
        Assert.True(PaymentRules.ResultIsAmbiguous(new IOException()));
        Assert.False(PaymentRules.ResultIsAmbiguous(new BriraRixException("refused", 3)));
        Assert.False(PaymentRules.ResultIsAmbiguous(new InvalidOperationException()));
        Assert.True(PaymentRules.CanArchive(Record with { State = PaymentState.Cancelled, Imported = true }));
        Assert.False(PaymentRules.CanArchive(Record with { State = PaymentState.Cancelled }));
    }

    [Fact]
    public void Default_settings_validate()
    {
        new AppSettings().Validate();
        new AppSettings { Connection = new("cash.local", 443, "user", "T1", false), ActionsEnabled = true, Actions = [new(ActionKind.Click, 5, 5)] }.Validate();
    }

    public static TheoryData<AppSettings> InvalidSettings => new()
    {
        new AppSettings { PaymentPosition = (PaymentWindowPosition)7 },
        new AppSettings { ScreenOcrRegion = new(0, 0, 3, 10) },
        new AppSettings { ScreenValidationRegion = new(0, 0, 10, 10) },
        new AppSettings { PaymentTransparencyPercent = 81 },
        new AppSettings { CancelCloseSeconds = 301 },
        new AppSettings { ValidationRegion = new(100, 0, 200, 10), CalibrationWidth = 299, CalibrationHeight = 100, ValidationReference = new byte[1152] },
        new AppSettings { BriraRixButtonRegion = new(0, 0, 0, 5) },
        new AppSettings { MinimumConfidence = float.NaN },
        new AppSettings { MaximumCents = 0 },
        new AppSettings { Connection = new("", 0) },
        new AppSettings { Connection = new("https://cash.local/x", 443, "user", "T1", false) },
        new AppSettings { Connection = new("cash.local", 443, "", "T1", false) },
        new AppSettings { ActionsEnabled = true },
        new AppSettings { Actions = [new(ActionKind.Click, -1, 0)] },
        new AppSettings { Actions = [new(ActionKind.Delay, DelayMs: 10_001)] },
        new AppSettings { OcrRegion = new(0, 0, 10, 10) },
    };

    [Theory, MemberData(nameof(InvalidSettings))]
    public void Invalid_settings_are_refused(AppSettings settings) => Assert.Throws<InvalidOperationException>(settings.Validate);

    [Fact]
    public void Screen_actions_may_be_negative()
    {
        new AppSettings { Actions = [new(ActionKind.Click, -100, -5) { ScreenCoordinates = true }] }.Validate();
    }

    static PosTarget Window(long handle, string process, string title) => new(handle, 1, 0, process, title, 800, 600, 96);

    [Fact]
    public void Select_prefers_handles_then_a_unique_title_then_a_lone_window()
    {
        PosTarget a = Window(1, "kasse", "Kasse A"), b = Window(2, "KASSE", "Kasse B"), other = Window(3, "editor", "Kasse A");
        Assert.Same(b, PosTargetSelection.Select([a, b, other], "kasse", "Kasse A", 2, null));
        Assert.Same(b, PosTargetSelection.Select([a, b], "kasse", "Kasse A", 99, 2));
        Assert.Same(a, PosTargetSelection.Select([a, b, other], "kasse", "Kasse A", null, null));
        Assert.Null(PosTargetSelection.Select([a, b, Window(4, "kasse", "Kasse A")], "kasse", "Kasse A", null, null));
        Assert.Same(b, PosTargetSelection.Select([b, other], "kasse", "neu", null, null));
        Assert.Null(PosTargetSelection.Select([other], "kasse", "Kasse A", 3, null));
    }

    [Fact]
    public void Normalize_maps_pixel_centres_and_refuses_outside_points()
    {
        Assert.Equal(17, ScreenActionCoordinates.Normalize(0, 0, 1920));
        Assert.Equal(65518, ScreenActionCoordinates.Normalize(1919, 0, 1920));
        Assert.Equal(17, ScreenActionCoordinates.Normalize(-1920, -1920, 1920));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenActionCoordinates.Normalize(1920, 0, 1920));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenActionCoordinates.Normalize(0, 0, 0));
    }
}

public class ScreenReadingTests
{
    [Fact]
    public void Zones_match_when_close_to_the_reference()
    {
        var ramp = Enumerable.Range(0, 1152).Select(i => (byte)(i % 256)).ToArray();
        Assert.True(ScreenReading.Matches(ramp, ramp.Select(b => (byte)Math.Min(255, b + 10)).ToArray()));
        Assert.True(ScreenReading.Matches(new byte[1152], new byte[1152]));
        Assert.False(ScreenReading.Matches(ramp, ramp.Select(b => (byte)(255 - b)).ToArray()));
        Assert.False(ScreenReading.Matches(ramp, new byte[1]));
    }

    [Fact]
    public void Vote_takes_only_an_amount_no_variant_contradicts()
    {
        Assert.Equal(("12,50 €", 1250L, 1f), ScreenReading.Vote(["12,50 €", "12,50€", "EUR 12,50"], 100_000));
        var (_, cents, confidence) = ScreenReading.Vote(["", "5,00 €", "5,00"], 100_000);
        Assert.Equal((500L, 2 / 3f), (cents, confidence));
        Assert.Null(ScreenReading.Vote(["5,00 €", "-5,00 €", "5,00 €"], 100_000).Cents);
        Assert.Null(ScreenReading.Vote(["12,50 €", "12,58 €", "12,50 €"], 100_000).Cents);
        Assert.Equal((null, 0f), (ScreenReading.Vote(["", "", ""], 100_000).Cents, ScreenReading.Vote(["", "", ""], 100_000).Confidence));
    }
}
