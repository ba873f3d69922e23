using System.Runtime.InteropServices;
using System.Text;

namespace TorneVex;

/// <summary>
/// Finds, restores and positions board windows through user32. Where user32 cannot be loaded (no
/// Windows desktop), every call reports no window, so boards open in the default browser.
/// </summary>
internal static class DisplayWindowManager
{
    private const int SwRestore = 9;
    // Edge shares this top-level window class with the other Chromium browsers.
    private const string EdgeWindowClass = "Chrome_WidgetWin_1";

    internal static bool IsWindowOpen(nint window) => Native(() => IsWindow(window), false);

    internal static bool RestoreWindow(nint window) => Native(() =>
    {
        if (!IsWindow(window)) return false;
        if (IsIconic(window)) ShowWindow(window, SwRestore);
        SetForegroundWindow(window);
        return true;
    }, false);

    /// <summary>
    /// Restores the open board window whose title carries the display id; zero when there is none.
    /// </summary>
    internal static nint RestoreDisplayWindow(string displayId)
    {
        var window = CaptureEdgeWindows().FirstOrDefault(handle =>
            Native(() => WindowText(handle), "").Contains(displayId, StringComparison.OrdinalIgnoreCase));
        return window != 0 && RestoreWindow(window) ? window : 0;
    }

    /// <summary>
    /// The visible top-level Edge windows.
    /// </summary>
    internal static HashSet<nint> CaptureEdgeWindows() => Native(EdgeWindows, []);

    /// <summary>
    /// Waits up to 10 s for an Edge window that was not open before the launch, moves it onto the
    /// target bounds and returns it once Windows reports those bounds; zero otherwise.
    /// </summary>
    internal static async Task<nint> PositionNewEdgeWindowAsync(HashSet<nint> existingWindows, Rectangle target)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            await Task.Delay(250);
            var positioned = Native<nint?>(() =>
            {
                var window = EdgeWindows().FirstOrDefault(handle => !existingWindows.Contains(handle));
                if (window == 0) return 0;
                if (IsIconic(window)) ShowWindow(window, SwRestore);
                MoveWindow(window, target.Left, target.Top, target.Width, target.Height, true);
                return GetWindowRect(window, out var bounds) &&
                       Rectangle.FromLTRB(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom) == target
                    ? window
                    : 0;
            }, null);
            // No user32: nothing will ever be found.
            if (positioned is not { } found) return 0;
            if (found != 0) return found;
        }
        return 0;
    }

    private static HashSet<nint> EdgeWindows()
    {
        var windows = new HashSet<nint>();
        EnumWindows((window, _) =>
        {
            var className = new StringBuilder(256);
            GetClassName(window, className, className.Capacity);
            if (IsWindowVisible(window) && className.ToString() == EdgeWindowClass) windows.Add(window);
            return true;
        }, 0);
        return windows;
    }

    private static string WindowText(nint window)
    {
        var text = new StringBuilder(512);
        GetWindowText(window, text, text.Capacity);
        return text.ToString();
    }

    private static T Native<T>(Func<T> call, T none)
    {
        try
        {
            return call();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return none;
        }
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(nint window, int x, int y, int width, int height, bool repaint);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect bounds);
}
