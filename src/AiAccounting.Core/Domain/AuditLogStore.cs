/*
 * Keeps an audit trail as a JSON file in the local Config folder. Append loads every record, puts
 * the new one first and rewrites the file, and at most 500 records are written. The actor on each
 * record is resolved in a fixed order: an explicit name, then the session-wide override, then the
 * most recently logged-in active desktop user, then the OS user name. JSON-ignored properties
 * exist only for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiAccounting.Core.Domain;

public sealed class AuditLogRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// This is local time, not UTC; the load order and TimestampText both use it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Action { get; set; } = "RECEIPT_REVIEWED";
    public string EntityType { get; set; } = "receipt";
    public string EntityId { get; set; } = string.Empty;
    public Guid? ClientId { get; set; }
    public string ActorName { get; set; } = string.Empty;
    public string DiffSummary { get; set; } = string.Empty;

    [JsonIgnore]
    public string TimestampText => Timestamp.ToString("yyyy-MM-dd HH:mm:ss");

    [JsonIgnore]
    public string EntityBadgeText => string.IsNullOrWhiteSpace(EntityId) 
        ? EntityType 
        : $"{EntityType}:{EntityId.Substring(0, Math.Min(8, EntityId.Length))}";

    [JsonIgnore]
    public bool CanJumpToEntity => (EntityType == "receipt" || EntityType == "batch") && !string.IsNullOrWhiteSpace(EntityId);
}

public static class AuditLogStore
{
    /// <summary>
    /// 全局当前桌面登录用户 ID 或显示名 (Ngữ cảnh phiên đăng nhập hiện tại trên Desktop)
    /// </summary>
    public static string? CurrentActorOverride { get; set; } = null;

    public static string ResolveActiveActorName(string? explicitActor = null)
    {
        if (!string.IsNullOrWhiteSpace(explicitActor)) return explicitActor;
        if (!string.IsNullOrWhiteSpace(CurrentActorOverride)) return CurrentActorOverride;

        // 当 CurrentActorOverride 尚未设置时 → 取最近一次登录的活跃用户 → 避免硬编码 local-operator
        try
        {
            // DesktopUserStore.LoadAll writes a default admin when its file is missing or empty,
            // so resolving a name can create that file. Users who never logged in sort as
            // DateTime.MinValue, so they are chosen only if no one else qualifies.
            var latestUser = DesktopUserStore.LoadAll()
                .Where(u => u.IsActive)
                .OrderByDescending(u => u.LastLoginAt ?? DateTime.MinValue)
                .FirstOrDefault();
            if (latestUser != null)
            {
                // For example, username "op1" with display name "Sales" gives "op1 (Sales)".
                return string.IsNullOrWhiteSpace(latestUser.DisplayName)
                    ? latestUser.Username
                    : $"{latestUser.Username} ({latestUser.DisplayName})";
            }
        }
        catch
        {
            // load 失敗時は OS ユーザ名にフォールバックし、監査ログ最終防護線を維持
        }

        // 最終防護線：ユーザーストア加载失敗 / 無活跃用户時はOS ユーザー名
        var osUserName = Environment.UserName;
        if (!string.IsNullOrWhiteSpace(osUserName)) return osUserName;
        return "local-operator";
    }

    public static string GetStoreFilePath()
    {
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting", "Config");
        // The folder is created on every call, so writers never need to check that it exists.
        Directory.CreateDirectory(baseDir);
        return Path.Combine(baseDir, "audit_logs.json");
    }

    public static List<AuditLogRecord> LoadAll()
    {
        string path = GetStoreFilePath();
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                var logs = JsonSerializer.Deserialize<List<AuditLogRecord>>(json);
                if (logs != null)
                {
                    // Records are sorted newest first so that the 500-record cap in SaveAll drops
                    // the oldest ones.
                    return logs.OrderByDescending(x => x.Timestamp).ToList();
                }
            }
        }
        catch
        {
            // An unreadable or malformed file is kept aside, so that the next save cannot overwrite it.
            File.Move(path, $"{path}.{DateTime.Now:yyyyMMddHHmmss}.unreadable");
        }

        return new List<AuditLogRecord>();
    }

    public static void SaveAll(IEnumerable<AuditLogRecord> logs)
    {
        string path = GetStoreFilePath();
        var options = new JsonSerializerOptions { WriteIndented = true };
        // Giữ tối đa 500 bản ghi gần nhất để bảo vệ file
        string json = JsonSerializer.Serialize(logs.Take(500).ToList(), options);
        File.WriteAllText(path, json);
    }

    /// <summary>Escapes a value for a JSON string in a diff summary; Japanese text stays readable.</summary>
    public static string JsonText(string? value) => JsonEncodedText.Encode(value ?? string.Empty, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();

    public static AuditLogRecord Append(string action, string entityType, string entityId, string diffSummary, Guid? clientId = null, string? actorName = null)
    {
        // The whole file is read and rewritten on each append. If LoadAll could not read the file,
        // it has already moved it aside before this save.
        var all = LoadAll();
        var record = new AuditLogRecord
        {
            Timestamp = DateTime.Now,
            Action = action,
            EntityType = entityType,
            EntityId = entityId,
            ClientId = clientId,
            ActorName = ResolveActiveActorName(actorName),
            DiffSummary = diffSummary
        };
        // Inserting at index 0 keeps the newest-first order, so the cap in SaveAll trims from the
        // oldest end.
        all.Insert(0, record);
        SaveAll(all);
        return record;
    }
}
