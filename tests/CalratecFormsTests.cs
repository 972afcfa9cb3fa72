/*
 * Drives the capture forms without a user by calling their protected mouse, key and window-message
 * handlers, either through test subclasses or through reflection. It then checks the dialog
 * result, selection and events that come out. Selector opens each selector on a blank 200 by 200
 * bitmap, Controls injects system commands, and the hotkey test feeds a hotkey message straight
 * into WndProc.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms share one display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CalratecFormsTests
{
    private class Selector : CalratecSelector
    {
        /// <summary>
        /// Every selector gets a blank 200 by 200 bitmap and bounds that start at the origin, and
        /// every point the tests use lies inside them.
        /// </summary>
        public Selector() : base(new Bitmap(200, 200), new Rectangle(0, 0, 200, 200)) { }
        /// <summary>
        /// Plays a drag as one press, a single move to the end point and a release, calling the
        /// protected handlers directly so that no window has to be shown.
        /// </summary>
        public void Drag(int fromX, int fromY, int toX, int toY)
        {
            OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, fromX, fromY, 0));
            OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, toX, toY, 0));
            OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, toX, toY, 0));
        }
        public void RightClick() { OnMouseDown(new MouseEventArgs(MouseButtons.Right, 1, 20, 20, 0)); }
        public void Press(Keys key) { OnKeyDown(new KeyEventArgs(key)); }
    }

    private class Controls : CalratecControls
    {
        public void SendSysCommand(long command)
        {
            // 0x0112 is WM_SYSCOMMAND, and the command goes in wParam. Passing the message
            // straight to WndProc skips the message loop, and reading Handle first creates the
            // window handle.
            Message m = Message.Create(Handle, 0x0112, new IntPtr(command), IntPtr.Zero);
            WndProc(ref m);
        }
    }

    [Fact]
    public void SelectorNormalizesADragAndClosesWithOk()
    {
        using (var selector = new Selector())
        {
            // A right-to-left drag from (50,40) to (10,70) must give left 10, top 40, width
            // 50-10=40 and height 70-40=30.
            selector.Drag(50, 40, 10, 70);
            Assert.Equal(new Rectangle(10, 40, 40, 30), selector.Selection);
            Assert.Equal(DialogResult.OK, selector.DialogResult);
        }
    }

    [Fact]
    public void SelectorStaysOpenForADragUnderThreePixels()
    {
        using (var selector = new Selector())
        {
            // This drag is only 2 pixels wide, though 50 tall, and it must leave the dialog open.
            selector.Drag(50, 40, 52, 90);
            Assert.Equal(DialogResult.None, selector.DialogResult);
        }
    }

    [Fact]
    public void SelectorCancelsOnEscapeAndRightClick()
    {
        using (var selector = new Selector())
        {
            selector.Press(Keys.Escape);
            Assert.Equal(DialogResult.Cancel, selector.DialogResult);
        }
        using (var selector = new Selector())
        {
            selector.RightClick();
            Assert.Equal(DialogResult.Cancel, selector.DialogResult);
        }
    }

    [Fact]
    public void MinimizeOfTheMinimizedControlsRequestsACapture()
    {
        using (var controls = new Controls { WindowState = FormWindowState.Minimized })
        {
            int requests = 0;
            controls.CaptureRequested += () => requests++;
            // 0xF020 is SC_MINIMIZE. Sent while the window is already minimized, it must raise
            // CaptureRequested exactly once and leave the window minimized.
            controls.SendSysCommand(0xF020);
            Assert.Equal(1, requests);
            Assert.Equal(FormWindowState.Minimized, controls.WindowState);
        }
    }

    [Fact]
    public void MinimizeOfTheShownControlsRequestsNoCapture()
    {
        using (var controls = new Controls())
        {
            int requests = 0;
            controls.CaptureRequested += () => requests++;
            controls.SendSysCommand(0xF020);
            Assert.Equal(0, requests);
        }
    }

    [Fact]
    public void HotkeyMessageStartsACapture()
    {
        bool captured = false;
        using (var hotkey = new CalratecHotkey(() => captured = true))
        {
            var arguments = new object[] { Message.Create(hotkey.Handle, 0x0312, new IntPtr(1), IntPtr.Zero) };
            // WndProc is not public, so it is reached by reflection. 0x0312 is WM_HOTKEY, and
            // wParam 1 is the hotkey id.
            typeof(CalratecHotkey).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hotkey, arguments);
        }
        Assert.True(captured);
    }
}
