/*
 * Each call to Nudge sends a synthetic Shift+F15 press and release through the Win32 keybd_event
 * call.
 */
using System.Runtime.InteropServices;

namespace Galmenix.ExternalIpMonitor.App.Services;

public sealed class KeepAliveService
{
    private const byte VK_SHIFT = 0x10;
    private const byte VK_F15 = 0x7E;
    private const int KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

    public void Nudge()
    {
        // A flag of 0 means key down; the keys are released in the reverse order of pressing, so
        // no key is left held down.
        keybd_event(VK_SHIFT, 0, 0, 0);
        keybd_event(VK_F15, 0, 0, 0);
        keybd_event(VK_F15, 0, KEYEVENTF_KEYUP, 0);
        keybd_event(VK_SHIFT, 0, KEYEVENTF_KEYUP, 0);
    }
}
