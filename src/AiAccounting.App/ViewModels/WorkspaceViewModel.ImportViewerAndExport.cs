/*
 * Imports receipt files, confirms journal entries and receipts, drives the receipt image viewer
 * and its annotations, and exports client journal entries as accounting CSV files. Hot Folder
 * imports for a client that is not active process each file on a worker task and then merge the
 * results into that client's current same-day "HF-" batch, which is read from and written back to
 * UploadBatchStore. Confirmation and batch actions share `_allClientReceipts`, `Receipts`,
 * `Batches` and `SelectedReceipt`, and batch counts are persisted after they are resynced. Each
 * annotation change saves the selected receipt's whole list, refreshes the badge and then raises
 * `AnnotationsChanged`. An export passes the license gate, builds the CSV bytes, picks a path,
 * writes the file, and records an export job and an audit entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Exports;
using AiAccounting.Core.Services;

namespace AiAccounting.App.ViewModels;

public partial class WorkspaceViewModel : ViewModelBase
{
    /// <summary>
    /// Imports files for a client. If that client is the active one, the normal batch import
    /// handles it; otherwise each file is processed here and the results are merged into a day
    /// batch. `onFileProcessed` receives the file's index and whether that file succeeded.
    /// </summary>
    public async Task ImportHotFolderBatchForClientAsync(ClientCompany targetClient, IReadOnlyList<(Func<Task<Stream>> Open, string FileName)> files, Action<int, bool>? onFileProcessed = null)
    {
        // An empty list returns before any store is read, so no batch record is created or
        // touched.
        if (files.Count == 0)
        {
            return;
        }

        // For the active client the shared batch importer does the work, and the day-batch merge
        // below is skipped.
        if (_activeClient is not null && _activeClient.Id == targetClient.Id)
        {
            await ImportReceiptBatchAsync(files, "Hot Folder 自動取込", onFileProcessed, true);
            return;
        }

        // The client's current receipts are loaded so that reused batches can be recounted from
        // live statuses. New receipts are added to the front of this list as they are processed.
        IReadOnlyList<Receipt> queryReceipts = await _processingService.GetReceiptsAsync(targetClient.Id);
        List<Receipt> existingClientReceipts = queryReceipts.ToList();

        List<System.Guid> newReceiptIds = new();
        int okCount = 0;
        int failCount = 0;
        int totalInTokens = 0;
        int totalOutTokens = 0;
        int totalThinkTokens = 0;

        for (int i = 0; i < files.Count; i++)
        {
            (Func<Task<Stream>> openStreamFunc, string fileName) = files[i];
            try
            {
                // The source stream is read fully into memory so the processing can run in
                // `Task.Run` on its own MemoryStream. The source stream is disposed when this
                // iteration ends.
                await using Stream fileStream = await openStreamFunc();
                using MemoryStream rawBuffer = new();
                await fileStream.CopyToAsync(rawBuffer);
                byte[] rawBytes = rawBuffer.ToArray();
                ProcessedReceiptBundle bundle = await Task.Run(async () =>
                {
                    using MemoryStream processStream = new(rawBytes);
                    return await _processingService.ProcessAndSaveReceiptAsync(
                        targetClient,
                        processStream,
                        fileName);
                });
                // This marks the returned receipt as pending in memory, so the batch recount below
                // treats it as not confirmed.
                bundle.Receipt.Status = ReceiptStatus.NeedsReview;
                newReceiptIds.Add(bundle.Receipt.Id);
                existingClientReceipts.Insert(0, bundle.Receipt);

                (int promptTokens, int completionTokens, int thinkingTokens) = ExtractReceiptTokenUsage(bundle.Receipt);
                totalInTokens += promptTokens;
                totalOutTokens += completionTokens;
                totalThinkTokens += thinkingTokens;

                okCount++;
                onFileProcessed?.Invoke(i, true);
            }
            catch
            {
                // A failure in any one file is only counted and reported to the callback. The loop
                // goes on with the next file, and the exception is discarded.
                failCount++;
                onFileProcessed?.Invoke(i, false);
            }
        }

        List<UploadBatchRecord> allBatchRecords = UploadBatchStore.LoadAll();
        // The candidates are this client's batches that were created on today's local date and
        // whose number starts with "HF-" (case ignored), newest first.
        List<UploadBatchRecord> todayHotFolderBatches = allBatchRecords
            .Where(b => b.ClientId == targetClient.Id && b.CreatedAt.Date == DateTime.Today && b.BatchNo.StartsWith("HF-", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(b => b.CreatedAt)
            .ToList();

        UploadBatchRecord? targetBatch = null;
        // Picks the newest candidate that is not finished. Before the test, each batch's confirmed
        // and needs-review counts are recounted from the receipts it lists. The new receipts are
        // not in any batch's ids yet, so they are not counted here.
        foreach (UploadBatchRecord batch in todayHotFolderBatches)
        {
            HashSet<Guid> idSet = batch.ReceiptIds.ToHashSet();
            List<Receipt> batchReceipts = existingClientReceipts.Where(r => idSet.Contains(r.Id)).ToList();
            // If none of the batch's receipts are found, the stored counts stay as they are and
            // decide the test.
            if (batchReceipts.Count > 0)
            {
                batch.ConfirmedCount = batchReceipts.Count(r => r.Status == ReceiptStatus.Confirmed);
                batch.NeedsReviewCount = batchReceipts.Count(r => r.Status != ReceiptStatus.Confirmed);
            }

            // A batch counts as finished only when it has at least one confirmed receipt and no
            // pending or processing ones. For example, counts 3/0/0 skip the batch, while 2/1/0 or
            // 0/0/0 select it.
            if (!(batch.ConfirmedCount > 0 && batch.NeedsReviewCount == 0 && batch.ProcessingCount == 0))
            {
                targetBatch = batch;
                break;
            }
        }

        // Adds this run's totals to the chosen batch. `NeedsReviewCount` rises by `okCount`
        // because every successful receipt was just marked NeedsReview. Status then becomes
        // NEEDS_REVIEW when anything is pending, and COMPLETED otherwise.
        if (targetBatch is not null)
        {
            targetBatch.TotalFiles += files.Count;
            targetBatch.CompletedCount += okCount;
            targetBatch.NeedsReviewCount += okCount;
            targetBatch.FailedCount += failCount;
            targetBatch.PromptTokens += totalInTokens;
            targetBatch.CompletionTokens += totalOutTokens;
            targetBatch.ThinkingTokens += totalThinkTokens;
            targetBatch.ReceiptIds.AddRange(newReceiptIds);

            targetBatch.Status = targetBatch.NeedsReviewCount > 0 ? "NEEDS_REVIEW" : "COMPLETED";
            targetBatch.Memo = $"Hot Folder 自動取込 ({targetClient.Name} · 累計 {targetBatch.TotalFiles} 枚 · 最終 {DateTime.Now:HH:mm})";
        }
        else
        {
            // The sequence number is one more than the number of today's HF batches. With two
            // already present, the new number ends in "-03".
            int nextSeq = todayHotFolderBatches.Count + 1;
            string newBatchNo = $"HF-{DateTime.Now:yyyyMMdd}-{nextSeq:D2}";

            // A new batch starts as FAILED when no file succeeded, and as NEEDS_REVIEW otherwise.
            // Its receipt ids are the ids collected in this run.
            targetBatch = new UploadBatchRecord
            {
                ClientId = targetClient.Id,
                BatchNo = newBatchNo,
                CreatedAt = DateTime.Now,
                Memo = $"Hot Folder 自動取込 ({targetClient.Name} · 累計 {files.Count} 枚 · 最終 {DateTime.Now:HH:mm})",
                Status = okCount > 0 ? "NEEDS_REVIEW" : "FAILED",
                TotalFiles = files.Count,
                ProcessingCount = 0,
                CompletedCount = okCount,
                NeedsReviewCount = okCount,
                ConfirmedCount = 0,
                FailedCount = failCount,
                PromptTokens = totalInTokens,
                CompletionTokens = totalOutTokens,
                ThinkingTokens = totalThinkTokens,
                ReceiptIds = newReceiptIds
            };
            allBatchRecords.Add(targetBatch);
        }

        // The whole record list is written back, including every other client's batches that were
        // loaded with it.
        UploadBatchStore.SaveAll(allBatchRecords);
        StatusMessage = $"✓ Hot Folder [{targetClient.Name}] の証憑 {okCount} 枚をバックグラウンド取込し、当日バッチ [{targetBatch.BatchNo}] (累計 {targetBatch.TotalFiles} 枚) に統合しました。";
    }

    [RelayCommand]
    public void CancelBatchImport()
    {
        // When no batch has a token source, the null-conditional call does nothing.
        _batchCts?.Cancel();
    }

    [RelayCommand]
    public void DismissBatchBanner()
    {
        // The summary banner can be dismissed only after the batch has stopped running.
        if (!IsBatchRunning)
        {
            HasBatchSummary = false;
        }
    }

    /// <summary>
    /// The stream is buffered into a byte array so the opener delegate can hand out a fresh
    /// MemoryStream over the same bytes. The file then goes through the batch importer as a
    /// one-item list, with no label and no callback.
    /// </summary>
    public async Task ImportReceiptFileAsync(Stream fileStream, string fileName)
    {
        using MemoryStream buffer = new();
        await fileStream.CopyToAsync(buffer);
        byte[] bytes = buffer.ToArray();

        await ImportReceiptBatchAsync(new (Func<Task<Stream>> Open, string FileName)[]
        {
            ((Func<Task<Stream>>)(() => Task.FromResult<Stream>(new MemoryStream(bytes))), fileName)
        }, null, null, false);
    }

    [RelayCommand]
    public async Task SaveCurrentEntryAsync()
    {
        // Saves the selected entry and refreshes its balance badge. A balanced save with a
        // selected receipt confirms that receipt, logs it and moves to another receipt; otherwise
        // only a status message is shown.
        if (SelectedEntry is null)
        {
            return;
        }

        BalanceValidationResult result = await _processingService.SaveJournalEntryAsync(SelectedEntry);
        RefreshBalanceBadge(SelectedEntry);

        if (result.IsBalanced && SelectedReceipt is not null)
        {
            Receipt confirmedReceipt = SelectedReceipt;
            // The message falls back to the vendor name when the receipt has no original file
            // name.
            string confirmedName = string.IsNullOrWhiteSpace(confirmedReceipt.OriginalFileName) ? confirmedReceipt.VendorName : confirmedReceipt.OriginalFileName;

            // A receipt that is already confirmed is not saved or recounted again. It still gets
            // an audit entry and the navigation below.
            if (confirmedReceipt.Status != ReceiptStatus.Confirmed)
            {
                confirmedReceipt.Status = ReceiptStatus.Confirmed;
                await _processingService.SaveReceiptAsync(confirmedReceipt);

                foreach (BatchStatRowViewModel batch in Batches)
                {
                    if (batch.ReceiptIds.Contains(confirmedReceipt.Id))
                    {
                        // Only batches whose id list contains this receipt are recounted, and then
                        // all client batches are persisted.
                        SyncBatchCountsWithReceipts(batch, _allClientReceipts);
                    }
                }
                PersistClientBatches();
            }

            // The detail JSON is built by hand. The text fields go through
            // `AuditLogStore.JsonText`, and the totals are inserted as raw numbers.
            AuditLogStore.Append(
                "RECEIPT_REVIEWED",
                "receipt",
                confirmedReceipt.Id.ToString(),
                $"{{\"status\":\"CONFIRMED\",\"vendor\":\"{AuditLogStore.JsonText(confirmedReceipt.VendorName)}\",\"debit\":{result.TotalDebit},\"credit\":{result.TotalCredit},\"revisionReason\":\"{AuditLogStore.JsonText(confirmedReceipt.RevisionReason)}\"}}",
                _activeClient?.Id,
                null);

            // Picks the next receipt in three steps: the first unconfirmed receipt after this one,
            // then the first unconfirmed one before it (wrapping around), then the receipt right
            // after it even if confirmed. For example, in [A✓, B current, C✓] the choice is C; if
            // B is last and all are confirmed, nothing is chosen.
            int currentIdx = Receipts.IndexOf(confirmedReceipt);
            Receipt? nextReceipt = null;

            // No search is made when the confirmed receipt is not in the visible list or is the
            // only item.
            if (currentIdx >= 0 && Receipts.Count > 1)
            {
                for (int i = currentIdx + 1; i < Receipts.Count; i++)
                {
                    if (Receipts[i].Status != ReceiptStatus.Confirmed)
                    {
                        nextReceipt = Receipts[i];
                        break;
                    }
                }

                if (nextReceipt is null)
                {
                    for (int i = 0; i < currentIdx; i++)
                    {
                        if (Receipts[i].Status != ReceiptStatus.Confirmed)
                        {
                            nextReceipt = Receipts[i];
                            break;
                        }
                    }
                }

                if (nextReceipt is null && currentIdx < Receipts.Count - 1)
                {
                    nextReceipt = Receipts[currentIdx + 1];
                }
            }

            int remainingPending = Receipts.Count(r => r.Status != ReceiptStatus.Confirmed);

            // Changing `SelectedReceipt` switches the viewer. The guard keeps the message from
            // claiming a switch to the same receipt.
            if (nextReceipt is not null && nextReceipt.Id != confirmedReceipt.Id)
            {
                SelectedReceipt = nextReceipt;

                // `IndexOf` is zero-based, so one is added for the "n/total" display.
                int newIdx = Receipts.IndexOf(nextReceipt) + 1;
                string nextName = string.IsNullOrWhiteSpace(nextReceipt.OriginalFileName) ? nextReceipt.VendorName : nextReceipt.OriginalFileName;
                StatusMessage = remainingPending > 0
                    ? $"✓ 已确认 [{confirmedName}] (¥{result.TotalDebit:N0}) → 自动切换至下一张 ({newIdx}/{Receipts.Count}): {nextName} (剩余待确认 {remainingPending} 件)"
                    : $"✓ 已确认 [{confirmedName}] (¥{result.TotalDebit:N0}) → 已切换至 ({newIdx}/{Receipts.Count}): {nextName} (本批次全部确认完了)";
            }
            else
            {
                // Without a receipt to move to, only the navigation state is refreshed.
                UpdateReceiptNavigationState();
                StatusMessage = $"✓ 已确认 [{confirmedName}] (¥{result.TotalDebit:N0}) — 当前列表全 {Receipts.Count} 张凭证已全部确认完了！";
            }
        }
        else
        {
            // Unbalanced entries stay unconfirmed, and the validation errors are joined with "; ".
            StatusMessage = result.IsBalanced
                ? $"分录已保存 (借贷平衡: ¥{result.TotalDebit:N0})"
                : "⚠ 分录存在借贷差额警告，尚未标记为確認済: " + string.Join("; ", result.Errors);
        }
    }

    [RelayCommand]
    public Task ConfirmAndNextReceiptAsync()
    {
        // Takes the same path as save, which already moves on to the next receipt after
        // confirming.
        return SaveCurrentEntryAsync();
    }

    [RelayCommand]
    public async Task ConfirmAllBatchReceiptsAsync(BatchStatRowViewModel? batch)
    {
        // The command parameter wins over the selected batch row. Without either, nothing happens.
        BatchStatRowViewModel? target = batch ?? SelectedBatchRow;
        if (target is null)
        {
            return;
        }

        HashSet<Guid> idSet = target.ReceiptIds.ToHashSet();
        // Only ids found in `_allClientReceipts` are handled. Receipts are saved one at a time,
        // and only those whose status changes are counted.
        List<Receipt> batchReceipts = _allClientReceipts.Where(r => idSet.Contains(r.Id)).ToList();

        int newlyApproved = 0;
        foreach (Receipt receipt in batchReceipts)
        {
            if (receipt.Status != ReceiptStatus.Confirmed)
            {
                receipt.Status = ReceiptStatus.Confirmed;
                await _processingService.SaveReceiptAsync(receipt);
                newlyApproved++;
            }
        }

        // Counts are recounted only after every save has finished; then they are persisted and the
        // navigation state is refreshed.
        SyncBatchCountsWithReceipts(target, _allClientReceipts);
        PersistClientBatches();
        UpdateReceiptNavigationState();

        StatusMessage = $"✓ 已将批次 [{target.BatchNo}] 中的 {newlyApproved} 件凭证批量标记为「✓ 確認済」（共 {target.ConfirmedCount} 件確認済）。";
    }

    [RelayCommand]
    public void ZoomIn()
    {
        // Zoom steps by 0.25, rounds to two decimals and is capped at 5.0. For example, 4.9
        // becomes min(5.0, 5.15) = 5.0.
        ZoomLevel = Math.Min(5.00, Math.Round(ZoomLevel + 0.25, 2));
    }

    [RelayCommand]
    public void ZoomOut()
    {
        // The floor is 0.40, so 0.5 becomes 0.40 and not 0.25. At 1.0 or below, the pan offset is
        // reset so the image sits back in place.
        ZoomLevel = Math.Max(0.40, Math.Round(ZoomLevel - 0.25, 2));
        if (ZoomLevel <= 1.0)
        {
            PanOffsetX = 0;
            PanOffsetY = 0;
        }
    }

    [RelayCommand]
    public void ResetImageView()
    {
        ZoomLevel = 1.0;
        RotationAngle = 0;
        PanOffsetX = 0;
        PanOffsetY = 0;
    }

    [RelayCommand]
    public void RotateImage()
    {
        // Cycles in quarter turns, so 270 wraps to 0.
        RotationAngle = (RotationAngle + 90) % 360;
    }

    [RelayCommand]
    public void SelectAnnotationTool(string tool)
    {
        // A blank tool becomes PAN. Other names are stored upper-cased as given, and unknown ones
        // get the pan hint through the default arm.
        string normalized = string.IsNullOrWhiteSpace(tool) ? "PAN" : tool.ToUpperInvariant();
        ActiveAnnotationTool = normalized;
        IsTextToolSelected = normalized == "TEXT";
        ActiveToolHintText = normalized switch
        {
            "CIRCLE" => "⭕ 丸印モード: 画像上でドラッグして楕円・丸印を描画します（右クリックドラッグで画像移動）",
            "RECT" => "▭ 枠線モード: 画像上でドラッグして四角枠マーカーを描画します（右クリックドラッグで画像移動）",
            "PEN" => "✎ ペンモード: 画像上でドラッグして自由線・チェックマークを描画します",
            "TEXT" => "📝 メモ付箋モード: 画像上の任意の位置をクリックしてメモスタンプを貼り付けます",
            _ => "✋ 移動モード: ドラッグで移動 · ホイールで拡大縮小 · ダブルクリックでリセット"
        };
    }

    [RelayCommand]
    public void SelectAnnotationColor(string colorHex)
    {
        // A blank color is ignored. Any other string is stored as given, without a format check.
        if (!string.IsNullOrWhiteSpace(colorHex))
        {
            ActiveAnnotationColor = colorHex;
            StatusMessage = $"✓ マーカー色を [{colorHex}] に変更しました。";
        }
    }

    [RelayCommand]
    public void ApplyQuickNotePreset(string preset)
    {
        if (!string.IsNullOrWhiteSpace(preset))
        {
            // The preset becomes the note text, and the tool switches to TEXT so the next click on
            // the image places it.
            AnnotationNoteText = preset;
            SelectAnnotationTool("TEXT");
            StatusMessage = $"📝 メモ内容「{preset}」を選択しました。証憑画像上の貼り付けたい場所をクリックしてください。";
        }
    }

    [RelayCommand]
    public void UndoAnnotation()
    {
        if (SelectedReceipt is null || CurrentAnnotations.Count == 0)
        {
            return;
        }

        // Removes the most recently added item, then saves before listeners are notified.
        CurrentAnnotations.RemoveAt(CurrentAnnotations.Count - 1);
        SaveCurrentReceiptAnnotations();
        UpdateAnnotationBadge();
        AnnotationsChanged?.Invoke();
        StatusMessage = $"↩ 直前のマーカー・注釈を取り消しました（残り {CurrentAnnotations.Count} 件）。";
    }

    [RelayCommand]
    public void ClearAnnotations()
    {
        if (SelectedReceipt is null || CurrentAnnotations.Count == 0)
        {
            return;
        }

        CurrentAnnotations.Clear();
        SaveCurrentReceiptAnnotations();
        UpdateAnnotationBadge();
        AnnotationsChanged?.Invoke();
        StatusMessage = "🗑 この証憑のすべてのマーカー・注釈を消去しました。";
    }

    public void AddAnnotation(ReceiptAnnotationItem item)
    {
        if (SelectedReceipt is null)
        {
            return;
        }

        // Stamps the item with the selected receipt's id. Without a selected receipt, the item is
        // dropped.
        item.ReceiptId = SelectedReceipt.Id;
        CurrentAnnotations.Add(item);
        SaveCurrentReceiptAnnotations();
        UpdateAnnotationBadge();
        AnnotationsChanged?.Invoke();
        StatusMessage = item.ToolType == "TEXT"
            ? $"✓ 証憑にメモ付箋「{item.Text}」を追加・保存しました（計 {CurrentAnnotations.Count} 件）。"
            : $"✓ 証憑にマーカー ({item.ToolType}) を追加・保存しました（計 {CurrentAnnotations.Count} 件）。";
    }

    private void LoadAnnotationsForReceipt(Guid receiptId)
    {
        // The existing collection is cleared and refilled rather than replaced, so bindings to
        // `CurrentAnnotations` keep the same instance.
        CurrentAnnotations.Clear();
        foreach (ReceiptAnnotationItem item in ReceiptAnnotationStore.LoadForReceipt(receiptId))
        {
            CurrentAnnotations.Add(item);
        }
        UpdateAnnotationBadge();
        AnnotationsChanged?.Invoke();
    }

    private void SaveCurrentReceiptAnnotations()
    {
        if (SelectedReceipt is null)
        {
            return;
        }
        // Every call stores the whole current list for the selected receipt.
        ReceiptAnnotationStore.SaveForReceipt(SelectedReceipt.Id, CurrentAnnotations);
    }

    private void UpdateAnnotationBadge()
    {
        AnnotationCountBadge = $"注釈 {CurrentAnnotations.Count} 件";
    }

    [RelayCommand]
    public async Task ExportBatchYayoiAsync(BatchStatRowViewModel? batch)
    {
        // With no active client this does nothing. The batch-specific message and the file action
        // are set only when a target exists and a path came back.
        if (_activeClient is null) return;
        BatchStatRowViewModel? target = batch ?? SelectedBatchRow;
        string path = await ExportReportInternalAsync("YAYOI", target, false);
        if (target is not null && !string.IsNullOrWhiteSpace(path))
        {
            LastExportedFilePath = path;
            StatusMessage = $"✓ 已导出批次 [{target.BatchNo}] ({target.Memo}) 的弥生会計 CSV 文件: {path}";
            HasExportedFileAction = true;
        }
    }

    /// <summary>
    /// Raised once for each job recorded by an export that finishes.
    /// </summary>
    public event Action<ExportJobRecord>? ExportJobRecorded;

    [RelayCommand]
    public Task<string> ExportReportAsync(string formatName)
    {
        return ExportReportInternalAsync(formatName, null, false);
    }

    public Task<string> ExportCustomOptionsAsync(string formatName, BatchStatRowViewModel? batchScope, bool useUtf8, string? overrideYayoiEdition = null, int versionNumber = 1)
    {
        return ExportReportInternalAsync(formatName, batchScope, useUtf8, overrideYayoiEdition, versionNumber);
    }

    /// <summary>
    /// Returns the written file path, or an empty string when the license gate refuses, no client
    /// is active or the save dialog is cancelled.
    /// </summary>
    private async Task<string> ExportReportInternalAsync(string formatName, BatchStatRowViewModel? batchScope, bool useUtf8 = false, string? overrideYayoiEdition = null, int versionNumber = 1)
    {
        // The gate is asked only when it is set, and a false answer stops the export.
        if (CheckLicenseGate is not null && !CheckLicenseGate.Invoke("会計ソフト CSV 出力"))
        {
            return string.Empty;
        }

        if (_activeClient is null) return string.Empty;

        string normalizedFormat = formatName.ToUpperInvariant();

        // Any name other than FREEE or MF, including an empty one, maps to Yayoi.
        ExportFormat format = normalizedFormat switch
        {
            "FREEE" => ExportFormat.Freee,
            "MF" => ExportFormat.Mf,
            _ => ExportFormat.Yayoi
        };

        // Only Yayoi uses the UTF-8 option, and it defaults to SJIS. freee and MF are always
        // labelled UTF-8.
        string encodingCode = format == ExportFormat.Yayoi ? (useUtf8 ? "UTF-8" : "SJIS") : "UTF-8";
        // The edition comes from the override first, then the client setting, then YAYOI_DESKTOP.
        // Only YAYOI_NEXT gives the 27-column label; any other value shows 25 columns.
        string editionDetail = (overrideYayoiEdition ?? _activeClient.YayoiTargetEdition ?? "YAYOI_DESKTOP").Equals("YAYOI_NEXT", StringComparison.OrdinalIgnoreCase) ? "27列・弥生Next" : "25列";

        string formatTitle = normalizedFormat switch
        {
            "FREEE" => "freee 会計 CSV",
            "MF" => "マネーフォワード (MF) CSV",
            _ => $"弥生会計 インポートCSV ({encodingCode} {editionDetail})"
        };

        string safeCompany = SanitizeFileNamePart(_activeClient.Name);
        string safeBatch = batchScope is not null ? SanitizeFileNamePart(batchScope.BatchNo) : "全件";
        // For example, "mf" with client "Acme (Tokyo)" and no batch gives
        // "MF_Acme_全件_yyyyMMdd.csv".
        string suggestedFileName = $"{normalizedFormat}_{safeCompany}_{safeBatch}_{DateTime.Now:yyyyMMdd}.csv";

        // A null batch scope passes no id filter. The bytes are built before the path is asked
        // for, so a cancelled dialog throws them away.
        byte[] bytes = await _processingService.ExportClientEntriesAsync(_activeClient.Id, format, batchScope?.ReceiptIds, default, useUtf8, overrideYayoiEdition);

        string filePath;
        if (PromptSaveCsvFilePathAsync is not null)
        {
            filePath = await PromptSaveCsvFilePathAsync(suggestedFileName, formatTitle);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                StatusMessage = $"已取消 {formatTitle} 导出。";
                return string.Empty;
            }
        }
        else
        {
            // Without a save dialog, the file goes to the profile's Downloads folder, or to
            // Documents when Downloads is missing.
            string exportDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(exportDir))
            {
                exportDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            Directory.CreateDirectory(exportDir);
            filePath = Path.Combine(exportDir, suggestedFileName);
        }

        string? directoryPath = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            // The parent directory is also created for a path chosen in the dialog.
            Directory.CreateDirectory(directoryPath);
        }

        // An existing file at the path is overwritten.
        await File.WriteAllBytesAsync(filePath, bytes);

        // The voucher count is the batch's receipt id count when that list is not empty, and
        // otherwise all client entries. Later it is raised to at least 1.
        int exportedVouchers = batchScope is not null && batchScope.ReceiptIds?.Any() == true ? batchScope.ReceiptIds.Count : _allClientEntries.Count;
        // Counts the non-empty '\n'-separated segments of the bytes decoded as UTF-8, with a
        // minimum of 1. For example, "a\nb\n" gives 2.
        int lineCount = Math.Max(1, Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        // For Yayoi the recorded format is the edition name, not "YAYOI".
        string recordedFormat = format == ExportFormat.Yayoi ? (overrideYayoiEdition ?? _activeClient!.YayoiTargetEdition ?? "YAYOI_DESKTOP") : normalizedFormat;

        // The export number comes from this client's total job count plus one, in three digits.
        // With 12 earlier jobs it ends in "-013".
        List<ExportJobRecord> existingJobs = ExportJobStore.LoadForClient(_activeClient!.Id);
        ExportJobRecord exportJob = new()
        {
            ClientId = _activeClient.Id,
            BatchId = batchScope?.Id,
            BatchNo = batchScope?.BatchNo ?? "全件",
            ExportNo = $"EXP-{DateTime.Now:yyyyMMdd}-{(existingJobs.Count + 1):D3}",
            CreatedAt = DateTime.Now,
            Format = recordedFormat,
            Encoding = encodingCode,
            LineCount = lineCount,
            VoucherCount = Math.Max(1, exportedVouchers),
            Version = versionNumber,
            ImportStatus = "PENDING",
            FilePath = filePath
        };
        // The job is stored before the audit entry is written and the event is raised.
        ExportJobStore.AddRecord(exportJob);

        AuditLogStore.Append(
            "EXPORT_YAYOI",
            "export",
            exportJob.ExportNo,
            $"{{\"format\":\"{recordedFormat}\",\"encoding\":\"{encodingCode}\",\"vouchers\":{exportJob.VoucherCount},\"lines\":{exportJob.LineCount},\"batch\":\"{exportJob.BatchNo}\"}}",
            _activeClient.Id,
            null);
        ExportJobRecorded?.Invoke(exportJob);

        LastExportedFilePath = filePath;
        StatusMessage = $"✓ 已成功导出 {recordedFormat} ({encodingCode}) 格式文件 [{exportJob.ExportNo}] ({bytes.Length} 字节): {filePath}";
        HasExportedFileAction = true;

        return filePath;
    }

    public void SelectReceiptById(Guid receiptId)
    {
        // Searches the visible list first, then all of the client's receipts.
        Receipt? foundReceipt = Receipts.FirstOrDefault(r => r.Id == receiptId)
                             ?? _allClientReceipts.FirstOrDefault(r => r.Id == receiptId);

        if (foundReceipt is null)
        {
            return;
        }

        if (!Receipts.Contains(foundReceipt))
        {
            // A receipt found only in the full list is hidden by the batch filter, so the filter
            // is cleared before the receipt is selected.
            ClearBatchFilter();
        }

        SelectedReceipt = foundReceipt;
        RequestNavigateToWorkspace?.Invoke();
        StatusMessage = $"🔗 監査ログから証憑 [{foundReceipt.OriginalFileName}] ({foundReceipt.VendorName}) を開きました。";
    }

    private static string SanitizeFileNamePart(string? raw)
    {
        // Blank input and input that ends up empty both give "Client".
        if (string.IsNullOrWhiteSpace(raw)) return "Client";
        // Cuts at the first '(' that is not at the start, trying the full-width '（' when needed.
        // Half-width and full-width spaces and invalid file-name characters are then dropped. For
        // example, "山田商事 (本店)" becomes "山田商事".
        int parenIdx = raw.IndexOf('(');
        if (parenIdx <= 0) parenIdx = raw.IndexOf('（');
        string cleaned = parenIdx > 0 ? raw.Substring(0, parenIdx).Trim() : raw.Trim();
        HashSet<char> invalidChars = Path.GetInvalidFileNameChars().ToHashSet();
        StringBuilder sb = new(cleaned.Length);
        foreach (char c in cleaned)
        {
            if (!invalidChars.Contains(c) && c != ' ' && c != '　')
            {
                sb.Append(c);
            }
        }
        return sb.Length > 0 ? sb.ToString() : "Client";
    }
}
