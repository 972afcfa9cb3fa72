using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>The global capture request: one message per keydown.</summary>
public sealed class CalratecHotkey : NativeWindow, IDisposable
{
    private static readonly bool runningOnMono = Type.GetType("Mono.Runtime") != null;
    private readonly Action capture;

    public CalratecHotkey(Action callback)
    {
        capture = callback;
        // Parent -3 is HWND_MESSAGE, which makes this a message-only window that is never shown.
        // Mono's X11 driver cannot resolve that parent, so there the window has none.
        CreateHandle(new CreateParams { Caption = "Calratec hotkey listener", Parent = runningOnMono ? IntPtr.Zero : new IntPtr(-3) });
        int id = 1;
        // With MOD_NOREPEAT, holding the keys does not send further requests.
        const uint modifiers = 0x4006; // MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT
        const uint keyTwo = 0x32;
        if (RegisterHotKey(Handle, id, modifiers, keyTwo)) { CalratecTray.Log("Ctrl+Shift+2 registered"); return; }
        int error = Marshal.GetLastWin32Error();
        CalratecTray.Log("Hotkey registration failed: " + error);
        // Failure is not fatal, because the tray menu still offers capture.
        MessageBox.Show("Ctrl+Shift+2 could not be registered (Windows error " + error + "). Use Capture region in the Calratec tray menu.", "Calratec");
    }

    protected override void WndProc(ref Message m)
    {
        // 0x0312 is WM_HOTKEY, and its wParam carries the id registered above.
        if (m.Msg == 0x0312 && m.WParam.ToInt32() == 1) capture();
        base.WndProc(ref m);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// The registration belongs to this handle, so it is released before the handle is destroyed.
    /// Mono's X11 driver cannot destroy a window that belongs to no control, so there the handle
    /// is only released.
    /// </summary>
    public void Dispose() { UnregisterHotKey(Handle, 1); if (runningOnMono) ReleaseHandle(); else DestroyHandle(); }
}
