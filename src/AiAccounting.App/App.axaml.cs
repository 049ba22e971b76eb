/*
 * Builds the dependency-injection container for the desktop app. Then, under a classic desktop
 * lifetime, it prepares the database and the main view model before showing the main window.
 * ConfigureServices is public and static, so the same registrations can be reused with a custom
 * storage configuration, which the file storage factory captures. One HybridReceiptExtractor
 * instance serves both extractor interfaces.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using AiAccounting.App.ViewModels;
using AiAccounting.App.Views;
using AiAccounting.Core.Domain;
using AiAccounting.Data.Database;
using AiAccounting.Data.Storage;
using AiAccounting.Data.Repositories;
using AiAccounting.Core.Rules;
using AiAccounting.Core.Services;
using AiAccounting.Licensing.Validation;
using AiAccounting.SmartEngine;
using Microsoft.Extensions.DependencyInjection;

namespace AiAccounting.App;

public class App : Application
{
    /// <summary>
    /// Assigned only when OnFrameworkInitializationCompleted builds the container; read before then
    /// it is null despite the null! initializer.
    /// </summary>
    public IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var collection = new ServiceCollection();
        ConfigureServices(collection);
        
        Services = collection.BuildServiceProvider();
        
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var dbContext = Services.GetRequiredService<AccountingDbContext>();
            // Blocks the UI thread until the database is initialized and seeded, so the view model
            // loaded next can query it; GetResult rethrows any startup failure here.
            dbContext.EnsureInitializedAndSeededAsync().GetAwaiter().GetResult();
            
            var viewModel = Services.GetRequiredService<MainWindowViewModel>();
            viewModel.InitializeAsync().GetAwaiter().GetResult();
            
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel,
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    public static void ConfigureServices(IServiceCollection services, StorageConfiguration? customStorageConfig = null)
    {
        // With no custom configuration, the default local storage setup is used; the chosen object
        // is also captured by the file storage factory below.
        var storageConfig = customStorageConfig ?? StorageConfigurationHelper.CreateDefaultLocalConfiguration();
        StorageConfigurationHelper.ConfigureStorage(services, storageConfig);

        // Security: time rollback guard for license validation
        services.AddSingleton<TimeRollbackGuard>();

        // Register local ONNX-based receipt extractor.
        services.AddSingleton<OnnxReceiptExtractor>();

        // Register Gemini API-based receipt extractor.
        services.AddSingleton<GeminiReceiptExtractor>();

        // Register Hybrid receipt extractor.
        services.AddSingleton<HybridReceiptExtractor>();
        // The factory resolves the already-registered singleton, so the router and extractor
        // interfaces share one hybrid instance.
        services.AddSingleton<IAiEngineRouter>(sp => sp.GetRequiredService<HybridReceiptExtractor>());

        services.AddSingleton<IReceiptExtractor>(sp => sp.GetRequiredService<HybridReceiptExtractor>());

        // Register repository unit of work
        services.AddScoped<IUnitOfWork, EfUnitOfWork>();

        // Register local file storage
        services.AddScoped<IFileStorageService>(sp =>
        {
            var dbContext = sp.GetRequiredService<AccountingDbContext>();
            // When no attachment root is configured, attachments go under the system temp
            // directory.
            return new LocalFileStorage(
                storageConfig.AttachmentRootDirectory ?? Path.GetTempPath(),
                storageConfig.MasterKey,
                dbContext);
        });

        // Register business services
        services.AddScoped<RuleMatcher>();
        services.AddScoped<ReceiptProcessingService>();
        // View models are transient, so each resolution yields a new instance.
        services.AddTransient<WorkspaceViewModel>();
        services.AddTransient<ChartOfAccountsViewModel>();
        services.AddTransient<RulesViewModel>();
        services.AddTransient<ClientSettingsViewModel>();
        services.AddTransient<SystemSettingsViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<MainWindowViewModel>();
    }
}
