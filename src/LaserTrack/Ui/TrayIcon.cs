/*
 * Shows a notification-area icon for one WPF window through Shell_NotifyIcon and turns the icon's
 * callback messages into events. The constructor hooks the window's HwndSource and prepares a
 * single NOTIFYICONDATA that Show, Hide and SetTooltip reuse. _added tracks whether the shell
 * currently holds the icon, so each call picks add, modify or delete. Dispose removes the icon and
 * the hook and frees an extracted icon handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LaserTrack.Ui;

/// <summary>시스템 트레이 아이콘(창별 사용). Shell_NotifyIconW + HwndSource 후크.
/// 더블클릭/우클릭 → <see cref="DoubleClicked"/>/<see cref="RightClicked"/> 으로 전달한다.</summary>
public sealed class TrayIcon : IDisposable
{
    private const int WM_APP = 0x8000;
    /// <summary>
    /// The shell posts this message to the owner window for icon mouse events; WM_APP+1 keeps it
    /// clear of system message ids.
    /// </summary>
    private const int CallbackMsg = WM_APP + 1;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_LBUTTONUP = 0x0202;

    private const int NIM_ADD = 0;
    private const int NIM_MODIFY = 1;
    private const int NIM_DELETE = 2;
    private const int NIF_MESSAGE = 0x1;
    private const int NIF_ICON = 0x2;
    private const int NIF_TIP = 0x4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// This is a fixed 128-character buffer; Trim keeps at most 127 characters so a terminating
        /// null still fits.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("shell32.dll", EntryPoint = "ExtractIconExW", CharSet = CharSet.Unicode)]
    private static extern int ExtractIconEx(string file, int index, out IntPtr large, out IntPtr small, int count);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private readonly IntPtr _hwnd;
    private readonly HwndSource _source;
    private NOTIFYICONDATA _data;
    private bool _added;
    private bool _disposed;

    public event Action? DoubleClicked;
    public event Action? RightClicked;

    public TrayIcon(Window owner, string tooltip)
    {
        // EnsureHandle creates the native window if it does not exist yet, so the icon can be set
        // up before the window is shown.
        _hwnd = new WindowInteropHelper(owner).EnsureHandle();
        _source = HwndSource.FromHwnd(_hwnd);
        _source.AddHook(Hook);

        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = NIF_ICON | NIF_TIP | NIF_MESSAGE,
            uCallbackMessage = CallbackMsg,
            hIcon = LoadAppIcon(),
            szTip = Trim(tooltip)
        };
    }

    public void Show()
    {
        if (_disposed) return;
        // The first Show adds the icon; later calls send NIM_MODIFY with the current data.
        Shell_NotifyIcon(_added ? NIM_MODIFY : NIM_ADD, ref _data);
        _added = true;
    }

    public void Hide()
    {
        if (_added)
        {
            Shell_NotifyIcon(NIM_DELETE, ref _data);
            _added = false;
        }
    }

    public void SetTooltip(string tip)
    {
        // While hidden, the new tip is only stored and goes out with the next Show.
        _data.szTip = Trim(tip);
        if (_added) Shell_NotifyIcon(NIM_MODIFY, ref _data);
    }

    private static string Trim(string s) => s.Length > 127 ? s[..127] : s;

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == CallbackMsg)
        {
            // The low 16 bits of lParam carry the mouse message that occurred over the icon.
            int ev = (int)(lParam.ToInt64() & 0xFFFF);
            if (ev == WM_LBUTTONDBLCLK) DoubleClicked?.Invoke();
            else if (ev == WM_RBUTTONUP) RightClicked?.Invoke();
            else if (ev == WM_LBUTTONUP) { /* 단일 클릭 무시 */ }
            // Only the callback message is marked handled; all other window messages continue to
            // WPF.
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>실행 파일의 앱 아이콘(첫 번째)을 트레이용으로 추출:
    /// 없으면 시스템 기본 애플리케이션 아이콘.</summary>
    private static IntPtr LoadAppIcon()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // Asks for just the first icon; a return above 0 means at least one handle was
            // extracted.
            if (exe != null && ExtractIconEx(exe, 0, out IntPtr large, out IntPtr small, 1) > 0)
            {
                if (small != IntPtr.Zero)
                {
                    // The large handle is not needed when a small one exists, so it is destroyed
                    // here rather than kept.
                    if (large != IntPtr.Zero) DestroyIcon(large);
                    return small;
                }
                if (large != IntPtr.Zero) return large;
            }
        }
        catch { }
        // Reached when there is no process path, nothing was extracted, or extraction threw.
        return LoadIcon(IntPtr.Zero, (IntPtr)32512);   // IDI_APPLICATION
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting this first makes a repeated Dispose return early and turns later Show calls into
        // no-ops.
        _disposed = true;
        Hide();
        try { _source.RemoveHook(Hook); } catch { }
        if (_data.hIcon != LoadIcon(IntPtr.Zero, (IntPtr)32512)) DestroyIcon(_data.hIcon);   // 추출한 아이콘만 해제(시스템 기본 아이콘은 공유)
    }
}
