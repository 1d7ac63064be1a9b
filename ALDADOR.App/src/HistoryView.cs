/*
 * Builds a read-only history panel of stored payments and the log text. Each time the panel
 * becomes visible, it reads a snapshot with Diagnostics.Read on a thread-pool thread. It then
 * rebuilds all children on the UI thread: a heading, one expander per payment, a warning for
 * unreadable files and a log expander. Finally it runs UiLanguage.Apply, because every text here
 * is built in German.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALDADOR.Core;
using ALDADOR.Infrastructure;

namespace ALDADOR.App;

/// <summary>
/// The payments and log lines of the data folder, as Diagnostics.Read finds them, one Expander
/// each. It reads them anew whenever it is shown.
/// </summary>
public sealed class HistoryView : StackPanel
{
    public string Folder { get; }

    public HistoryView(string folder)
    {
        Folder = folder;
        Margin = new Thickness(12);
        // Only the change to visible starts a reload; hiding the panel reads nothing.
        IsVisibleChanged += async (_, _) => { if (IsVisible) await RefreshAsync(); };
    }

    public async Task RefreshAsync()
    {
        // Reading runs off the UI thread; the code after the await resumes on the dispatcher,
        // which is why Children may be changed below.
        var snapshot = await Task.Run(() => Diagnostics.Read(Folder));
        // The old children are cleared only after the read, so the previous list stays on screen
        // while the files are read.
        Children.Clear();
        var heading = new TextBlock { Text = "Zahlungen", FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
        Children.Add(heading);
        if (snapshot.Payments.Count == 0) Children.Add(new TextBlock { Text = "Noch keine Zahlungen gespeichert." });
        foreach (var payment in snapshot.Payments)
        {
            var details = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 4, 0, 8), FontFamily = new FontFamily("Consolas"),
                Text = $"ALDADOR-ID: {payment.LocalId}\nBriraRix-Vorgang: {payment.OperationId}\nModus: {payment.Mode}\nOCR-Konfidenz: {(payment.OcrConfidence is { } c ? c.ToString("P1", CultureInfo.GetCultureInfo("de-DE")) : "—")}\n{payment.Message}" };
            Children.Add(new Expander { Header = $"{payment.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm:ss} · {AmountValidator.Format(payment.AmountCents)} · {payment.Status}", Content = details, Foreground = Brushes.White });
        }
        if (snapshot.UnreadableFiles > 0) Children.Add(new TextBlock { Text = $"{snapshot.UnreadableFiles} nicht lesbare Dateien.", Foreground = Brushes.Goldenrod });
        var logs = new TextBox { Text = snapshot.Logs, IsReadOnly = true, FontFamily = new FontFamily("Consolas"), MaxHeight = 400, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap };
        Children.Add(new Expander { Header = "Protokoll", Content = logs, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 0) });
        // The new texts are translated here because they were created after the last pass over
        // this panel.
        UiLanguage.Apply(this);
    }
}
