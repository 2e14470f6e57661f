/*
 * Finds and drives the top-level window of a launched game process or of any process descended
 * from it. Descendants come from a Toolhelp process snapshot and are recorded with their start
 * times, so a reused process id is not taken for an owned one. WaitForWindow must find and store a
 * window first; until then IsOpen and RequestedExit return false, and EnterFullScreen and
 * CloseWindow do nothing. An exit request is read from the window caption, which must contain a
 * marker followed by a 32-character lowercase hex token.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;

internal sealed class GameBrowser : IDisposable
{
    [DllImport("kernel32.dll")]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindow callback, nint data);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int count);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int count);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect bounds);
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wparam, nint lparam);

    private readonly Process process;
    /// <summary>
    /// Maps each owned process id to its UTC start ticks, seeded with the launched process; entries
    /// are only ever added.
    /// </summary>
    private readonly Dictionary<int, long> owned = new Dictionary<int, long>();
    private readonly string windowClass;
    /// <summary>
    /// Window handle, its owning pid and that pid's start ticks are set together by WaitForWindow
    /// and rechecked by IsOpen.
    /// </summary>
    private nint window;
    private int windowPid;
    private long windowStarted;
    /// <summary>
    /// Lower bound for descendants: a child whose start ticks are earlier than this is never added
    /// to owned.
    /// </summary>
    private readonly long started;
    private delegate bool EnumWindow(nint window, nint data);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        internal uint Size;
        internal uint Usage;
        internal uint Id;
        internal nint Heap;
        internal uint Module;
        internal uint Threads;
        internal uint Parent;
        internal int Priority;
        internal uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string Exe;
    }
    private struct Rect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }
    private struct MonitorInfo
    {
        internal uint Size;
        internal Rect Monitor;
        internal Rect Work;
        internal uint Flags;
    }
    internal GameBrowser(Process process, string windowClass = null)
    {
        if (process == null)
        {
            throw new InvalidOperationException("No se pudo abrir la ventana del juego.");
        }
        this.process = process;
        this.windowClass = windowClass;
        this.started = process.StartTime.ToUniversalTime().Ticks;
        this.owned[process.Id] = this.started;
    }
    internal bool IsOpen
    {
        get
        {
            if (this.window == IntPtr.Zero || !IsWindow(this.window))
            {
                return false;
            }
            uint process;
            GetWindowThreadProcessId(this.window, out process);
            // Checks the handle, the owner pid and the owner's start time, so a recycled handle or
            // pid belonging to another process reads as closed.
            return (int)process == this.windowPid && Same(this.windowPid, this.windowStarted);
        }
    }
    /// <summary>
    /// Example: with a 32-char lowercase hex token T, caption "Game ECOS_EXIT:T" matches, but
    /// "ECOS_EXIT:Ta" does not, because a trailing hex digit means a longer token; a null, short or
    /// uppercase token always returns false.
    /// </summary>
    internal static bool IsExitCaption(string caption, string token)
    {
        if (!Regex.IsMatch(token ?? "", "^[a-f0-9]{32}$"))
        {
            return false;
        }
        string marker = "ECOS_EXIT:" + token;
        int start = (caption ?? "").IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return false;
        }
        int end = start + marker.Length;
        return end == caption.Length || !Uri.IsHexDigit(caption[end]);
    }
    internal bool RequestedExit(string token)
    {
        if (!IsOpen)
        {
            return false;
        }
        // Titles longer than the 1024-char buffer are truncated, which can cut off a marker near
        // the end.
        StringBuilder title = new StringBuilder(1024);
        GetWindowText(this.window, title, title.Capacity);
        return IsExitCaption(title.ToString(), token);
    }
    /// <summary>
    /// True only while pid is running and started at exactly the recorded ticks; any exception,
    /// such as a missing or inaccessible process, counts as not the same.
    /// </summary>
    private static bool Same(int pid, long start)
    {
        try
        {
            using (Process process = Process.GetProcessById(pid))
            {
                return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == start;
            }
        }
        catch
        {
            return false;
        }
    }
    private void RefreshOwnedProcesses()
    {
        // Flag 2 is TH32CS_SNAPPROCESS; an INVALID_HANDLE_VALUE (-1) result leaves owned
        // unchanged.
        nint snapshot = CreateToolhelp32Snapshot(2, 0);
        if (snapshot == new IntPtr(-1))
        {
            return;
        }
        try
        {
            ProcessEntry entry = new ProcessEntry();
            entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry));
            // Child pid to parent pid for every process in the snapshot.
            Dictionary<int, int> parents = new Dictionary<int, int>();
            if (Process32First(snapshot, ref entry))
            {
                do
                {
                    parents[(int)entry.Id] = (int)entry.Parent;
                }
                while (Process32Next(snapshot, ref entry));
            }
            bool added;
            // Repeats until a pass adds nothing, because dictionary order does not follow the
            // tree: for A->B->C with C seen before B, the first pass adds B, the second adds C,
            // the third ends the loop.
            do
            {
                added = false;
                foreach (KeyValuePair<int, int> pair in parents)
                {
                    // The parent must be owned and still be the same process, so a child of a
                    // reused parent pid is ignored.
                    if (!this.owned.ContainsKey(pair.Key) && this.owned.ContainsKey(pair.Value) && Same(pair.Value, this.owned[pair.Value]))
                    {
                        try
                        {
                            using (Process process = Process.GetProcessById(pair.Key))
                            {
                                long start = process.StartTime.ToUniversalTime().Ticks;
                                if (start >= this.started)
                                {
                                    this.owned[pair.Key] = start;
                                    added = true;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            while (added);
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }
    internal void WaitForWindow(CancellationToken cancellation)
    {
        // Total budget of 30 seconds, polling about every 100 ms and refreshing descendants on
        // each pass.
        DateTime end = DateTime.UtcNow.AddSeconds(30);
        EnumWindow callback = null;
        while (DateTime.UtcNow < end)
        {
            cancellation.ThrowIfCancellationRequested();
            this.RefreshOwnedProcesses();
            // Built once and held in a local so the same delegate stays referenced while
            // EnumWindows calls it.
            callback = callback ?? delegate(nint handle, nint data)
            {
                uint process;
                GetWindowThreadProcessId(handle, out process);
                long pidStart;
                // Keeps only visible windows with no owner (GetWindow command 4 is GW_OWNER) that
                // belong to a currently owned process.
                if (!IsWindowVisible(handle) || GetWindow(handle, 4) != IntPtr.Zero || !this.owned.TryGetValue((int)process, out pidStart) || !Same((int)process, pidStart))
                {
                    return true;
                }
                StringBuilder name = new StringBuilder(256);
                GetClassName(handle, name, name.Capacity);
                // Ordinal prefix match on the class name; a null windowClass accepts any class.
                if (this.windowClass != null && !name.ToString().StartsWith(this.windowClass, StringComparison.Ordinal))
                {
                    return true;
                }
                Rect bounds;
                // Skips windows narrower than 200 or shorter than 100 pixels, or whose bounds
                // cannot be read.
                if (!GetWindowRect(handle, out bounds) || bounds.Right - bounds.Left < 200 || bounds.Bottom - bounds.Top < 100)
                {
                    return true;
                }
                this.window = handle;
                this.windowPid = (int)process;
                this.windowStarted = pidStart;
                // Returning false stops EnumWindows, so the first qualifying window in enumeration
                // order wins.
                return false;
            };
            EnumWindows(callback, IntPtr.Zero);
            if (IsOpen)
            {
                return;
            }
            // WaitOne returns true only when cancellation is signalled, so it is thrown at once
            // rather than after another pass.
            if (cancellation.WaitHandle.WaitOne(100))
            {
                cancellation.ThrowIfCancellationRequested();
            }
        }
        throw new InvalidOperationException(
            "No se pudo encontrar la ventana del juego. Cierra la ventana anterior del juego y vuelve a abrirlo.");
    }

    internal void EnterFullScreen()
    {
        if (!IsOpen)
        {
            return;
        }

        MonitorInfo info = new MonitorInfo();
        info.Size = (uint)Marshal.SizeOf(typeof(MonitorInfo));
        // Flag 2 is MONITOR_DEFAULTTONEAREST, so a window spanning monitors uses the one it
        // overlaps most.
        if (!GetMonitorInfo(MonitorFromWindow(window, 2), ref info))
        {
            throw new InvalidOperationException("No se pudo activar la pantalla completa.");
        }
        // Command 9 is SW_RESTORE, bringing a minimized or maximized window back to a normal state
        // before resizing.
        ShowWindow(window, 9);
        long style = GetWindowLongPtr(window, -16);
        // Index -16 is GWL_STYLE; the mask clears WS_CAPTION (0xC00000) and WS_THICKFRAME
        // (0x40000), leaving a borderless window.
        SetWindowLongPtr(window, -16, new IntPtr(style & ~0xC40000));
        // Uses the full monitor rectangle rather than the work area, so the window also covers the
        // taskbar.
        Rect bounds = info.Monitor;
        // 0x60 is SWP_FRAMECHANGED | SWP_SHOWWINDOW, which applies the new style; a zero
        // insert-after handle is HWND_TOP.
        if (!SetWindowPos(window, IntPtr.Zero, bounds.Left, bounds.Top,
            bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, 0x60))
        {
            throw new InvalidOperationException("No se pudo activar la pantalla completa.");
        }
        SetForegroundWindow(window);
    }

    internal void CloseWindow()
    {
        if (IsOpen)
        {
            // Message 16 is WM_CLOSE; it is posted, so this returns without waiting for the window
            // to close.
            PostMessage(window, 16, IntPtr.Zero, IntPtr.Zero);
        }
    }
    public void Dispose()
    {
        // Releases only the Process object; the window and the game process stay as they are.
        this.process.Dispose();
    }
}
