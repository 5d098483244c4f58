/*
 * Creates a hidden host window for the shell's status icon and adds one icon, describing it with a
 * single reused NotifyIconData. Update changes that icon's image and tooltip, and Notify uses the
 * same icon to show a balloon. HandleMessage receives the shell's callbacks and turns clicks and
 * menu choices into the OpenRequested, ScanRequested and ExitRequested events. It also re-adds the
 * icon when Explorer broadcasts TaskbarCreated. Dispose removes the icon, destroys the window and
 * frees the icons loaded from file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalvaLia.ManagementUI.Services;

/// <summary>
/// The GalvaLia status icon, drawn straight on the Win32 shell. WinUI 3 has no tray API,
/// so this talks to shell32 and user32 directly.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TrayIcon : IDisposable
{
    // --- window messages ---------------------------------------------------
    private const int WM_DESTROY = 0x0002;
    private const int WM_COMMAND = 0x0111;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    /// <summary>
    /// The callback message the shell posts to _hwnd for mouse activity on the icon. HandleMessage
    /// reads the mouse message from the low word of lParam.
    /// </summary>
    private const int WM_APP_TRAY = 0x0401;

    // Shell_NotifyIcon
    private const int NIM_ADD = 0x00;
    private const int NIM_MODIFY = 0x01;
    private const int NIM_DELETE = 0x02;
    private const int NIF_MESSAGE = 0x01;
    private const int NIF_ICON = 0x02;
    private const int NIF_TIP = 0x04;
    private const int NIF_INFO = 0x10;
    private const int NIIF_INFO = 0x01;
    private const int NIIF_WARNING = 0x02;
    private const int NIIF_ERROR = 0x03;

    // menu
    private const int MF_STRING = 0x00;
    private const int MF_SEPARATOR = 0x800;
    private const int TPM_RIGHTBUTTON = 0x0002;
    private const int TPM_RETURNCMD = 0x0100;
    /// <summary>
    /// These ids are shared by the popup menu items and both command paths. They must stay nonzero,
    /// because TrackPopupMenu with TPM_RETURNCMD returns 0 when the menu is dismissed without a
    /// choice.
    /// </summary>
    private const int IdOpen = 1, IdScan = 2, IdExit = 3;

    // icons
    private const int ImageIcon = 1;
    private const int LrLoadFromFile = 0x00000010;
    /// <summary>
    /// SM_CXSMICON and SM_CYSMICON, the small-icon width and height that LoadLogo asks for.
    /// </summary>
    private const int SmCxSmIcon = 49, SmCySmIcon = 50;
    /// <summary>
    /// IconFor falls back to these stock icons when a state's file icon failed to load.
    /// </summary>
    private static readonly IntPtr IdiShield = new(32518); // IDI_SHIELD (Windows 8+)
    private static readonly IntPtr IdiWarning = new(32515);
    private static readonly IntPtr IdiError = new(32513);

    // --- structures --------------------------------------------------------
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        /// <summary>
        /// This is set from Marshal.SizeOf so the shell can tell which layout it was given. The
        /// field order below must match the shell structure up to hBalloonIcon.
        /// </summary>
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// The 128-character buffer includes the terminator, which is why Update caps the tooltip
        /// at 127 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public int dwState;
        public int dwStateMask;
        /// <summary>
        /// Sized to match Notify's 255-character message limit plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public int uTimeoutOrVersion;
        /// <summary>
        /// Sized to match Notify's 63-character title limit plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    private struct Point { public int X; public int Y; }

    private struct WndClass
    {
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
    }

    private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    // --- imports -----------------------------------------------------------
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClass(ref WndClass wndClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName,
        int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr iconName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadImage(IntPtr instance, string name, int type, int cx, int cy, int load);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(IntPtr menu, int flags, int id, string? item);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(IntPtr menu);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(IntPtr menu, int flags, int x, int y, int reserved, IntPtr hwnd, IntPtr rect);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    // From WinUser.h; required alongside RegisterWindowMessage, not as an alternative to it.
    private const uint MsgfltAllow = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, IntPtr changeFilterStruct);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    // --- state ------------------------------------------------------------
    private readonly uint _taskbarCreated;
    private readonly WndProc _wndProc; // held so the delegate is not collected
    private readonly IntPtr _hwnd;
    /// <summary>
    /// IconFor indexes this array by (int)state. Its order must therefore match the order of names
    /// in LoadLogo and the TrayState values.
    /// </summary>
    private readonly IntPtr[] _logo = new IntPtr[3]; // protected, reduced, not protected
    /// <summary>
    /// Every Shell_NotifyIcon call uses this one struct, including the re-add after an Explorer
    /// restart. Its uFlags must be back to the icon, tip and message set whenever Notify is not
    /// running.
    /// </summary>
    private NotifyIconData _data;
    /// <summary>
    /// Stays false when NIM_ADD fails. Update then retries the add instead of modifying an icon
    /// that does not exist.
    /// </summary>
    private bool _added;
    private bool _disposed;

    /// <summary>
    /// Whether the icon is actually registered with the taskbar. If it is not, the user
    /// closes to nothing and the process looks frozen rather than minimised to the tray.
    /// </summary>
    public bool IsRegistered => _added;

    public event Action? OpenRequested;
    public event Action? ScanRequested;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        _wndProc = HandleMessage;

        var wc = new WndClass
        {
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
            lpszClassName = "GalvaLia.TrayHost",
            hInstance = GetModuleHandle(null),
        };
        RegisterClass(ref wc);
        // The window has zero size and no style, so it is never visible. It exists only to receive
        // the tray callback, WM_COMMAND and TaskbarCreated.
        _hwnd = CreateWindowEx(0, wc.lpszClassName, "GalvaLia tray", 0, 0, 0, 0, 0,
            IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);

        // Under UIPI a non-elevated window drops TaskbarCreated from a lower-integrity
        // sender, so the icon silently vanishes when Explorer restarts.
        if (_hwnd != IntPtr.Zero)
        {
            ChangeWindowMessageFilterEx(_hwnd, _taskbarCreated, MsgfltAllow, IntPtr.Zero);
        }

        // Must run before _data is built, because IconFor reads _logo to pick the initial icon.
        LoadLogo();

        _data = new NotifyIconData
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_APP_TRAY,
            hIcon = IconFor(TrayState.Protected),
            szTip = "GalvaLia",
        };
        // A failed add is logged rather than thrown, so the console still starts. A later Update
        // retries the add.
        _added = Shell_NotifyIcon(NIM_ADD, ref _data);
        if (_added)
        {
            App.Log("TrayIcon: registered with the shell.");
        }
        else
        {
            App.Log($"TrayIcon: Shell_NotifyIcon(NIM_ADD) FAILED, win32 error {Marshal.GetLastWin32Error()}. " +
                "The status icon will not appear.");
        }
    }

    /// <summary>
    /// The state's own icon, or the stock shield, warning or error icon when that icon file
    /// did not load.
    /// </summary>
    private IntPtr IconFor(TrayState state)
    {
        // Example: if tray-reduced.ico failed, _logo[1] is zero, so Reduced falls through to the
        // stock warning icon.
        if (_logo[(int)state] != IntPtr.Zero)
            return _logo[(int)state];
        var stock = state switch
        {
            TrayState.NotProtected => IdiError,
            TrayState.Reduced => IdiWarning,
            _ => IdiShield,
        };
        // A null instance makes LoadIcon return a shared system icon. That icon is not stored in
        // _logo, so Dispose never destroys it.
        return LoadIcon(IntPtr.Zero, stock);
    }

    /// <summary>
    /// Loads the state icons at the SYSTEM small-icon size for this display and DPI. The shell
    /// displays an HICON at the size it was loaded, so a fixed 16x16 leaves the tray undersized
    /// and blurry above 100% scaling.
    /// </summary>
    private void LoadLogo()
    {
        // The size follows the display's DPI, for example 24x24 at 150% scaling instead of 16x16.
        int cx = GetSystemMetrics(SmCxSmIcon);
        int cy = GetSystemMetrics(SmCySmIcon);
        var names = new[] { "tray-protected.ico", "tray-reduced.ico", "tray-notprotected.ico" };
        var failures = new List<string>();
        for (int state = 0; state < names.Length; state++)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Assets", names[state]);
            // LR_LOADFROMFILE makes name a file path. A missing or unreadable file leaves a zero
            // handle, and IconFor then substitutes a stock icon.
            _logo[state] = LoadImage(IntPtr.Zero, path, ImageIcon, cx, cy, LrLoadFromFile);
            if (_logo[state] == IntPtr.Zero)
            {
                // Read straight after the failing call, since the import sets SetLastError.
                failures.Add($"{names[state]} (win32 error {Marshal.GetLastWin32Error()})");
            }
        }
        App.Log(failures.Count == 0
            ? $"TrayIcon: logo icons loaded at {cx}x{cy} for all three states."
            : "TrayIcon: logo icons NOT loaded for " + string.Join(", ", failures) +
              "; those states show the stock icon.");
    }

    public void Update(TrayState state, string tooltip)
    {
        if (_disposed)
        {
            return;
        }
        _data.hIcon = IconFor(state);
        // Example: a 200-character tooltip becomes its first 124 characters plus "...", which is
        // 127 characters and fits the 128 buffer.
        _data.szTip = tooltip.Length > 127 ? tooltip[..124] + "..." : tooltip;
        // Sets the flags so this call sends the icon, the tip and the callback message. The add
        // also needs these to wire up clicks.
        _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
        if (!_added)
        {
            // The add already carries the new icon and tip, so no modify follows.
            _added = Shell_NotifyIcon(NIM_ADD, ref _data);
            return;
        }
        Shell_NotifyIcon(NIM_MODIFY, ref _data);
    }

    public void Notify(string title, string message, TrayState severity)
    {
        // A balloon needs a registered icon. Unlike Update, this method does not retry the add.
        if (_disposed || !_added)
        {
            return;
        }
        // With only NIF_INFO set, this modify shows the balloon and leaves the current icon and
        // tooltip untouched.
        _data.uFlags = NIF_INFO;
        // Example: an 80-character title becomes 60 characters plus "...", which is 63 and fits
        // the 64 buffer.
        _data.szInfoTitle = title.Length > 63 ? title[..60] + "..." : title;
        _data.szInfo = message.Length > 255 ? message[..252] + "..." : message;
        _data.dwInfoFlags = severity switch
        {
            TrayState.NotProtected => NIIF_ERROR,
            TrayState.Reduced => NIIF_WARNING,
            _ => NIIF_INFO,
        };
        Shell_NotifyIcon(NIM_MODIFY, ref _data);
        // Restores the flags so that a later re-add after TaskbarCreated, or an Update, sends the
        // icon, tip and callback message rather than a balloon alone.
        _data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
    }

    private IntPtr HandleMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // This is tested before the switch because the value is only known at runtime and cannot
        // be a case label.
        if (msg == _taskbarCreated)
        {
            // Explorer restarted, which takes the tray with it and says nothing.
            _added = Shell_NotifyIcon(NIM_ADD, ref _data);
            return IntPtr.Zero;
        }

        switch (msg)
        {
            case WM_COMMAND:
                // The low word of wParam holds the menu command id.
                switch ((int)(wParam.ToInt64() & 0xFFFF))
                {
                    case IdOpen: OpenRequested?.Invoke(); break;
                    case IdScan: ScanRequested?.Invoke(); break;
                    case IdExit: ExitRequested?.Invoke(); break;
                }
                return IntPtr.Zero;
            case WM_DESTROY:
                return IntPtr.Zero;
        }

        if (msg == WM_APP_TRAY)
        {
            // No version is set in uTimeoutOrVersion, so the shell uses the default callback
            // format, in which the low word of lParam is the mouse message.
            int ev = (int)(lParam.ToInt64() & 0xFFFF);
            if (ev == WM_LBUTTONUP || ev == WM_LBUTTONDBLCLK)
            {
                OpenRequested?.Invoke();
            }
            else if (ev == WM_RBUTTONUP)
            {
                ShowMenu();
            }
            return IntPtr.Zero;
        }

        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        if (menu == IntPtr.Zero)
        {
            return;
        }
        try
        {
            AppendMenu(menu, MF_STRING, IdOpen, "Open GalvaLia");
            AppendMenu(menu, MF_STRING, IdScan, "Run a scan...");
            AppendMenu(menu, MF_SEPARATOR, 0, null);
            AppendMenu(menu, MF_STRING, IdExit, "Exit (the engine keeps running)");

            GetCursorPos(out var pt);
            SetForegroundWindow(_hwnd); // or the menu will not dismiss on outside click
            // TPM_RETURNCMD makes TrackPopupMenu return the chosen id instead of posting
            // WM_COMMAND, so the switch below handles the user's choice directly.
            int cmd = TrackPopupMenu(menu, TPM_RIGHTBUTTON | TPM_RETURNCMD, pt.X, pt.Y, 0, _hwnd, IntPtr.Zero);
            switch (cmd)
            {
                case IdOpen: OpenRequested?.Invoke(); break;
                case IdScan: ScanRequested?.Invoke(); break;
                case IdExit: ExitRequested?.Invoke(); break;
            }
        }
        finally
        {
            // In a finally block so the menu handle is freed even if an event handler throws.
            DestroyMenu(menu);
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing. Update and Notify also return early once _disposed is
        // set.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_added)
        {
            // Runs before DestroyWindow, because the shell identifies the icon by hWnd and uID.
            Shell_NotifyIcon(NIM_DELETE, ref _data);
            _added = false;
        }
        if (_hwnd != IntPtr.Zero)
        {
            DestroyWindow(_hwnd);
        }
        for (int i = 0; i < _logo.Length; i++)
        {
            if (_logo[i] != IntPtr.Zero)
            {
                // Only icons loaded from file are destroyed here. The stock icons from IconFor are
                // shared and were never stored.
                DestroyIcon(_logo[i]);
                _logo[i] = IntPtr.Zero;
            }
        }
    }
}
