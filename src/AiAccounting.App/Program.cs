/*
 * Entry point that runs a security self-check, then starts the Avalonia app with a classic desktop
 * lifetime and returns its exit code.
 */
using Avalonia;
using AiAccounting.Licensing.Validation;
using System;

namespace AiAccounting.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Run the security self-check before starting the application
        AntiDebugGuard.PerformSecuritySelfCheck();

        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Returns the configured builder without starting it; Main starts it.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
