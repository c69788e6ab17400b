using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Licensing;

namespace App
{
    /// <summary>
    /// The names the pages call on their owner, and the user32 calls of the window frame.
    /// </summary>
    internal sealed partial class MainForm
    {
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);

        internal void Status(string text) => SetStatusText(text);
        internal void NotifyInfo(string text) => SetStatusText(text);
        internal void AddFooterButtons(int navIndex, Control[] actions) => SetPageHeaderActions(navIndex, actions);
        internal void NavigateFromWorkspace(string navTitle) => NavigateTo(navTitle);
        internal void Log(string text) => AppLogger.LogRaw(text);
        internal bool IsReady() => IsHandleCreated && !IsDisposed;
        internal void QueuePageSwitch(int index) => BeginInvoke(new Action(() => ShowSection(index)));
    }
}
