/*
 * The Pi Desktop window as CalibrationForm uses it, through user32 alone: Find locates the
 * top-level window by its title, Focus restores and raises it, PrepareForCollection maximizes it
 * and gives it a moment to redraw, and Capture copies its screen rectangle.
 */
using System.Runtime.InteropServices;

namespace PiCollector.App;

internal sealed class NativeWindow
{
    private const int SwMaximize = 3;
    private const int SwRestore = 9;
    private readonly IntPtr handle;

    private NativeWindow(IntPtr handle) => this.handle = handle;

    public static NativeWindow Find()
    {
        var handle = FindWindow(null, "Pi Desktop");
        return handle == IntPtr.Zero
            ? throw new InvalidOperationException("未找到 Pi Desktop 窗口。请先打开 Pi Desktop 并登录，再重试。")
            : new NativeWindow(handle);
    }

    public void Focus()
    {
        if (IsIconic(handle)) ShowWindow(handle, SwRestore);
        SetForegroundWindow(handle);
    }

    public void PrepareForCollection(CancellationToken cancel)
    {
        ShowWindow(handle, SwMaximize);
        // The window needs a moment to redraw at its new size before it is captured.
        Task.Delay(800, cancel).GetAwaiter().GetResult();
    }

    public Rectangle Bounds() => GetWindowRect(handle, out var rect)
        ? Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)
        : throw new InvalidOperationException("无法读取 Pi Desktop 窗口位置。");

    public Bitmap Capture()
    {
        var bounds = Bounds();
        var shot = new Bitmap(bounds.Width, bounds.Height);
        using var graphics = Graphics.FromImage(shot);
        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return shot;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string windowName);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);
}
