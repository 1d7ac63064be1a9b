/*
 * Shows the payment held by session.Payments and reacts to its state changes. Buttons run through
 * Safely, which puts expected errors into the message line and then calls Update. Update derives
 * every visible part, the background colour and the close timer from the record's state. It keeps
 * the last record in shown, so a payment that has left the engine stays on screen until the window
 * hides. Closing, whether by the user, the timer or a window close, goes through CloseAsync, which
 * may archive the record and only hides the window until PrepareShutdown has run.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ALDADOR.Core;
using ALDADOR.Infrastructure;

namespace ALDADOR.App;

/// <summary>
/// Follows the open payment: amount, inserted cash, change and state; cancel, demo insert and the
/// operator's actions where the outcome needs a check. A covered amount shows green and closes
/// after the success delay once the payment is done; a refund shows orange and closes after the
/// cancel delay; a cancel with nothing inserted closes at once. A finished record is archived when
/// the window closes. The position is kept in payment-position.json.
/// </summary>
public sealed class PaymentWindow : Window
{
    private const int DefaultWidth = 380, DefaultHeight = 422;
    /// <summary>
    /// Used by SetActionPassthrough to read and write the window's extended style.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr handle, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr handle, int index, int value);
    private readonly AppSession session;
    private readonly TextBlock amount = new() { FontSize = 34, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock details = new() { FontSize = 15, Margin = new Thickness(0, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
    private readonly TextBlock state = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 10) };
    private readonly Border frame = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(16), BorderThickness = new Thickness(2), BorderBrush = new SolidColorBrush(Color.FromRgb(53, 73, 99)) };
    private readonly Button cancel = new() { Content = "Abbrechen", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(4) };
    private readonly StackPanel demoButtons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel operatorPanel = new();
    private readonly CheckBox manuallyChecked = new() { Content = "Kasse manuell geprüft", Foreground = Brushes.White, Margin = new Thickness(4) };
    private readonly Button resolveDemo = new() { Content = "Demo-Fehler auflösen", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(4) };
    private readonly DispatcherTimer closeTimer = new();
    /// <summary>
    /// The last record displayed; it remains set after Payments.Current becomes null, so the final
    /// state can still be shown.
    /// </summary>
    private PaymentRecord? shown;
    /// <summary>
    /// closing guards CloseAsync against re-entry, shuttingDown lets a real close through and skips
    /// archiving, and passthrough records whether click-through is on.
    /// </summary>
    private bool closing, shuttingDown, passthrough;
    private string PositionFile => Path.Combine(session.Folder, "payment-position.json");

    /// <summary>
    /// Set by Update when the success or cancel state is first seen and cleared when a new payment
    /// appears; they stop the close timer being restarted on every Update.
    /// </summary>
    public bool IsSuccessPresentation { get; private set; }
    public bool IsCancelPresentation { get; private set; }

    public PaymentWindow(AppSession session)
    {
        this.session = session;
        Title = "BriraRix · Zahlung";
        Width = DefaultWidth;
        Height = DefaultHeight;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        Foreground = Brushes.White;
        // Local helper: every button built here runs its action through Safely, so errors land in
        // the message line and the view refreshes.
        Button Command(string text, Func<Task> run) { var button = new Button { Content = text, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(4) }; button.Click += async (_, _) => await Safely(run); return button; }
        cancel.Click += async (_, _) => await Safely(RequestCancel);
        resolveDemo.Click += async (_, _) => await Safely(() => session.Payments.ResolveDemoFaultAsync());
        demoButtons.Children.Add(Command("5,00 € einwerfen", () => InsertDemoAsync(500)));
        demoButtons.Children.Add(Command("Restbetrag einwerfen", () => InsertDemoAsync()));
        var operatorButtons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        operatorButtons.Children.Add(Command("Erneut abgleichen", () => session.Payments.RecoverAsync()));
        // Archives the record currently shown, passing whether the operator ticked the manual till
        // check.
        operatorButtons.Children.Add(Command("Archivieren", () => session.Payments.ArchiveAsync(manuallyChecked.IsChecked == true, shown?.LocalId)));
        operatorButtons.Children.Add(resolveDemo);
        operatorPanel.Children.Add(manuallyChecked);
        operatorPanel.Children.Add(operatorButtons);
        var close = new Button { Content = "Schließen", Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(4) };
        close.Click += async (_, _) => await CloseAsync();
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        buttons.Children.Add(cancel);
        buttons.Children.Add(close);
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = "BriraRix · Zahlung", Opacity = .7, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var part in new UIElement[] { amount, details, state, message, demoButtons, operatorPanel, buttons }) content.Children.Add(part);
        frame.Child = new ScrollViewer { Content = content, Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = frame;
        // DragMove returns only once the mouse button is released, so SavePosition stores the
        // final position.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { DragMove(); SavePosition(); } };
        closeTimer.Tick += async (_, _) => await TimerElapsed();
        // A close request (for example Alt+F4) is cancelled and turned into CloseAsync, which
        // hides the window; only after PrepareShutdown does the window really close.
        Closing += (_, e) => { if (!shuttingDown) { e.Cancel = true; _ = CloseAsync(); } };
    }

    /// <summary>
    /// Only the three listed exception types are caught and shown; any other error leaves the click
    /// handler, and Update is then skipped.
    /// </summary>
    private async Task Safely(Func<Task> run)
    {
        try { await run(); }
        catch (Exception error) when (error is InvalidOperationException or BriraRixException or IOException) { message.Text = error.Message; }
        Update();
    }

    /// <summary>
    /// Shows the window restored, in front and inside the visible screen.
    /// </summary>
    public void Present()
    {
        // The window is restored first so that the bounds check below sees normal, not maximised
        // or minimised, bounds.
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
        var settings = session.Settings;
        // A transparency of 25 percent gives an opacity of 0.75.
        Opacity = 1 - settings.PaymentTransparencyPercent / 100.0;
        // The saved position is loaded only when the window is hidden, so a window already on
        // screen keeps the place it was dragged to.
        if (!IsVisible) Place(AtomicJson.Load<PixelRegion>(PositionFile));
        Show();
        // If the bounds are unusable after showing, for example because a monitor was removed, the
        // default placement is used instead.
        if (!HasUsableBounds()) Place(null);
        Activate();
        Update();
    }

    /// <summary>
    /// The saved position when it lies inside the virtual screen; otherwise left, centre or right
    /// of the work area as the settings say.
    /// </summary>
    private void Place(PixelRegion? saved)
    {
        // A saved region smaller than 200 by 200 units, or reaching past any edge of the virtual
        // screen, is ignored.
        if (saved is not null && Inside(saved.X, saved.Y, saved.Width, saved.Height))
        {
            (Left, Top, Width, Height) = (saved.X, saved.Y, saved.Width, saved.Height);
            return;
        }
        var area = SystemParameters.WorkArea;
        (Width, Height) = (DefaultWidth, DefaultHeight);
        // Vertically centred: with a work area 1040 high, Top is area.Top plus 309.
        Top = area.Top + (area.Height - Height) / 2;
        // Any position value other than Left or Center falls to the right side; with the work
        // area's right edge at 1920, Left is 1920 − 380 − 24 = 1516.
        Left = session.Settings.PaymentPosition switch
        {
            PaymentWindowPosition.Left => area.Left + 24,
            PaymentWindowPosition.Center => area.Left + (area.Width - Width) / 2,
            _ => area.Right - Width - 24
        };
    }

    /// <summary>
    /// The virtual screen spans all monitors, so a saved position on a second monitor is accepted
    /// as long as that monitor is still present.
    /// </summary>
    private static bool Inside(double x, double y, double width, double height) =>
        width >= 200 && height >= 200 &&
        x >= SystemParameters.VirtualScreenLeft && y >= SystemParameters.VirtualScreenTop &&
        x + width <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
        y + height <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;

    /// <summary>
    /// Before layout has run, ActualWidth and ActualHeight are 0, so the requested Width and Height
    /// are checked instead.
    /// </summary>
    public bool HasUsableBounds() => WindowState == WindowState.Normal && Inside(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height);

    /// <summary>
    /// The int casts truncate fractional positions toward zero.
    /// </summary>
    public void SavePosition() => AtomicJson.Save(PositionFile, new PixelRegion((int)Left, (int)Top, (int)Width, (int)Height));

    public void ResetPosition()
    {
        // Removing the file means the next Present after a hide finds no saved region, so the
        // default placement applies there too.
        if (File.Exists(PositionFile)) File.Delete(PositionFile);
        Place(null);
    }

    public void ImportPosition(PixelRegion? position)
    {
        // Importing no position counts as a reset.
        if (position is null) { ResetPosition(); return; }
        AtomicJson.Save(PositionFile, position);
        Place(position);
    }

    /// <summary>
    /// During the till clicks the window lets clicks through (WS_EX_TRANSPARENT), or stays hidden
    /// when the settings say so.
    /// </summary>
    public void SetActionPassthrough(bool on)
    {
        passthrough = on;
        // Turning passthrough off does not show the window again; that is left to Present.
        if (on && !session.Settings.ShowPaymentDuringActions) Hide();
        var handle = new WindowInteropHelper(this).Handle;
        // Before the first Show there is no window handle, so only the flag is stored.
        if (handle == IntPtr.Zero) return;
        var style = GetWindowLong(handle, -20);
        // OR sets the click-through bit and AND NOT clears it, leaving every other style bit as it
        // was.
        SetWindowLong(handle, -20, on ? style | 0x20 : style & ~0x20);
    }

    /// <summary>
    /// shuttingDown must be set before the window is closed, or the Closing handler would cancel
    /// the close and only hide the window.
    /// </summary>
    public void PrepareShutdown()
    {
        shuttingDown = true;
        closeTimer.Stop();
        IsEnabled = false;
    }

    /// <summary>
    /// When called directly rather than from the button, errors from the engine reach the caller
    /// instead of the message line.
    /// </summary>
    public async Task RequestCancel()
    {
        await session.Payments.CancelAsync();
        Update();
    }

    /// <summary>
    /// Demo only: inserts the given cents, or what is still missing.
    /// </summary>
    public async Task InsertDemoAsync(long? cents = null)
    {
        // Requires a current payment and the demo device; both failures are
        // InvalidOperationException, which Safely shows as a message.
        var current = session.Payments.Current ?? throw new InvalidOperationException("Demo zuerst starten.");
        var demo = session.Device as DemoBriraRix ?? throw new InvalidOperationException("Nur im Demo-Modus verfügbar.");
        // For an amount of 1250 cents with 500 inserted, 750 is inserted; once the amount is
        // covered, at least 1 cent is still inserted. The poll then lets the engine see the
        // insertion.
        demo.Insert(cents ?? Math.Max(1, current.AmountCents - (current.Snapshot?.TotalIn ?? 0)));
        await session.Payments.PollAsync();
        Update();
    }

    public void Update()
    {
        var current = session.Payments.Current;
        // A completed payment leaves the engine; the window keeps showing it until it closes.
        var record = current ?? shown;
        if (record is null) return;
        // A new payment resets the presentation flags, the timer and the check box, so a close
        // timer started for the previous payment cannot close this one.
        if (current is not null && current.LocalId != shown?.LocalId) { IsSuccessPresentation = IsCancelPresentation = false; closeTimer.Stop(); manuallyChecked.IsChecked = false; }
        shown = record;
        // finished is true when the record has left the engine (current is null) or has completed;
        // the status text then shows Completed whatever state the stored record holds.
        var finished = current is null || current.State == PaymentState.Completed;
        var snapshot = record.Snapshot;
        amount.Text = AmountValidator.Format(record.AmountCents);
        // A missing snapshot shows 0 for both inserted cash and change.
        details.Text = $"Eingezahlt: {AmountValidator.Format(snapshot?.TotalIn ?? 0)} · Rückgeld: {AmountValidator.Format(-(snapshot?.TotalOut ?? 0))}";
        state.Text = finished ? Diagnostics.Status(PaymentState.Completed) : Diagnostics.Status(record.State);
        message.Text = record.Message;
        var demo = record.Connection.Demo && session.Device is DemoBriraRix;
        // pending is false for a record kept only in shown, so all actions are hidden or disabled
        // once it has left the engine or been archived.
        var pending = current is { Archived: false };
        demoButtons.Visibility = demo && pending && record.State is PaymentState.AcceptingCash or PaymentState.Queued ? Visibility.Visible : Visibility.Collapsed;
        cancel.IsEnabled = pending && record.State is PaymentState.Queued or PaymentState.AwaitingAcknowledge or PaymentState.AcceptingCash;
        operatorPanel.Visibility = pending && record.State is PaymentState.NeedsAttention or PaymentState.ActionsUncertain or PaymentState.OutcomeUnknown ? Visibility.Visible : Visibility.Collapsed;
        resolveDemo.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
        // success includes the states after the amount was reached (dispensing, paid, running the
        // till actions), and it takes precedence over refunded when the colour is chosen.
        var success = finished || record.State is PaymentState.Dispensing or PaymentState.Paid or PaymentState.ActionsRunning;
        var refunded = record.State == PaymentState.Cancelled;
        // Green for success, orange for a cancel, red for states that need a check or have failed,
        // dark blue otherwise.
        frame.Background = new SolidColorBrush(success ? Color.FromRgb(22, 110, 60) : refunded ? Color.FromRgb(190, 110, 20) : record.State is PaymentState.NeedsAttention or PaymentState.ActionsUncertain or PaymentState.OutcomeUnknown or PaymentState.Failed ? Color.FromRgb(140, 35, 45) : Color.FromRgb(20, 31, 49));
        // Click-through is ended once the payment is finished or in a non-success state; it stays
        // on while the till actions run.
        if (passthrough && (finished || !success)) SetActionPassthrough(false);
        if (success && !IsSuccessPresentation)
        {
            (IsSuccessPresentation, IsCancelPresentation) = (true, false);
            // Starting the timer only once per presentation keeps repeated Updates from restarting
            // its interval.
            StartClose(session.Settings.SuccessCloseSeconds);
        }
        if (refunded && !IsCancelPresentation)
        {
            (IsSuccessPresentation, IsCancelPresentation) = (false, true);
            // Nothing was inserted, so there is nothing to wait for.
            if ((snapshot?.TotalIn ?? 0) == 0) _ = CloseAsync();
            else StartClose(session.Settings.CancelCloseSeconds);
        }
        // Texts were set in German above, so they are translated again here.
        UiLanguage.Apply(this);
    }

    private void StartClose(int seconds)
    {
        // A setting of 0 or less gives a 50 ms interval, so the window closes almost at once.
        closeTimer.Interval = TimeSpan.FromSeconds(Math.Max(seconds, 0.05));
        closeTimer.Start();
    }

    /// <summary>
    /// The timer keeps ticking at its interval, and each tick checks again until no payment is
    /// pending.
    /// </summary>
    private async Task TimerElapsed()
    {
        // A success closes only once the payment is done; until then the timer runs on.
        if (IsSuccessPresentation && session.Payments.HasPending) return;
        await CloseAsync();
    }

    /// <summary>
    /// Archives a finished record, then hides the window.
    /// </summary>
    private async Task CloseAsync()
    {
        // Archiving is awaited, so a second timer tick or click during it returns here instead of
        // archiving twice.
        if (closing) return;
        closing = true;
        try
        {
            closeTimer.Stop();
            // Archives only an unarchived current record that PaymentRules allows, and never
            // during shutdown; a failure is shown through Safely and the window is still hidden.
            if (!shuttingDown && session.Payments.Current is { Archived: false } current && PaymentRules.CanArchive(current))
                await Safely(() => session.Payments.ArchiveAsync(false, current.LocalId));
            // Click-through is cleared so the window accepts clicks when it is next shown.
            SetActionPassthrough(false);
            Hide();
        }
        finally { closing = false; }
    }
}
