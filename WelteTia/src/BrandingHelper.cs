/*
 * Reads the product name once and caches it, checking two registry key paths in order, and for
 * each the current-user hive before local-machine. The first non-blank FriendlyName string wins;
 * otherwise the name is "Telvirel".
 */
using Microsoft.Win32;

namespace WelteTia;

public static class BrandingHelper
{
    private static string? _productName;

    public static string ProductName => _productName ??= ReadProductName();

    private static string ReadProductName()
    {
        foreach (string keyPath in new[]
        {
            @"SOFTWARE\Telvirel\DesktopApp",
            @"SOFTWARE\Microsoft\Office\Excel\Addins\TelvirelDesktop",
        })
        {
            foreach (RegistryKey hive in new RegistryKey?[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using RegistryKey? key = hive?.OpenSubKey(keyPath);
                if (key?.GetValue("FriendlyName") is string name && !string.IsNullOrWhiteSpace(name))
                    return name;
            }
        }

        return "Telvirel";
    }
}
