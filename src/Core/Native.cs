/*
 * Declares the Win32 entry points and constants that the app uses to keep the PC awake, register
 * global media-key hotkeys, post messages such as a monitor-power command, put the machine to
 * sleep and sort names the way Explorer does.
 */
using System;
using System.Runtime.InteropServices;

namespace PC2TV.Core;

internal static class Native
{
    /// <summary>
    /// Passed to SetThreadExecutionState to keep the system from sleeping while it is set.
    /// </summary>
    public const uint ES_SYSTEM_REQUIRED = 0x00000001;

    /// <summary>
    /// Returns the previous execution state, or zero on failure.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern uint SetThreadExecutionState(uint esFlags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Passing false for hibernate requests sleep rather than hibernation.
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    public static extern bool SetSuspendState(
        [MarshalAs(UnmanagedType.Bool)] bool hibernate,
        [MarshalAs(UnmanagedType.Bool)] bool forceCritical,
        [MarshalAs(UnmanagedType.Bool)] bool disableWakeEvent);

    /// <summary>
    /// The shell's own ordering for names - "Episode 2" before "Episode 10".
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int StrCmpLogicalW(string x, string y);

    /// <summary>
    /// As a window handle, this sends a posted message to all top-level windows.
    /// </summary>
    public static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    /// <summary>
    /// Stops a held key from firing repeated WM_HOTKEY messages.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
    public const uint VK_MEDIA_PLAY_PAUSE = 0xB3;
    public const uint VK_MEDIA_NEXT_TRACK = 0xB0;
    public const uint VK_MEDIA_PREV_TRACK = 0xB1;
    public const uint VK_MEDIA_STOP = 0xB2;
    /// <summary>
    /// Used with wParam SC_MONITORPOWER to change display power through a posted message.
    /// </summary>
    public const int WM_SYSCOMMAND = 0x0112;
    public const int SC_MONITORPOWER = 0xF170;
    public const int WM_HOTKEY = 0x0312;
}
