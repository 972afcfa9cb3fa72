/*
 * Shows a settings form on request and, while that form is already minimized and not being shown
 * by ShowControls, turns a further minimize system command into a CaptureRequested event instead
 * of the default handling.
 */
using System;
using System.Windows.Forms;

/// <summary>The durable settings surface that exists only when asked for.</summary>
public class CalratecControls : Form
{
    private const int WmSysCommand = 0x0112;
    private const long ScMinimize = 0xF020;

    private bool showingControls;

    public event Action CaptureRequested;

    public void ShowControls()
    {
        showingControls = true;
        try { Show(); WindowState = FormWindowState.Normal; Activate(); }
        finally { showingControls = false; }
    }

    /// <summary>Reserves WM_SYSCOMMAND/SC_MINIMIZE as the live capture gesture.</summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmSysCommand)
        {
            // The low four bits of the command word are used by the system, so they are masked off
            // before comparing with SC_MINIMIZE.
            long command = m.WParam.ToInt64() & 0xFFF0;
            if (command == ScMinimize && WindowState == FormWindowState.Minimized && !showingControls)
            {
                if (CaptureRequested != null) CaptureRequested();
                return;
            }
        }
        base.WndProc(ref m);
    }
}
