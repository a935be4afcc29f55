/*
 * The user32 calls the overlay makes: global hotkeys, the foreground window, and the copy
 * shortcut sent to the game as key presses.
 */
using System;
using System.Runtime.InteropServices;

namespace PoE2BlueprintOverlay;

internal static class Win32Native
{
    private const byte VK_CONTROL = 0x11;
    private const byte VK_C = 0x43;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    /// <summary>
    /// Presses and releases Ctrl+C for whichever window has focus; some games only see the keys
    /// with the extended flag, others only without it.
    /// </summary>
    public static void SendCopyShortcut(bool extended)
    {
        var flags = extended ? KEYEVENTF_EXTENDEDKEY : 0;
        keybd_event(VK_CONTROL, 0, flags, UIntPtr.Zero);
        keybd_event(VK_C, 0, flags, UIntPtr.Zero);
        keybd_event(VK_C, 0, flags | KEYEVENTF_KEYUP, UIntPtr.Zero);
        keybd_event(VK_CONTROL, 0, flags | KEYEVENTF_KEYUP, UIntPtr.Zero);
    }
}
