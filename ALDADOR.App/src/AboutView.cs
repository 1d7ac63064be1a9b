using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALDADOR.Infrastructure;
using Microsoft.Win32;

namespace ALDADOR.App;

/// <summary>
/// Version, diagnostics export of the data folder, and the update check, download and install.
/// </summary>
public sealed class AboutView : StackPanel
{
    private readonly HistoryView history;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button install = new() { Content = "Update herunterladen und installieren", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Left };
    private AppRelease? release;

    public AboutView(HistoryView history)
    {
        this.history = history;
        Margin = new Thickness(12);
        Children.Add(new TextBlock { Text = "Lanrivo BriraRix Vision", FontSize = 18, FontWeight = FontWeights.Bold });
        Children.Add(new TextBlock { Text = "Version " + AppSession.Version, Margin = new Thickness(0, 4, 0, 12) });
        var export = new Button { Content = "Diagnosepaket exportieren", HorizontalAlignment = HorizontalAlignment.Left };
        export.Click += async (_, _) => await Run(ExportAsync);
        var check = new Button { Content = "Nach Updates suchen", HorizontalAlignment = HorizontalAlignment.Left };
        check.Click += async (_, _) => await Run(CheckAsync);
        install.Click += async (_, _) => await Run(InstallAsync);
        Children.Add(export);
        Children.Add(check);
        Children.Add(install);
        Children.Add(status);
    }

    private async Task Run(Func<Task> action)
    {
        IsEnabled = false;
        try { await action(); }
        catch (Exception error) when (error is IOException or InvalidDataException or HttpRequestException or FormatException or TaskCanceledException or UnauthorizedAccessException or System.Text.Json.JsonException or DiagnosticPackageTooLargeException or System.Collections.Generic.KeyNotFoundException or InvalidOperationException)
        {
            status.Text = error is HttpRequestException or TaskCanceledException ? "Updateserver nicht erreichbar." : error.Message;
        }
        finally { IsEnabled = true; UiLanguage.Apply(this); }
    }

    private async Task ExportAsync()
    {
        var dialog = new SaveFileDialog { Filter = "ZIP (*.zip)|*.zip", FileName = $"ALDADOR-Diagnose-{DateTime.Now:yyyyMMdd-HHmm}.zip" };
        if (dialog.ShowDialog() != true) return;
        var folder = history.Folder;
        await Task.Run(() => Diagnostics.Export(folder, dialog.FileName, Diagnostics.Read(folder), RemoteDiagnosticsClient.MaximumBytes, default, null, AppSession.Version));
        status.Text = "Diagnosepaket gespeichert: " + dialog.FileName;
        await history.RefreshAsync();
    }

    private async Task CheckAsync()
    {
        release = await AppUpdates.CheckAsync(false);
        var newer = AppUpdates.ParseVersion(release.Version) > AppUpdates.ParseVersion(AppSession.Version);
        status.Text = newer ? "Neue Version verfügbar: " + release.Version : "ALDADOR ist aktuell.";
        install.Visibility = newer ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task InstallAsync()
    {
        if (release is null) return;
        using var download = new AppUpdateDownload();
        var path = await download.DownloadAsync(release, false, Path.Combine(history.Folder, "updates"), new Progress<int>(percent => status.Text = $"Download: {percent} %"));
        status.Text = await AppSession.InstallAsync(path) ? "Update installiert. ALDADOR neu starten." : "Installation fehlgeschlagen.";
    }
}
