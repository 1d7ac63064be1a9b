using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ALDADOR.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ALDADOR.App;

/// <summary>
/// The BriraRix's own web page in WebView2, for a real device. A graphics failure (a COMException
/// from the renderer) removes the browser for good and leaves a text in its place; the rest of
/// the program goes on.
/// </summary>
public sealed class BriraRixLiveView : ContentControl, IDisposable
{
    private readonly AppSession session;
    private readonly TextBlock fallback = new() { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    private WebView2? browser;
    private string? address;
    private bool refreshing, disposed;

    public bool IsLiveReady { get; private set; }
    public bool GraphicsUnavailable { get; private set; }

    public BriraRixLiveView(AppSession session)
    {
        this.session = session;
        Content = fallback;
        fallback.Text = "Live-Ansicht wird geladen …";
    }

    private string? Address => session.Settings.Connection is { Demo: false } connection ? $"https://{connection.Host}:{connection.Port}/" : null;

    public bool HandleGraphicsFailure(Exception error)
    {
        if (error is not COMException) return false;
        GraphicsUnavailable = true;
        IsLiveReady = false;
        browser?.Dispose();
        browser = null;
        fallback.Text = "Live-Ansicht nicht verfügbar (Grafikfehler). Die Zahlungsabwicklung läuft weiter.";
        Content = fallback;
        return true;
    }

    public async Task RefreshAsync()
    {
        if (refreshing || disposed || GraphicsUnavailable) return;
        var wanted = Address;
        if (wanted is null)
        {
            fallback.Text = "Demo-Modus: keine Live-Ansicht des BriraRix.";
            Content = fallback;
            IsLiveReady = false;
            address = null;
            return;
        }
        if (wanted == address && browser is not null) return;
        refreshing = true;
        try
        {
            if (browser is null)
            {
                browser = new WebView2();
                Content = browser;
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(session.Folder, "webview2"));
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.NavigationCompleted += (_, e) => IsLiveReady = e.IsSuccess;
                browser.CoreWebView2.ServerCertificateErrorDetected += (_, e) =>
                    e.Action = session.Settings.Connection is { TrustBriraRixCertificate: true } connection && BriraRixClient.Trusted(session.CertificateFile, connection, e.ServerCertificate.ToX509Certificate2()) ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow : CoreWebView2ServerCertificateErrorAction.Cancel;
            }
            address = wanted;
            IsLiveReady = false;
            browser.CoreWebView2.Navigate(wanted);
        }
        catch (Exception error) when (error is COMException or WebView2RuntimeNotFoundException or InvalidOperationException)
        {
            if (!HandleGraphicsFailure(error)) { fallback.Text = "WebView2 nicht verfügbar: " + error.Message; Content = fallback; browser = null; }
        }
        finally { refreshing = false; }
    }

    public async Task SavePreviewAsync(string path)
    {
        if (browser?.CoreWebView2 is not { } core) throw new InvalidOperationException("Live-Ansicht nicht geladen.");
        await using var file = File.Create(path);
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
    }

    public void OpenWebsite()
    {
        if (Address is { } url) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    public void Dispose()
    {
        disposed = true;
        browser?.Dispose();
        browser = null;
    }
}
