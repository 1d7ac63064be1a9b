using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ALDADOR.Core;

namespace ALDADOR.App;

/// <summary>
/// The pay button over the till. It sits exactly at the configured bounds in physical pixels
/// (default: top right of the primary screen, 160 × 52) and never takes the focus.
/// </summary>
public sealed class BriraRixButtonWindow : Window
{
    private const int DefaultWidth = 160, DefaultHeight = 52;
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr handle, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr handle, int index, int value);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    private readonly Button button = new() { Content = "BriraRix · Bezahlen", FontWeight = FontWeights.Bold, Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };

    public BriraRixButtonWindow(Action pay)
    {
        Title = "BriraRix";
        (Width, Height) = (DefaultWidth, DefaultHeight);
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Content = new Viewbox { Stretch = Stretch.Fill, Child = new Border { Width = DefaultWidth, Height = DefaultHeight, Child = button } };
        button.Click += (_, _) => pay();
        // WS_EX_NOACTIVATE, so a click does not take the focus from the till.
        SourceInitialized += (_, _) => { var handle = new WindowInteropHelper(this).Handle; SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 0x08000000); };
    }

    /// <summary>
    /// Shows the button at the bounds while visible; stable (an amount read for sure) colours it
    /// green, otherwise grey.
    /// </summary>
    public void Update(bool visible, bool stable, PixelRegion? bounds)
    {
        if (!visible) { Hide(); return; }
        button.Background = stable ? new SolidColorBrush(Color.FromRgb(30, 150, 80)) : new SolidColorBrush(Color.FromRgb(70, 82, 99));
        // 0: width of the primary screen in physical pixels.
        var place = bounds ?? new PixelRegion(GetSystemMetrics(0) - DefaultWidth - 16, 16, DefaultWidth, DefaultHeight);
        if (!IsVisible) Show();
        // SWP_NOACTIVATE | SWP_NOOWNERZORDER; HWND_TOPMOST.
        SetWindowPos(new WindowInteropHelper(this).Handle, new IntPtr(-1), place.X, place.Y, place.Width, place.Height, 0x0010 | 0x0200);
    }
}
