/*
 * Decides where the SQLite database and attachments live and registers the database context for
 * dependency injection. CreateDefaultLocalConfiguration reads the saved desktop settings and the
 * local master key. ConfigureStorage then makes sure the database folder exists and points
 * AccountingDbContext at that file.
 */
using AiAccounting.Core.Domain;
using AiAccounting.Data.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AiAccounting.Data.Storage;

/// <summary>
/// 起動時のデータベース・証憑保存先の構成。
/// </summary>
public class StorageConfiguration
{
    public string DatabaseFilePath { get; set; } = string.Empty;
    public string? AttachmentRootDirectory { get; set; }
    public string? MasterKey { get; set; }
}

public static class StorageConfigurationHelper
{
    /// <summary>
    /// システム設定に保存された SQLite ファイルと証憑フォルダ（空欄なら
    /// %LOCALAPPDATA%/AiAccounting/Database/ai_accounting_encrypted.db と Attachments フォルダ）、
    /// ローカルマスターキーを使う標準構成。
    /// </summary>
    public static StorageConfiguration CreateDefaultLocalConfiguration()
    {
        var settings = DesktopAppSystemSettings.LoadOrDefault();
        return new StorageConfiguration
        {
            DatabaseFilePath = settings.LocalSqlitePath,
            AttachmentRootDirectory = settings.AttachmentStoragePath,
            MasterKey = DesktopAppSystemSettings.GetOrCreateLocalMasterKey()
        };
    }

    /// <summary>
    /// AccountingDbContext を SQLite プロバイダでスコープ登録する。
    /// </summary>
    public static void ConfigureStorage(IServiceCollection services, StorageConfiguration configuration)
    {
        var directory = Path.GetDirectoryName(configuration.DatabaseFilePath);
        // A bare file name yields an empty directory, meaning the working directory, so nothing is
        // created; CreateDirectory leaves an existing folder as it is.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        services.AddDbContext<AccountingDbContext>(options => options.UseSqlite($"Data Source={configuration.DatabaseFilePath}"));
    }
}
