using Microsoft.Win32;

namespace LanroNo.Agents;

/// <summary>
/// Start at logon: one value under the per-user Run key whose data starts the running exe with
/// "--background", which App reads as a logon launch (the tray only, no window).
/// </summary>
public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TelvirelDesktopApp";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string command && command.Length > 0;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        // The path is quoted so a folder with spaces still reads as one program.
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The running program's path is unknown.");
        key.SetValue(ValueName, $"\"{exe}\" --background");
    }
}
