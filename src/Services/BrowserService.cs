/*
 * Opens a URL through the shell's default handler, then disposes the returned process handle.
 */
using System.Diagnostics;

namespace ModUpdater2.Services;

/// <summary>用系统默认浏览器打开链接。</summary>
public static class BrowserService
{
    public static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
