/*
 * Opens the sign-in address in the system browser: a shell open on Windows and macOS, xdg-open
 * elsewhere.
 */
using System.Diagnostics;

namespace Parasites.Accounts;

public sealed class SystemLoginBrowser : ILoginBrowser
{
    public void Open(Uri uri)
    {
        var info = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", [uri.AbsoluteUri]) { UseShellExecute = false };
        using var process = Process.Start(info) ?? throw new IOException("The browser did not start.");
    }
}
