/*
 * Runs the receipt review commands of the workspace, covering status changes, export unlocking, AI
 * re-recognition of one receipt or of all shown receipts, merging a receipt into the one before
 * it, and the qualified-invoice switch, plus the batch import shared by uploads and Hot Folder.
 * The status commands share one order: the receipt changes in memory, it is saved through the
 * processing service, batches are resynced and persisted, navigation is refreshed, and an audit
 * record is appended. Receipts and entries live in two lists each: the shown Receipts and
 * JournalEntries, and the full _allClientReceipts and _allClientEntries. Any receipt that is
 * replaced or removed has to be updated in both lists and in each batch's ReceiptIds. An import
 * reports its progress through a batch row and the Batch* properties, and it can be cancelled
 * through _batchCts, which every new import cancels and replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;

namespace AiAccounting.App.ViewModels;

public partial class WorkspaceViewModel : ViewModelBase
{
    /// <summary>
    /// Sets the selected receipt to Excluded. The status is changed in memory and saved before
    /// batches are resynced and persisted, so the persisted counts include the change.
    /// </summary>
    [RelayCommand]
    public async Task MarkReceiptExcludedAsync()
    {
        if (SelectedReceipt == null) return;
        // A locked receipt gets only a status message: it is not changed or saved, and no audit
        // record is written.
        if (IsCurrentReceiptExportedLocked)
        {
            StatusMessage = "🔒 出力済ロック中の証憑です。";
            return;
        }
        SelectedReceipt.Status = ReceiptStatus.Excluded;
        await _processingService.SaveReceiptAsync(SelectedReceipt);
        SyncAllBatchesWithReceipts();
        PersistClientBatches(); UpdateReceiptNavigationState();
        // The vendor and reason are escaped for the JSON text.
        AuditLogStore.Append("RECEIPT_REVIEWED", "receipt", SelectedReceipt.Id.ToString(), $"{{\"status\":\"EXCLUDED\",\"vendor\":\"{AuditLogStore.JsonText(SelectedReceipt.VendorName)}\",\"reason\":\"{AuditLogStore.JsonText(SelectedReceipt.RevisionReason)}\"}}", _activeClient?.Id);
        StatusMessage = $"🚫 証憑 [{SelectedReceipt.OriginalFileName}] を「対象外 (EXCLUDED)」に設定しました。";
    }

    /// <summary>
    /// Follows the same flow as the Excluded command, but with OcrFailed; its audit payload carries
    /// no reason field.
    /// </summary>
    [RelayCommand]
    public async Task MarkReceiptOcrFailedAsync()
    {
        if (SelectedReceipt == null) return;
        if (IsCurrentReceiptExportedLocked)
        {
            StatusMessage = "🔒 出力済ロック中の証憑です。";
            return;
        }
        SelectedReceipt.Status = ReceiptStatus.OcrFailed;
        await _processingService.SaveReceiptAsync(SelectedReceipt);
        SyncAllBatchesWithReceipts();
        PersistClientBatches(); UpdateReceiptNavigationState();
        AuditLogStore.Append("RECEIPT_REVIEWED", "receipt", SelectedReceipt.Id.ToString(), $"{{\"status\":\"OCR_FAILED\",\"vendor\":\"{AuditLogStore.JsonText(SelectedReceipt.VendorName)}\"}}", _activeClient?.Id);
        StatusMessage = $"✗ 証憑 [{SelectedReceipt.OriginalFileName}] を「読取失敗 (OCR_FAILED)」に設定しました。";
    }

    /// <summary>
    /// Unlike the other status commands, this one has no lock check. It returns any selected
    /// receipt to NeedsReview and writes a RECEIPT_UNLOCKED audit record.
    /// </summary>
    [RelayCommand]
    public async Task UnlockExportedReceiptAsync()
    {
        if (SelectedReceipt == null) return;
        SelectedReceipt.Status = ReceiptStatus.NeedsReview;
        // The flag is cleared together with the status, so the lock checks in the other commands
        // pass at once for this receipt.
        IsCurrentReceiptExportedLocked = false;
        await _processingService.SaveReceiptAsync(SelectedReceipt);
        SyncAllBatchesWithReceipts();
        PersistClientBatches(); UpdateReceiptNavigationState();
        AuditLogStore.Append("RECEIPT_UNLOCKED", "receipt", SelectedReceipt.Id.ToString(), $"{{\"previousStatus\":\"EXPORTED\",\"newStatus\":\"NEEDS_REVIEW\",\"vendor\":\"{AuditLogStore.JsonText(SelectedReceipt.VendorName)}\"}}", _activeClient?.Id);
        StatusMessage = $"🔓 管理者ロック解除: 証憑 [{SelectedReceipt.OriginalFileName}] の出力済ロックを解除し、再編集可能にしました。";
    }

    /// <summary>
    /// Re-runs recognition by feeding the stored attachment bytes into ProcessAndSaveReceiptAsync,
    /// which creates a new receipt and a new journal entry. The old receipt is then deleted, and
    /// every reference to it is moved to the new one. No lock check is made.
    /// </summary>
    [RelayCommand]
    public async Task RetryCurrentReceiptOcrAsync()
    {
        if (_activeClient == null || SelectedReceipt == null) return;
        // Captured because SelectedReceipt can change during the awaits below and is reassigned at
        // the end.
        var target = SelectedReceipt;
        StatusMessage = $"🔄 証憑 [{target.OriginalFileName}] を AI エンジン ({PdfHandlingMode}) で再識別しています...";

        var rawBytes = await _processingService.LoadReceiptAttachmentBytesAsync(target);
        // A null result and a zero-length result are treated the same way.
        if (rawBytes == null || rawBytes.Length == 0)
        {
            // 決定論的な合成原本（財務DBレコードから再構成）
            string content = $"{target.VendorName}\n{target.TransactionDate:yyyy/MM/dd}\n登録番号: {target.InvoiceNumber}\n{target.Summary} ¥{target.TotalAmount:N0}\n合計 ¥{target.TotalAmount:N0}";
            rawBytes = System.Text.Encoding.UTF8.GetBytes(content);
        }

        using var ms = new MemoryStream(rawBytes);
        var bundle = await _processingService.ProcessAndSaveReceiptAsync(_activeClient, ms, target.OriginalFileName);
        // The mode is set after processing and the receipt is saved a second time, so the new
        // record carries the mode used for this retry.
        bundle.Receipt.PdfHandlingMode = PdfHandlingMode;
        await _processingService.SaveReceiptAsync(bundle.Receipt);

        // The old receipt is deleted only after the new one is saved. If processing throws, the
        // method exits before this line and the old receipt stays.
        await _processingService.DeleteReceiptAsync(target.Id);

        // IndexOf returns -1 when the receipt is not in that list; the replacement is then skipped
        // for that list only.
        int idx = Receipts.IndexOf(target);
        if (idx >= 0) Receipts[idx] = bundle.Receipt;
        int allIdx = _allClientReceipts.IndexOf(target);
        if (allIdx >= 0) _allClientReceipts[allIdx] = bundle.Receipt;

        // The old journal entry, deleted with the old receipt, is removed from these lists; the new
        // entry is added at the top.
        foreach (var oldEntry in JournalEntries.Where(e => e.ReceiptId == target.Id).ToList()) JournalEntries.Remove(oldEntry);
        _allClientEntries.RemoveAll(e => e.ReceiptId == target.Id);
        JournalEntries.Insert(0, bundle.JournalEntry);
        _allClientEntries.Insert(0, bundle.JournalEntry);

        // Batch references are moved to the new id so that batch counts and persisted batches
        // point at the receipt that still exists.
        foreach (var b in Batches)
        {
            int bIdx = b.ReceiptIds.IndexOf(target.Id);
            if (bIdx >= 0) b.ReceiptIds[bIdx] = bundle.Receipt.Id;
        }
        PersistClientBatches();

        SelectedReceipt = bundle.Receipt;
        SelectedEntry = bundle.JournalEntry;
        StatusMessage = $"✓ 証憑 [{bundle.Receipt.OriginalFileName}] の AI 再識別が完了しました（モード: {PdfHandlingMode} / 信頼度: {bundle.Receipt.ConfidenceScore:P0}）。";
    }

    /// <summary>選択中の証憑に次の証憑を同一取引として結合合算し、次の証憑のレコードを削除します。</summary>
    [RelayCommand]
    public async Task MergeWithNextReceiptAsync()
    {
        if (_activeClient == null || SelectedReceipt == null) return;
        // Returns -1 when the selection is not in the shown list. The last index has no next
        // receipt: with Count 5, idx 4 is rejected.
        int idx = Receipts.IndexOf(SelectedReceipt);
        if (idx < 0 || idx >= Receipts.Count - 1)
        {
            StatusMessage = "⚠ 結合する次の証憑が存在しません（最後の証憑です）。";
            return;
        }

        var current = SelectedReceipt;
        var next = Receipts[idx + 1];
        // The current receipt is checked through the editor flag and the next one through its own
        // status; either lock stops the merge.
        if (IsCurrentReceiptExportedLocked || next.Status == ReceiptStatus.ExportedLocked)
        {
            StatusMessage = "🔒 出力済ロック中の証憑です。";
            return;
        }

        // 合計金額・内訳税額の合算
        current.TotalAmount += next.TotalAmount;
        current.Tax10BaseAmount += next.Tax10BaseAmount;
        current.Tax10TaxAmount += next.Tax10TaxAmount;
        current.Tax8BaseAmount += next.Tax8BaseAmount;
        current.Tax8TaxAmount += next.Tax8TaxAmount;
        // The two summaries are joined with " + " and then cut by TruncateHalfWidth to the
        // effective maximum summary length.
        current.Summary = Core.Exports.AccountingExporter.TruncateHalfWidth(current.Summary + " + " + next.Summary, ResolveEffectiveMaxSummaryLength());
        current.OriginalFileName = $"{current.OriginalFileName} (+{next.OriginalFileName})";
        // The first merge writes a reason that names the next file; later merges add only a short
        // marker to the existing reason.
        current.RevisionReason = string.IsNullOrWhiteSpace(current.RevisionReason) ? $"次票({next.OriginalFileName})と同一取引結合" : $"{current.RevisionReason} / 次票結合";

        // 仕訳明細の合算
        if (SelectedEntry != null)
        {
            // Looks in the shown entries first and then in the full list, because the next entry
            // may be absent from the shown list.
            var nextEntry = JournalEntries.FirstOrDefault(e => e.ReceiptId == next.Id) ?? _allClientEntries.FirstOrDefault(e => e.ReceiptId == next.Id);
            if (nextEntry != null)
            {
                foreach (var line in nextEntry.Lines)
                {
                    // Copies get the selected entry's id and numbers that continue after its
                    // lines: with 2 existing lines they become 3, 4 and so on, because Count grows
                    // with each Add.
                    var newLine = new JournalLine
                    {
                        EntryId = SelectedEntry.Id,
                        LineNumber = SelectedEntry.Lines.Count + 1,
                        Side = line.Side, AccountCode = line.AccountCode, AccountName = line.AccountName,
                        SubAccountName = line.SubAccountName, DepartmentName = line.DepartmentName,
                        Amount = line.Amount, TaxAmount = line.TaxAmount, TaxClass = line.TaxClass, Description = line.Description
                    };
                    SelectedEntry.Lines.Add(newLine);
                    // Also added to ActiveLines so the open editor shows the copied lines without
                    // a reload.
                    ActiveLines.Add(newLine);
                }
            }
            // The entry is saved before the receipt is saved and before the next receipt is
            // deleted.
            await _processingService.SaveJournalEntryAsync(SelectedEntry);
            RefreshBalanceBadge(SelectedEntry);
        }

        await _processingService.SaveReceiptAsync(current);
        // The next receipt is deleted only after the merged current receipt is saved.
        await _processingService.DeleteReceiptAsync(next.Id);
        Receipts.Remove(next);
        _allClientReceipts.Remove(next);

        foreach (var b in Batches)
        {
            // Only the batch that held the next receipt loses one file. Total files never drops
            // below 1, even when a batch loses its last receipt.
            if (b.ReceiptIds.Remove(next.Id)) b.TotalFiles = Math.Max(1, b.TotalFiles - 1);
            // Counts are resynced for every batch, not only for the one that lost a receipt.
            SyncBatchCountsWithReceipts(b, _allClientReceipts);
        }
        PersistClientBatches();

        // Reloads the editor fields from the merged receipt so the form shows the new totals.
        SyncEditorFieldsFromReceiptAndEntry(current, SelectedEntry);
        UpdateReceiptNavigationState();
        // newTotal is written as a JSON number, unquoted.
        AuditLogStore.Append("RECEIPT_REVIEWED", "receipt", current.Id.ToString(), $"{{\"action\":\"MERGE_NEXT\",\"mergedFile\":\"{AuditLogStore.JsonText(next.OriginalFileName)}\",\"newTotal\":{current.TotalAmount}}}", _activeClient.Id);
        StatusMessage = $"🔗 証憑 [{current.OriginalFileName}] と次票を同一取引として結合しました（新合計: ¥{current.TotalAmount:N0}）。";
    }

    [RelayCommand]
    public async Task BatchRetryFilteredReceiptsAsync()
    {
        if (_activeClient == null || Receipts.Count == 0) return;
        int reprocessedCount = 0;

        // 出力済(Exported)を除いた現在表示中の全件をバッチ再識別
        var targetReceipts = Receipts.ToList();
        foreach (var r in targetReceipts)
        {
            // Exported receipts and receipts of a locked period are skipped so a bulk re-read
            // cannot change output that is locked.
            if (r.Status == ReceiptStatus.Exported || _activeClient.IsPeriodLocked(r.TransactionDate)) continue;
            r.PdfHandlingMode = PdfHandlingMode;
            // Receipts are processed one at a time. An exception ends the loop and also skips the
            // reload below.
            await _processingService.ReprocessExistingReceiptAsync(_activeClient, r);
            // Counts only the receipts that were actually sent for reprocessing; skipped ones are
            // not counted.
            reprocessedCount++;
        }

        var entries = await _processingService.GetJournalEntriesAsync(_activeClient.Id);
        // Entries are reloaded in full, shown list included, because re-reading replaces entries on the storage side.
        _allClientEntries = entries.ToList();
        JournalEntries.Clear();
        foreach (var entry in entries) JournalEntries.Add(entry);
        if (SelectedReceipt != null)
        {
            // The selected entry is looked up again by receipt id, because the old entry object is
            // no longer in the reloaded lists.
            SelectedEntry = _allClientEntries.FirstOrDefault(e => e.ReceiptId == SelectedReceipt.Id);
            SyncEditorFieldsFromReceiptAndEntry(SelectedReceipt, SelectedEntry);
        }
        SyncAllBatchesWithReceipts();
        PersistClientBatches(); UpdateReceiptNavigationState();
        StatusMessage = $"🔄 現在表示中の {reprocessedCount} 件の証憑に対して AI 一括再識別 ({PdfHandlingModeBadge}) を実行しました。";
    }

    [RelayCommand]
    public void ToggleQualifiedInvoice(bool isQualified)
    {
        if (SelectedEntry == null) return;
        SelectedEntry.IsQualifiedInvoice = isQualified;
        EditingIsQualifiedInvoice = isQualified;
        if (SelectedReceipt != null) SelectedReceipt.IsQualifiedInvoice = isQualified;

        // 借方明细行の TaxClass を、適格/非適格（経過措置）の切り替えに双方向で追従させる
        for (int i = 0; i < ActiveLines.Count; i++)
        {
            var line = ActiveLines[i];
            // Debit lines are matched case-insensitively, so "debit" also matches.
            if (line.Side.Equals("DEBIT", StringComparison.OrdinalIgnoreCase))
            {
                line.TaxClass = Core.Accounting.TaxCalculator.ConvertTaxClassForQualification(line.TaxClass, isQualified, SelectedEntry.Date);
                // The slot gets a new copy of the line instead of only the mutated object, so
                // ActiveLines reports a replaced item for that row.
                ActiveLines[i] = new JournalLine
                {
                    Id = line.Id,
                    EntryId = line.EntryId,
                    LineNumber = line.LineNumber,
                    Side = line.Side,
                    AccountCode = line.AccountCode,
                    AccountName = line.AccountName,
                    SubAccountName = line.SubAccountName,
                    DepartmentName = line.DepartmentName,
                    Amount = line.Amount,
                    TaxAmount = line.TaxAmount,
                    TaxClass = line.TaxClass,
                    Description = line.Description,
                    HighlightFieldKey = line.HighlightFieldKey
                };
            }
        }
        // The entry's Lines become a snapshot of ActiveLines, so the entry holds the new line
        // objects.
        SelectedEntry.Lines = ActiveLines.ToList();

        StatusMessage = isQualified
            ? $"已切换为【適格請求書】：借方税区分已自动联动为 適格"
            : $"已切换为【非適格（経過措置）】：借方税区分已按交易日 ({SelectedEntry.Date:yyyy-MM-dd}) 自动联动为 {Core.Accounting.TaxCalculator.ResolveQualificationSuffix(SelectedEntry.Date, false)}";
    }

    /// <summary>
    /// Works in one direction only. Choosing a transition tax class on a line switches the header
    /// to non-qualified, but choosing any other class never switches it back to qualified.
    /// </summary>
    public void OnLineTaxClassChanged(JournalLine line, string newTaxClass)
    {
        line.TaxClass = newTaxClass;
        // 明细行手动选择带有【過渡期（経過措置）】后缀的税区分时，自动联动将头部切换为【非適格】
        if (SelectedEntry != null && Core.Accounting.TaxCalculator.IsNonQualifiedTransitionTaxClass(newTaxClass))
        {
            SelectedEntry.IsQualifiedInvoice = false;
            EditingIsQualifiedInvoice = false;
            if (SelectedReceipt != null) SelectedReceipt.IsQualifiedInvoice = false;
            StatusMessage = $"明细行选择了过渡期税区分 [{newTaxClass}]，头部已自动联动为【非適格】";
        }
    }

    /// <summary>外部入口（Hot Folder 等）からのバッチ取込メソッド。
    /// 手動アップロードと Hot Folder 監視で同じ認識パイプラインを共有する</summary>
    public async Task ImportReceiptBatchAsync(
        IReadOnlyList<(Func<Task<Stream>> OpenStream, string FileName)> files,
        string? customSourceLabel = null,
        Action<int, bool>? onFileProcessed = null,
        bool mergeIntoDailyUnconfirmedBatch = false)
    {
        // ライセンスゲート: 試用期限超過後のファイル取込・AI認識をブロック
        if (CheckLicenseGate != null && !CheckLicenseGate("証憑アップロード・AI認識")) return;

        // Without an active client or with an empty list, nothing starts and only a message is
        // shown. A refused license gate returns with no message.
        if (_activeClient == null || files.Count == 0)
        {
            StatusMessage = "⚠ 请先选择顾问先账套后再上传凭证！";
            return;
        }

        // Any import already running is cancelled before the new token is made. That earlier run
        // stops at its next check and, because _batchCts no longer holds its token, leaves the
        // running flags to this run.
        _batchCts?.Cancel();
        _batchCts = new System.Threading.CancellationTokenSource();
        var ct = _batchCts.Token;

        // Hot Folder 由来は「その日の未確認インポートフォルダ」1件に合算（凭证管理画面をファイル名で溢れさせない）
        BatchStatRowViewModel? batchRow = null;
        string batchNo;
        // Batches are synced first so the counts are current. Today's HF- batch is reused unless
        // it is fully confirmed: a batch with 3 confirmed, 0 needing review and 0 processing is
        // skipped, and a new HF batch is created.
        if (mergeIntoDailyUnconfirmedBatch)
        {
            SyncAllBatchesWithReceipts();
            batchRow = Batches.FirstOrDefault(b =>
                b.CreatedAt.Date == DateTime.Today
                && b.BatchNo.StartsWith("HF-", StringComparison.OrdinalIgnoreCase)
                && (b.ConfirmedCount <= 0 || b.NeedsReviewCount != 0 || b.ProcessingCount != 0));
            if (batchRow is not null)
            {
                // 当日フォルダに追加取込（件数・状態を増分更新）
                batchNo = batchRow.BatchNo;
                // The counts grow by this call's file count, so TotalFiles and the memo show a
                // running total for the day.
                batchRow.TotalFiles += files.Count;
                batchRow.ProcessingCount += files.Count;
                batchRow.StatusCode = "PROCESSING";
                batchRow.CreatedAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                batchRow.Memo = $"Hot Folder 自動取込 ({_activeClient.Name} · 累計 {batchRow.TotalFiles} 枚 · 最終 {DateTime.Now:HH:mm})";
                batchRow.RecalculateDerived();
                // 一覧先頭へ移動
                var hfIdx = Batches.IndexOf(batchRow);
                // The row is moved only when it is not already first; an index of -1 is also
                // skipped.
                if (hfIdx > 0) Batches.Move(hfIdx, 0);
                SelectedBatchRow = batchRow;
                RecalculateDashboardTotals();
            }
        }

        if (batchRow is null)
        {
            if (mergeIntoDailyUnconfirmedBatch)
            {
                // Counts every HF batch from today, confirmed ones included, then adds 1. With -01
                // and -02 present, the new number ends in 03.
                int hfSeq = Batches.Count(b => b.CreatedAt.Date == DateTime.Today && b.BatchNo.StartsWith("HF-", StringComparison.OrdinalIgnoreCase)) + 1;
                batchNo = $"HF-{DateTime.Now:yyyyMMdd}-{hfSeq:D2}";
            }
            else
            {
                // The sequence comes from the total number of batch rows, not from today's rows:
                // with 12 rows the new number ends in 013.
                int seq = Batches.Count + 1;
                batchNo = $"B-{DateTime.Now:yyyyMMdd}-{seq:D3}";
            }

            // 取込バッチ行を新規作成して記録（処理中からステータス追跡）
            string sourceLabel = string.IsNullOrWhiteSpace(customSourceLabel)
                ? (files.Count == 1 ? "単票アップロード" : "一括アップロード")
                : customSourceLabel;
            string memo = mergeIntoDailyUnconfirmedBatch
                ? $"Hot Folder 自動取込 ({_activeClient.Name} · 累計 {files.Count} 枚 · 最終 {DateTime.Now:HH:mm})"
                : (files.Count == 1
                    ? $"{sourceLabel} ({files[0].FileName})"
                    : $"{sourceLabel} ({files.Count} 枚: {files[0].FileName} ほか)");

            batchRow = new BatchStatRowViewModel
            {
                ClientId = _activeClient.Id,
                BatchNo = batchNo,
                CreatedAtText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Memo = memo,
                StatusCode = "PROCESSING",
                TotalFiles = files.Count,
                ProcessingCount = files.Count,
                CompletedCount = 0,
                NeedsReviewCount = 0,
                ConfirmedCount = 0,
                FailedCount = 0,
                PromptTokens = 0,
                CompletionTokens = 0,
                ThinkingTokens = 0
            };
            batchRow.RecalculateDerived();
            AttachBatchEvents(batchRow);
            Batches.Insert(0, batchRow);
            SelectedBatchRow = batchRow;
            RecalculateDashboardTotals();
        }
        else
        {
            batchNo = batchRow.BatchNo;
        }

        // These counters describe this call only. BatchTotalCount is files.Count, while a reused
        // row's TotalFiles is cumulative.
        IsProcessingReceipt = true;
        IsBatchRunning = true;
        HasBatchSummary = true;
        BatchTotalCount = files.Count;
        BatchCompletedCount = 0;
        BatchSuccessCount = 0;
        BatchFailedCount = 0;
        BatchProgressPercent = 0;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool focusedFirstNewReceipt = false;

        // ファイル単位に try/finally で開閉を厳格制御（Hot Folder のメモリ逼迫・I/O競合防止）
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                // Cancellation is checked before each file; a file that is cancelled mid-copy or
                // mid-processing ends through the OperationCanceledException handler.
                if (ct.IsCancellationRequested) break;

                var (openStreamAsync, fileName) = files[i];
                // Progress measured before file i: with 4 files, i = 1 gives 25.0.
                double currentPercent = Math.Round((double)i / files.Count * 100, 1);
                BatchProgressPercent = currentPercent;

                // 残り時間の算出（平均処理時間に基づく）
                string remainingTime = "計算中...";
                if (i > 0)
                {
                    // Average time per finished file times the files left, rounded up, with a
                    // minimum of 1 s. With 3 of 10 files done in 45,000 ms, the average is 15,000
                    // ms and 7 files remain, which gives 105 s, shown as 1 minute 45 seconds.
                    double avgMs = sw.Elapsed.TotalMilliseconds / i;
                    int remainingCount = files.Count - i;
                    int remainingSec = Math.Max(1, (int)Math.Ceiling(avgMs * remainingCount / 1000.0));
                    remainingTime = remainingSec >= 60 ? $"約 {remainingSec / 60}分{remainingSec % 60}秒" : $"約 {remainingSec}秒";
                }

                BatchProgressTitle = $"[{batchNo}] バッチ認識中: {i + 1} / {BatchTotalCount} 枚 ({currentPercent:F0}%)";
                BatchProgressDetail = $"処理中: {fileName}  |  完了: {BatchSuccessCount}  |  失敗: {BatchFailedCount}  |  消費Token: {batchRow.TotalTokens:N0}  |  残り: {remainingTime}";
                StatusMessage = BatchProgressTitle + " — " + BatchProgressDetail;

                // アバロニア UIスレッドへ状態更新を反映（スレッド停止回避）
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);

                try
                {
                    // 外部ファイルハンドルを try/finally で厳格に開閉（リソースリーク防止）
                    Stream fileStream = await openStreamAsync();

                    try
                    {
                        // 原始資料バイナリ（多ページPDF/画像）を保持し、プレビュー切り替えに供給
                        using var rawBuffer = new System.IO.MemoryStream();
                        // The whole file is read into memory; the copy observes ct.
                        await fileStream.CopyToAsync(rawBuffer, ct);
                        var rawBytes = rawBuffer.ToArray();

                        // 分離スレッド実行（Task.Run）により、UIスレッドのフリーズを防止
                        var bundle = await Task.Run(async () =>
                        {
                            using var processStream = new System.IO.MemoryStream(rawBytes);
                            return await _processingService.ProcessAndSaveReceiptAsync(_activeClient, processStream, fileName, ct);
                        }, ct);

                        // The raw bytes are cached under the new receipt id to feed the preview.
                        _receiptPreviewCache[bundle.Receipt.Id] = rawBytes;
                        _allClientReceipts.Insert(0, bundle.Receipt);
                        _allClientEntries.Insert(0, bundle.JournalEntry);
                        batchRow.ReceiptIds.Add(bundle.Receipt.Id);

                        // Token使用量を抽出してバッチ合計へ逐次加算
                        var (pTokens, cTokens, tTokens) = ExtractReceiptTokenUsage(bundle.Receipt);
                        batchRow.PromptTokens += pTokens;
                        batchRow.CompletionTokens += cTokens;
                        batchRow.ThinkingTokens += tTokens;

                        batchRow.CompletedCount++;
                        // Holds the files not yet attempted: with 10 files, i = 2 leaves 7.
                        batchRow.ProcessingCount = Math.Max(0, files.Count - (i + 1));

                        // 処理成功直後はステータスを「要確認(NeedsReview)」に集約する
                        bundle.Receipt.Status = ReceiptStatus.NeedsReview;
                        batchRow.NeedsReviewCount++;

                        // The first success is placed at the top and selected, and later ones
                        // follow it in completion order. Successes A, B and C give a list that
                        // starts A, B, C, because each insert uses the success count before it is
                        // incremented.
                        if (!focusedFirstNewReceipt)
                        {
                            // 最初に処理された証憑を先頭に表示して選択
                            Receipts.Insert(0, bundle.Receipt);
                            JournalEntries.Insert(0, bundle.JournalEntry);
                            SelectedReceipt = bundle.Receipt;
                            SelectedEntry = bundle.JournalEntry;
                            TryDecodePreviewBitmap(rawBytes, bundle.Receipt);
                            focusedFirstNewReceipt = true;
                        }
                        else
                        {
                            // 複数枚選択時も、処理完了順に次のインデックスへ順次挿入（順序の予測可能化）
                            int insertPos = Math.Min(Receipts.Count, BatchSuccessCount);
                            Receipts.Insert(insertPos, bundle.Receipt);
                            JournalEntries.Insert(insertPos, bundle.JournalEntry);
                        }

                        BatchSuccessCount++;
                        onFileProcessed?.Invoke(i, true);
                    }
                    finally
                    {
                        // The stream is disposed even when copying or processing throws or is
                        // cancelled.
                        if (fileStream != null)
                        {
                            await fileStream.DisposeAsync();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation stops the loop without counting the file as failed and without
                    // advancing BatchCompletedCount.
                    break;
                }
                catch
                {
                    BatchFailedCount++;
                    batchRow.FailedCount++;
                    batchRow.ProcessingCount = Math.Max(0, files.Count - (i + 1));
                    onFileProcessed?.Invoke(i, false);
                }

                // Counts every attempted file, whether it succeeded or failed.
                BatchCompletedCount = i + 1;
                BatchProgressPercent = Math.Round((double)BatchCompletedCount / BatchTotalCount * 100, 1);

                // 1ファイルごとに進捗・合計・件数・推移UIを逐次リアルタイム更新
                batchRow.RecalculateDerived();
                RecalculateDashboardTotals();
                UpdateReceiptNavigationState();
            }
            sw.Stop();

            // Set to zero after the loop, on cancellation as well, so the row shows no pending
            // files.
            batchRow.ProcessingCount = 0;

            if (ct.IsCancellationRequested)
            {
                // キャンセル時も処理済み分は保持して中断
                batchRow.StatusCode = "CANCELLED";
                BatchProgressTitle = $"[{batchNo}] バッチ認識を中断しました ({BatchCompletedCount} / {BatchTotalCount} 枚処理済)";
                BatchProgressDetail = $"成功: {BatchSuccessCount} 件  |  失敗: {BatchFailedCount} 件  |  累計Token: {batchRow.TotalTokens:N0}  |  経過: {sw.Elapsed.TotalSeconds:F1} 秒";
                StatusMessage = $"{BatchProgressTitle} — 認識済みの {BatchSuccessCount} 件は Dashboard または「◀ 前へ / 次へ ▶」で確認できます。";
            }
            else
            {
                // FAILED only when files failed and none succeeded. Otherwise the row's
                // NeedsReviewCount, which each success increases and which is cumulative on a
                // reused row, decides: 2 successes and 1 failure give NEEDS_REVIEW.
                batchRow.StatusCode = BatchFailedCount > 0 && BatchSuccessCount == 0
                    ? "FAILED"
                    : (batchRow.NeedsReviewCount > 0 ? "NEEDS_REVIEW" : "COMPLETED");
                BatchProgressPercent = 100d;
                BatchProgressTitle = $"[{batchNo}] バッチ認識完了 (要確認: {batchRow.NeedsReviewCount} 件): 全 {BatchTotalCount} 枚 ({sw.Elapsed.TotalSeconds:F1} 秒)";
                BatchProgressDetail = $"成功: {BatchSuccessCount} 件  |  失敗: {BatchFailedCount} 件  |  消費Tokens: {batchRow.TotalTokens:N0} (IN:{batchRow.PromptTokens:N0} / OUT:{batchRow.CompletionTokens:N0} / THINK:{batchRow.ThinkingTokens:N0})";
                StatusMessage = BatchProgressTitle + " — " + BatchProgressDetail;
            }

            batchRow.RecalculateDerived();
            // Batches are persisted only when the loop ends without an escaping exception.
            PersistClientBatches();
        }
        finally
        {
            // The running flags are cleared even if an exception escapes the loop, so the UI never
            // stays stuck in the processing state; a run that a later import cancelled leaves them
            // to that later run.
            if (_batchCts?.Token == ct)
            {
                IsBatchRunning = false;
                IsProcessingReceipt = false;
            }
            // Navigation is refreshed on every path, including exceptions and cancelled runs.
            UpdateReceiptNavigationState();
        }
    }
}
