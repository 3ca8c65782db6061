/*
 * Turns "--name=value" arguments into smoke-run settings. Unrecognised arguments are skipped, and
 * a switch given twice keeps its last value.
 */
namespace LanroNo;

/// <summary>
/// Command-line switches for scripted smoke runs.
/// </summary>
public sealed class SmokeOptions
{
    public string? ScriptPath { get; private set; }

    public string? ScreenshotPath { get; private set; }

    public bool ExitAfter { get; private set; }

    public string? ProjectFolder { get; private set; }

    public int DelayMs { get; private set; } = 6000;

    public int ScriptTimeoutMs { get; private set; } = 60000;

    /// <summary>
    /// The project folder and the timing values do not count here. Only a script, a screenshot or
    /// --exit marks a smoke run.
    /// </summary>
    public bool Any => ScriptPath is not null || ScreenshotPath is not null || ExitAfter;

    public static SmokeOptions Parse(string[] args)
    {
        var options = new SmokeOptions();
        foreach (var arg in args)
        {
            // Splits at the first '=' only, so a value may itself contain '='. Surrounding double
            // quotes are then removed.
            var parts = arg.Split('=', 2);
            var name = parts[0];
            var value = parts.Length > 1 ? parts[1].Trim('"') : string.Empty;
            switch (name)
            {
                case "--run-script":
                    options.ScriptPath = value;
                    break;
                case "--screenshot":
                    options.ScreenshotPath = value;
                    break;
                case "--delay":
                    // A value that is not an integer leaves the 6000 ms default in place.
                    if (int.TryParse(value, out var delay)) options.DelayMs = delay;
                    break;
                case "--script-timeout":
                    if (int.TryParse(value, out var timeout)) options.ScriptTimeoutMs = timeout;
                    break;
                case "--exit":
                    options.ExitAfter = true;
                    break;
                case "--project":
                    // Resolved against the current directory, so a relative path is fixed at
                    // startup.
                    if (value.Length > 0) options.ProjectFolder = Path.GetFullPath(value);
                    break;
            }
        }
        return options;
    }
}
