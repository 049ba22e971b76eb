using AiAccounting.App.ViewModels;
using AiAccounting.Data.Database;
using Microsoft.Extensions.DependencyInjection;

namespace AiAccounting.Tests;

/// <summary>
/// Joins the program as App.OnFrameworkInitializationCompleted does: the real registrations of
/// App.ConfigureServices on a fresh data folder, the database created and seeded, and the main view
/// model initialised (the sample client selected and its workspace loaded).
/// </summary>
public sealed class TestAppHost
{
    public required string DataFolder { get; init; }
    public required IServiceProvider Services { get; init; }
    public required MainWindowViewModel Main { get; init; }

    /// <summary>Starts on a fresh data folder, or again on the given one.</summary>
    public static async Task<TestAppHost> StartAsync(string? dataFolder = null)
    {
        dataFolder ??= TestEnvironment.UseFreshDataFolder();
        var collection = new ServiceCollection();
        AiAccounting.App.App.ConfigureServices(collection);
        var services = collection.BuildServiceProvider();
        await services.GetRequiredService<AccountingDbContext>().EnsureInitializedAndSeededAsync();
        var main = services.GetRequiredService<MainWindowViewModel>();
        await main.InitializeAsync();
        return new TestAppHost { DataFolder = dataFolder, Services = services, Main = main };
    }

    /// <summary>Polls (pumping the UI dispatcher when one runs) until the condition holds, at most 10 s.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in 10 s");
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
