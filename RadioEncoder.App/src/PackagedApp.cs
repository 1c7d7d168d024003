/*
 * Detects once whether the process runs inside an MSIX package, and opens a support chat link with
 * a prefilled, URL-escaped message through the shell.
 */
using System.Runtime.InteropServices;

namespace RadioEncoder.App;

/// <summary>
/// Tells whether this process runs inside an MSIX package or as a loose desktop .exe.
/// GetCurrentPackageFullName on a non-packaged Win32 process fails with
/// APPMODEL_ERROR_NO_PACKAGE; where the export is missing, the call is treated as not packaged.
/// </summary>
public static class PackagedApp
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, char[]? name);

    private static bool Detect()
    {
        try
        {
            int length = 0;
            // Success (0) needs a buffer; ERROR_INSUFFICIENT_BUFFER means "yes, packaged".
            return GetCurrentPackageFullName(ref length, null) != 15700; // 15700 = NO_PACKAGE
        }
        catch
        {
            return false; // no such export on this OS — definitely not a package
        }
    }

    /// <summary>
    /// The static initializer runs Detect once and caches the result, so every later read returns
    /// that same value.
    /// </summary>
    public static bool IsPackaged { get; } = Detect();
}

/// <summary>Opens a WhatsApp support chat with a prefilled message.</summary>
public static class SupportLink
{
    public static void Open()
    {
        // Percent-escaping keeps the spaces and other characters of the message valid inside the
        // query string.
        string message = Uri.EscapeDataString("Please i need help with the radio encoder App");
        try
        {
            // UseShellExecute lets the default handler open the URL. Any launch failure is
            // swallowed, so the call never reports whether a chat opened.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                $"https://wa.me/15555550123?text={message}") { UseShellExecute = true });
        }
        catch { }
    }
}
