using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ALDADOR.Core;

namespace ALDADOR.App.Windows;

/// <summary>
/// A dimmed window over the whole virtual screen in which the user drags a region; a click
/// without dragging gives a region of size zero at the clicked point. The result is in physical
/// screen pixels. Esc gives null.
/// </summary>
public static class Selection
{
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out PosWindows.Point point);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Without acceptWholeScreen a region that covers the whole virtual screen is not taken, and
    /// the user drags again.
    /// </summary>
    public static Task<PixelRegion?> PickAsync(bool acceptWholeScreen = false, string prompt = "Betragsbereich ziehen · Esc bricht ab")
    {
        var done = new TaskCompletionSource<PixelRegion?>();
        var canvas = new Canvas();
        var window = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), Cursor = Cursors.Cross, Content = canvas,
            Left = SystemParameters.VirtualScreenLeft, Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth, Height = SystemParameters.VirtualScreenHeight
        };
        var box = new Rectangle { Stroke = Brushes.Gold, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(40, 255, 215, 0)), Visibility = Visibility.Collapsed };
        var hint = new TextBlock { Text = UiLanguage.Translate(prompt), Foreground = Brushes.White, FontSize = 18, Padding = new Thickness(12), Background = new SolidColorBrush(Color.FromArgb(200, 20, 31, 49)) };
        Canvas.SetLeft(hint, 24);
        Canvas.SetTop(hint, 24);
        canvas.Children.Add(box);
        canvas.Children.Add(hint);
        Point start = default;
        PosWindows.Point startPixel = default;
        void Draw(Point to)
        {
            Canvas.SetLeft(box, Math.Min(start.X, to.X));
            Canvas.SetTop(box, Math.Min(start.Y, to.Y));
            box.Width = Math.Abs(to.X - start.X);
            box.Height = Math.Abs(to.Y - start.Y);
        }
        window.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(canvas);
            GetCursorPos(out startPixel);
            box.Visibility = Visibility.Visible;
            Draw(start);
            window.CaptureMouse();
        };
        window.MouseMove += (_, e) => { if (window.IsMouseCaptured) Draw(e.GetPosition(canvas)); };
        window.MouseLeftButtonUp += (_, _) =>
        {
            if (!window.IsMouseCaptured) return;
            window.ReleaseMouseCapture();
            GetCursorPos(out var end);
            var region = new PixelRegion(Math.Min(startPixel.X, end.X), Math.Min(startPixel.Y, end.Y), Math.Abs(end.X - startPixel.X), Math.Abs(end.Y - startPixel.Y));
            // 78 and 79: width and height of the virtual screen in physical pixels.
            if (!acceptWholeScreen && region.Width >= GetSystemMetrics(78) - 1 && region.Height >= GetSystemMetrics(79) - 1) { box.Visibility = Visibility.Collapsed; return; }
            done.TrySetResult(region);
            window.Close();
        };
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        window.Closed += (_, _) => done.TrySetResult(null);
        window.Show();
        window.Activate();
        return done.Task;
    }
}
