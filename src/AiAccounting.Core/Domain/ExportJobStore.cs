/*
 * Keeps a history of accounting CSV export jobs in a JSON file in the local Config folder,
 * covering format, encoding, line and voucher counts, version and import status. Every change
 * loads the whole list, edits it in memory and rewrites the file. AddRecord puts new jobs first,
 * and UpdateRecord replaces a job matched by Id. JSON-ignored properties build display text, and
 * the import badge maps the status codes to labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiAccounting.Core.Domain;

/// <summary>
/// 弥生会計 CSV 导出批次记录实体
/// </summary>
public sealed class ExportJobRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ClientId { get; set; }
    public Guid? BatchId { get; set; }
    public string BatchNo { get; set; } = "全件";
    public string ExportNo { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Format { get; set; } = "YAYOI_DESKTOP";
    public string Encoding { get; set; } = "SJIS";
    public int LineCount { get; set; }
    public int VoucherCount { get; set; }
    public int Version { get; set; } = 1;
    public string ImportStatus { get; set; } = "PENDING"; // PENDING / IMPORTED_OK / IMPORT_FAILED
    public string ImportErrorNote { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;

    [JsonIgnore] public string CreatedAtText => CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
    [JsonIgnore] public string FormatAndEncodingText => $"{Format} ({Encoding})";
    [JsonIgnore] public string CountsSummaryText => $"{VoucherCount} 伝票 / {LineCount} 行";
    [JsonIgnore] public string VersionBadgeText => $"v{Version}";
    [JsonIgnore]
    public string ImportStatusBadgeText => ImportStatus switch
    {
        "IMPORTED_OK" => "✓ 弥生導入成功",
        "IMPORT_FAILED" => string.IsNullOrWhiteSpace(ImportErrorNote) 
            ? "⚠ 導入失敗" 
            : $"⚠ 失敗: {ImportErrorNote}",
        _ => "● 未確認 (PENDING)"
    };
}

public static class ExportJobStore
{
    public static string GetStoreFilePath()
    {
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting", "Config");
        Directory.CreateDirectory(baseDir);
        return Path.Combine(baseDir, "export_jobs.json");
    }

    public static List<ExportJobRecord> LoadAll()
    {
        string path = GetStoreFilePath();
        try
        {
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                // A JSON null gives an empty list; a malformed file is moved aside below, so a
                // later AddRecord does not overwrite it.
                return JsonSerializer.Deserialize<List<ExportJobRecord>>(json) ?? new List<ExportJobRecord>();
            }
        }
        catch
        {
            // An unreadable or malformed file is kept aside, so that the next save cannot overwrite it.
            File.Move(path, $"{path}.{DateTime.Now:yyyyMMddHHmmss}.unreadable");
        }
        return new List<ExportJobRecord>();
    }

    public static List<ExportJobRecord> LoadForClient(Guid clientId)
    {
        // LoadAll keeps file order, so the newest-first sort by CreatedAt is applied here for each
        // client.
        return LoadAll().Where(x => x.ClientId == clientId).OrderByDescending(x => x.CreatedAt).ToList();
    }

    public static void SaveAll(IEnumerable<ExportJobRecord> records)
    {
        string path = GetStoreFilePath();
        // The whole file is replaced, so the list passed in must hold every job, not just the
        // changed ones.
        string json = JsonSerializer.Serialize(records.ToList(), new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }

    public static ExportJobRecord AddRecord(ExportJobRecord record)
    {
        var all = LoadAll();
        // New jobs go first, so the file itself reads newest first.
        all.Insert(0, record);
        SaveAll(all);
        return record;
    }

    public static void UpdateRecord(ExportJobRecord updated)
    {
        var all = LoadAll();
        // Matching is by Id only. An unknown Id leaves the file untouched.
        int idx = all.FindIndex(x => x.Id == updated.Id);
        if (idx >= 0)
        {
            // The whole stored object is replaced, so callers must pass a complete record, not
            // just the changed fields.
            all[idx] = updated;
            SaveAll(all);
        }
    }
}
