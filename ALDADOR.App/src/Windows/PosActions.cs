using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ALDADOR.Core;

namespace ALDADOR.App.Windows;

/// <summary>
/// Carries out the till actions with SendInput: the wait before each action, then a click or
/// double click at the window-relative point (or, with ScreenCoordinates, at the screen point).
/// </summary>
public sealed class PosActions(Func<bool> checkWindow, Action beforeClick) : IPosActions
{
    // INPUT with its MOUSEINPUT: the nested struct holds a pointer, so it is aligned as in user32.
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseData { public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Type; public MouseData Mouse; }
    private const int InputMouse = 0;
    private const uint Move = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, Absolute = 0x8000, VirtualDesk = 0x4000;
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, MouseInput[] inputs, int size);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr handle, ref PosWindows.Point point);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr handle);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr handle, uint flags);

    public async Task ExecuteAsync(PosTarget target, PosAction action, CancellationToken ct)
    {
        await Task.Delay(action.DelayMs, ct);
        if (action.Kind == ActionKind.Delay) return;
        if (checkWindow()) PosWindows.Validate(target);
        beforeClick();
        var point = new PosWindows.Point(action.X, action.Y);
        if (!action.ScreenCoordinates && !ClientToScreen(new IntPtr(target.Handle), ref point)) throw new InvalidOperationException("Kassenfenster nicht gefunden.");
        // 76-79: origin and size of the virtual desktop, across all monitors.
        var x = ScreenActionCoordinates.Normalize(point.X, GetSystemMetrics(76), GetSystemMetrics(78));
        var y = ScreenActionCoordinates.Normalize(point.Y, GetSystemMetrics(77), GetSystemMetrics(79));
        MouseInput Input(uint flags) => new() { Type = InputMouse, Mouse = new() { X = x, Y = y, Flags = flags | Absolute | VirtualDesk } };
        MouseInput[] inputs = action.Kind == ActionKind.DoubleClick
            ? [Input(Move), Input(LeftDown), Input(LeftUp), Input(LeftDown), Input(LeftUp)]
            : [Input(Move), Input(LeftDown), Input(LeftUp)];
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<MouseInput>()) != inputs.Length)
            throw new InvalidOperationException("Klick konnte nicht gesendet werden (SendInput).");
    }

    /// <summary>
    /// Brings the till window to the front and tells whether it is there.
    /// </summary>
    public async Task<bool> IsTargetWindowActiveAsync(PosTarget target, CancellationToken ct)
    {
        var handle = new IntPtr(target.Handle);
        if (GetAncestor(GetForegroundWindow(), 2) == handle) return true;
        SetForegroundWindow(handle);
        await Task.Delay(150, ct);
        return GetAncestor(GetForegroundWindow(), 2) == handle;
    }
}
