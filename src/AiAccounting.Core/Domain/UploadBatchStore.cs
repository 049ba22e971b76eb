/*
 * Keeps upload batch records in one JSON file in the local Config folder. LoadAll reads the whole
 * list and SaveAll rewrites it whole, so callers load, change and save the full list. When two
 * writers save in turn, only the last list is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AiAccounting.Core.Domain;

/// <summary>
/// 証憑アップロードのバッチ記録 (B-yyyyMMdd-nnn / HF-yyyyMMdd-nn)
/// </summary>
public sealed class UploadBatchRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ClientId { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string Memo { get; set; } = string.Empty;
    public string Status { get; set; } = "PROCESSING"; // PROCESSING / COMPLETED / NEEDS_REVIEW / FAILED / CANCELLED
    public int TotalFiles { get; set; }
    /// <summary>
    /// These per-status file counts are set by callers; this class does not recompute them from
    /// ReceiptIds.
    /// </summary>
    public int ProcessingCount { get; set; }
    public int CompletedCount { get; set; }
    public int NeedsReviewCount { get; set; }
    public int ConfirmedCount { get; set; }
    public int FailedCount { get; set; }
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int ThinkingTokens { get; set; }
    public List<Guid> ReceiptIds { get; set; } = new();
}

public static class UploadBatchStore
{
    public static string GetStoreFilePath()
    {
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting", "Config");
        // Creating the folder first lets SaveAll write on first run.
        Directory.CreateDirectory(baseDir);
        return Path.Combine(baseDir, "upload_batches.json");
    }

    public static List<UploadBatchRecord> LoadAll()
    {
        string path = GetStoreFilePath();
        try
        {
            if (File.Exists(path))
            {
                // A file holding the JSON null gives an empty list instead of null.
                return JsonSerializer.Deserialize<List<UploadBatchRecord>>(File.ReadAllText(path)) ?? new List<UploadBatchRecord>();
            }
        }
        catch
        {
            // An unreadable or malformed file is kept aside, so that the next save cannot overwrite it.
            File.Move(path, $"{path}.{DateTime.Now:yyyyMMddHHmmss}.unreadable");
        }
        return new List<UploadBatchRecord>();
    }

    public static void SaveAll(IEnumerable<UploadBatchRecord> records)
    {
        // ToList materializes the sequence first, so a lazy query is evaluated once before
        // writing.
        string json = JsonSerializer.Serialize(records.ToList(), new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(GetStoreFilePath(), json);
    }
}
