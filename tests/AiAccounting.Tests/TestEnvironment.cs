using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(AiAccounting.Tests.TestEnvironment))]

namespace AiAccounting.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh temporary folder, so settings,
/// stores, licence files and the database never touch a real profile. Tests run one at a time,
/// and each may call <see cref="UseFreshDataFolder"/> for a folder of its own.
/// </summary>
public static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init() => UseFreshDataFolder();

    public static string UseFreshDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "aiacct-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        return dir;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<AiAccounting.App.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
