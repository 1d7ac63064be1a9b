/*
 * Shows a small borderless, transparent, always-on-top status chip with a coloured dot and a line
 * of text. Its owner drives it through Update, and a left click runs the action passed in. Because
 * the window sizes itself to its content, each change of text resizes it, and the SizeChanged
 * handler then moves it back to the bottom right corner of the work area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ALDADOR.App;

/// <summary>
/// The small status overlay at the bottom right of the work area while ALDADOR runs in the
/// background; a click opens the menu.
/// </summary>
public sealed class IdleWindow : Window
{
    private readonly Ellipse led = new() { Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0), Fill = Brushes.Goldenrod };
    private readonly TextBlock status = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };

    public IdleWindow(Action openSettings)
    {
        Title = "ALDADOR";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Showing the chip does not activate it, so focus stays with whatever window the user is
        // working in.
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = Brushes.Transparent;
        Cursor = Cursors.Hand;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(led);
        row.Children.Add(status);
        Content = new Border { Background = new SolidColorBrush(Color.FromArgb(220, 20, 31, 49)), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 12, 6), Child = row, ToolTip = "Menü / Einstellungen" };
        MouseLeftButtonUp += (_, _) => openSettings();
        // A longer status text widens the window, which re-places it; with a work area right edge
        // of 1920 and a width of 200, Left becomes 1708.
        SizeChanged += (_, _) => Place();
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - ActualWidth - 12;
        Top = area.Bottom - ActualHeight - 12;
    }

    /// <summary>
    /// Sets the dot's colour and the text; the fixed "ALDADOR · " prefix is added here, so callers
    /// pass only the status.
    /// </summary>
    public void Update(Brush color, string text)
    {
        led.Fill = color;
        status.Text = "ALDADOR · " + text;
    }
}
