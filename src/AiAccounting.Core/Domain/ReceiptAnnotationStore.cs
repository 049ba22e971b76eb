using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AiAccounting.Core.Domain;

public static class ReceiptAnnotationStore
{
    /// <summary>
    /// Gets the absolute file path to the local receipt annotation store.
    /// </summary>
    public static string GetStoreFilePath()
    {
        string baseAppDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting", "Config");
        Directory.CreateDirectory(baseAppDirectory);
        return Path.Combine(baseAppDirectory, "receipt_annotations.json");
    }

    /// <summary>
    /// Loads all local receipt annotations.
    /// </summary>
    public static List<ReceiptAnnotationItem> LoadAll()
    {
        // A missing file yields an empty list; an unreadable or malformed one is moved aside first
        // and then also yields an empty list.
        string filePath = GetStoreFilePath();
        try
        {
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                var restored = JsonSerializer.Deserialize<List<ReceiptAnnotationItem>>(json);
                if (restored != null) return restored;
            }
        }
        catch
        {
            // An unreadable or malformed file is kept aside, so that the next save cannot overwrite it.
            File.Move(filePath, $"{filePath}.{DateTime.Now:yyyyMMddHHmmss}.unreadable");
        }
        return new List<ReceiptAnnotationItem>();
    }

    /// <summary>
    /// Loads all annotations associated with a specific receipt ID.
    /// </summary>
    public static List<ReceiptAnnotationItem> LoadForReceipt(Guid receiptId)
    {
        // Notes come back oldest first, ordered by CreatedAt.
        return LoadAll().Where(a => a.ReceiptId == receiptId).OrderBy(a => a.CreatedAt).ToList();
    }

    /// <summary>
    /// Saves the given local annotations to the physical JSON store.
    /// Replaces any items belonging to the same receipt ID.
    /// </summary>
    public static void SaveForReceipt(Guid receiptId, IEnumerable<ReceiptAnnotationItem> items)
    {
        // Every existing annotation for this receipt is dropped before the new ones are added, so
        // passing an empty sequence deletes all of them.
        var all = LoadAll().Where(a => a.ReceiptId != receiptId).ToList();
        all.AddRange(items);

        string filePath = GetStoreFilePath();
        var options = new JsonSerializerOptions { WriteIndented = true };
        string json = JsonSerializer.Serialize(all, options);
        // The whole file is rewritten from the loaded list; a file that LoadAll could not read has
        // already been moved aside, so the save does not overwrite the other receipts' notes.
        File.WriteAllText(filePath, json);
    }
}
