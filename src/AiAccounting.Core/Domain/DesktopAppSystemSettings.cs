/*
 * Holds the desktop settings as one JSON object under the user's local application data Config
 * folder. LoadOrDefault reads the file or falls back to defaults, then fills only blank storage
 * paths; Save rewrites the whole file. The PostgreSQL password is stored only as IV:cipher text
 * from EncryptSecret. Its AES key is the SHA-256 hash of the master key file text, so losing or
 * regenerating that file makes stored secrets read back as empty. AiModelConfigItem raises change
 * events for the three flags the settings screen edits live.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiAccounting.Core.Domain;

/// <summary>
/// デスクトップ版のシステム設定 (AI モデル・推論ルート・記帳方針・保存先・Hot Folder)。
/// Config/system_settings.json に保存し、PostgreSQL パスワードはローカルマスターキーで暗号化する。
/// </summary>
public sealed class DesktopAppSystemSettings
{
    public List<AiModelConfigItem> Models { get; set; } = new();
    public AiEngineMode EngineRouteMode { get; set; } = AiEngineMode.Local;
    public string ExecutionMode { get; set; } = "AGENT";
    /// <summary>
    /// Floor is the default, the same mode TaxCalculator applies to any unrecognised rounding
    /// value.
    /// </summary>
    public TaxRoundingMode TaxRounding { get; set; } = TaxRoundingMode.Floor;
    public string ExtractionModelAlias { get; set; } = string.Empty;
    public string ReasoningModelAlias { get; set; } = string.Empty;
    public string EmbeddingModelAlias { get; set; } = string.Empty;
    public int AgentMaxIterations { get; set; } = 5;
    public bool AutoRagLookup { get; set; } = true;
    public bool EnableImageRefine { get; set; }
    public string VectorStoreProvider { get; set; } = "SQLITE_LOCAL";
    public string GcpProjectId { get; set; } = string.Empty;
    public string BigQueryDataset { get; set; } = string.Empty;
    public string BigQueryTable { get; set; } = string.Empty;
    public string VertexAiLocation { get; set; } = string.Empty;
    public string VertexAiEndpointId { get; set; } = string.Empty;
    public string DescriptionTemplate { get; set; } = "{vendor} {store_name} {category}";
    public int MaxSummaryLength { get; set; } = 64;
    public string PointHandlingMode { get; set; } = "NET_AMOUNT";
    public string DefaultFallbackCategory { get; set; } = "消耗品費";
    public StorageMode DatabaseMode { get; set; } = StorageMode.SQLITE_CUSTOMER_LOCAL;
    public string LocalSqlitePath { get; set; } = string.Empty;
    public string PostgresHost { get; set; } = "localhost";
    public int PostgresPort { get; set; } = 5432;
    public string PostgresDatabase { get; set; } = "ai_accounting";
    public string PostgresUsername { get; set; } = "postgres";
    public string PostgresSslMode { get; set; } = "Prefer";
    /// <summary>
    /// Holds only EncryptSecret output; set it through SetPostgresPassword and read it through
    /// GetDecryptedPostgresPassword.
    /// </summary>
    public string PostgresPasswordProtected { get; set; } = string.Empty;
    public string AttachmentStorageAlias { get; set; } = "LOCAL";
    public string AttachmentStoragePath { get; set; } = string.Empty;
    public string HotFolderScannerPath { get; set; } = string.Empty;
    public bool EnableHotFolderMonitoring { get; set; }
    public string? NtaWebApiAppId { get; set; }
    public string UiThemeMode { get; set; } = "LIGHT";

    private static string ConfigDirectory()
    {
        // Creates the folder on every call, so any path built from it can be written on first run.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting", "Config");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetDefaultSettingsFilePath() => Path.Combine(ConfigDirectory(), "system_settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults with the standard paths filled in; an
    /// unreadable file is moved aside first.
    /// </summary>
    public static DesktopAppSystemSettings LoadOrDefault()
    {
        DesktopAppSystemSettings? settings = null;
        try
        {
            string path = GetDefaultSettingsFilePath();
            if (File.Exists(path))
            {
                // A file containing the JSON literal null deserializes to null and is treated like
                // a missing file.
                settings = JsonSerializer.Deserialize<DesktopAppSystemSettings>(File.ReadAllText(path));
            }
        }
        catch
        {
            // An unreadable or malformed file is kept aside, so that the next save cannot overwrite it.
            File.Move(GetDefaultSettingsFilePath(), $"{GetDefaultSettingsFilePath()}.{DateTime.Now:yyyyMMddHHmmss}.unreadable");
        }
        settings ??= new DesktopAppSystemSettings();
        // Runs after both outcomes, so a file saved with blank paths still gets the standard
        // locations.
        PopulateDefaultPaths(settings, onlyBlank: true);
        return settings;
    }

    public void Save()
    {
        // Overwrites the whole file with the current object; the path call recreates the Config
        // folder if needed.
        File.WriteAllText(GetDefaultSettingsFilePath(), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Unlike loading, this public overload replaces all three paths, even ones the user set.
    /// </summary>
    public static void PopulateDefaultPaths(DesktopAppSystemSettings settings) => PopulateDefaultPaths(settings, onlyBlank: false);

    private static void PopulateDefaultPaths(DesktopAppSystemSettings settings, bool onlyBlank)
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting");
        // Each path lies under LocalApplicationData/AiAccounting; database mode and all other
        // fields are left untouched.
        if (!onlyBlank || string.IsNullOrWhiteSpace(settings.LocalSqlitePath))
            settings.LocalSqlitePath = Path.Combine(root, "Database", "ai_accounting_encrypted.db");
        if (!onlyBlank || string.IsNullOrWhiteSpace(settings.AttachmentStoragePath))
            settings.AttachmentStoragePath = Path.Combine(root, "Attachments");
        if (!onlyBlank || string.IsNullOrWhiteSpace(settings.HotFolderScannerPath))
            settings.HotFolderScannerPath = Path.Combine(root, "HotFolder");
    }

    public void SetPostgresPassword(string plainPassword)
    {
        // An empty password is stored as empty text rather than encrypted, and DecryptSecret
        // returns empty for it.
        PostgresPasswordProtected = string.IsNullOrEmpty(plainPassword) ? string.Empty : EncryptSecret(plainPassword);
    }

    public string GetDecryptedPostgresPassword() => DecryptSecret(PostgresPasswordProtected);

    /// <summary>
    /// The key is made once per user profile and kept in Config/local_master.key.
    /// </summary>
    public static string GetOrCreateLocalMasterKey()
    {
        string path = Path.Combine(ConfigDirectory(), "local_master.key");
        if (File.Exists(path))
        {
            // A blank or whitespace-only key file is treated as absent and overwritten with a new
            // key.
            string existing = File.ReadAllText(path).Trim();
            if (!string.IsNullOrEmpty(existing)) return existing;
        }
        // 32 random bytes give a 44-character Base64 key; replacing the key makes every value
        // encrypted before it unreadable.
        string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, key);
        return key;
    }

    /// <summary>
    /// Hashes the Base64 text itself, not its decoded bytes, into the 32-byte AES-256 key; the key
    /// file is reread on each call.
    /// </summary>
    private static byte[] SecretKey() => SHA256.HashData(Encoding.UTF8.GetBytes(GetOrCreateLocalMasterKey()));

    public static string EncryptSecret(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = SecretKey();
        // A fresh IV on each call means encrypting the same password twice yields different
        // strings. The IV is kept in front of the colon so decryption can reuse it.
        aes.GenerateIV();
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV) + ":" + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Returns an empty string for blank input or anything that does not decrypt with this
    /// profile's key.
    /// </summary>
    public static string DecryptSecret(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue)) return string.Empty;
        try
        {
            // Base64 never contains a colon, so a well-formed value splits into exactly the IV and
            // the cipher text.
            var parts = protectedValue.Split(':');
            if (parts.Length != 2) return string.Empty;
            using var aes = Aes.Create();
            aes.Key = SecretKey();
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[0])));
        }
        catch
        {
            return string.Empty;
        }
    }
}

/// <summary>
/// 登録済み AI モデル 1 件。既定・有効フラグの変化を設定画面へ通知する。
/// </summary>
public sealed class AiModelConfigItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool _isDefault;
    private bool _isActive = true;
    private string _lastPingStatus = "● 未検証";

    public string ModelAlias { get; set; } = string.Empty;
    public string ProviderType { get; set; } = "GEMINI";
    public string EndpointUrl { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Setters raise PropertyChanged only on a real change; the plain properties above raise
    /// nothing.
    /// </summary>
    public bool IsDefault
    {
        get => _isDefault;
        set { if (_isDefault != value) { _isDefault = value; OnPropertyChanged(); } }
    }

    public bool IsActive
    {
        get => _isActive;
        set { if (_isActive != value) { _isActive = value; OnPropertyChanged(); } }
    }

    public string LastPingStatus
    {
        get => _lastPingStatus;
        set { if (_lastPingStatus != value) { _lastPingStatus = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Trims and upper-cases the provider first, so " ollama " maps to the local port 11434
    /// endpoint; null and unknown providers give an empty string.
    /// </summary>
    public static string GetDefaultEndpointForProvider(string providerType) => (providerType ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "GEMINI" => "https://generativelanguage.googleapis.com/v1beta/openai/",
        "OPENAI" => "https://api.openai.com/v1",
        "CLAUDE" => "https://api.anthropic.com/v1",
        "QWEN_CLOUD" => "https://dashscope.aliyuncs.com/compatible-mode/v1",
        "OLLAMA" => "http://127.0.0.1:11434/v1",
        _ => string.Empty
    };
}
