/*
 * Relay commands for receipt review in the workspace: editing and saving the voucher of the
 * selected receipt, changing receipt status, re-running OCR and field extraction for one or many
 * receipts, merging receipts, confirming a whole batch, image zoom, rotation and annotations, and
 * exports. The commands share SelectedReceipt, DataEntryRows, BatchStatRows, the cached unpaged
 * journal-line lists and StatusMessage. Status changes follow one order: update the receipt, save
 * it, reload the list with LoadProcessedReceiptsAsync, then reset the draft rows. OCR commands
 * resolve their services from a fresh DI scope that is disposed when the command ends, and the
 * batch and export commands set IsBusy and clear it in finally.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.App.Services;
using AiAccounting.Core.Domain;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.IO;

namespace AiAccounting.App.ViewModels;

public partial class WorkspaceViewModel : ViewModelBase
{
    /// <summary>
    /// Only the selection text of the removed row's side, "DEBIT" or "CREDIT", is cleared; any
    /// other side value leaves both texts. The balance and voucher navigation are then recomputed
    /// from the remaining rows.
    /// </summary>
    [RelayCommand]
    private void DeleteJournalLine(JournalLine line)
    {
        if (line == null) return;

        DataEntryRows.Remove(line);
        if (line.Side == "DEBIT") DebitSelectionText = string.Empty;
        else if (line.Side == "CREDIT") CreditSelectionText = string.Empty;

        UpdateBalanceSummary();
        RefreshVoucherNavigation();
    }

    [RelayCommand]
    private void RecalculateCurrentEntryBalance()
    {
        UpdateBalanceSummary();
        RefreshVoucherNavigation();
        ResetDraftEntryRows();
        StatusMessage = "貸借合計を再計算しました。";
    }

    [RelayCommand]
    private async Task SaveDraftEntryAsync()
    {
        await SaveCurrentEntryAsync();
    }

    /// <summary>
    /// Sets the selected receipt to "Processed" with 0 as its numeric argument, then saves it and
    /// reloads the list before clearing the draft rows.
    /// </summary>
    [RelayCommand]
    private async Task MarkReceiptExcludedAsync()
    {
        if (SelectedReceipt is null)
        {
            StatusMessage = "対象となる証憑を一覧で選択してください。";
            return;
        }

        UpdateReceiptStatus(SelectedReceipt, 0, "Processed");
        await SaveProcessedReceiptAsync(SelectedReceipt, CancellationToken.None);
        await LoadProcessedReceiptsAsync(CancellationToken.None);
        ResetDraftEntryRows();

        StatusMessage = $"対象外（登録対象）に設定しました: {SelectedReceipt.OriginalFileName}";
    }

    [RelayCommand]
    private async Task MarkReceiptOcrFailedAsync()
    {
        if (SelectedReceipt is null)
        {
            StatusMessage = "対象となる証憑を一覧で選択してください。";
            return;
        }

        UpdateReceiptStatus(SelectedReceipt, 0.3, "Review Required");
        await SaveProcessedReceiptAsync(SelectedReceipt, CancellationToken.None);
        await LoadProcessedReceiptsAsync(CancellationToken.None);
        ResetDraftEntryRows();

        StatusMessage = $"OCR失敗（要修正）に設定しました: {SelectedReceipt.OriginalFileName}";
    }

    /// <summary>
    /// Unlocking puts the receipt back to "Review Required" with the same values as
    /// MarkReceiptOcrFailedAsync; only the status message differs.
    /// </summary>
    [RelayCommand]
    private async Task UnlockExportedReceiptAsync()
    {
        if (SelectedReceipt is null)
        {
            StatusMessage = "対象となる証憑を一覧で選択してください。";
            return;
        }

        UpdateReceiptStatus(SelectedReceipt, 0.3, "Review Required");
        await SaveProcessedReceiptAsync(SelectedReceipt, CancellationToken.None);
        await LoadProcessedReceiptsAsync(CancellationToken.None);
        ResetDraftEntryRows();

        StatusMessage = $"エクスポート済みをアンロックしました: {SelectedReceipt.OriginalFileName}";
    }

    [RelayCommand]
    private async Task RetryCurrentReceiptOcrAsync()
    {
        if (SelectedReceipt is null)
        {
            StatusMessage = "対象となる証憑を一覧で選択してください。";
            return;
        }

        try
        {
            // The interim status is saved and the list reloaded before the slow OCR work, so the
            // row shows it while the calls run.
            UpdateReceiptStatus(SelectedReceipt, 0.3, "OCR 再実行中");
            await SaveProcessedReceiptAsync(SelectedReceipt, CancellationToken.None);
            await LoadProcessedReceiptsAsync(CancellationToken.None);

            // Every service comes from this one scope, which is disposed when the try block is
            // left, on success or failure.
            using var scope = _serviceProvider.CreateScope();
            var receiptIngestionConfigurationProvider = scope.ServiceProvider.GetRequiredService<IReceiptIngestionConfigurationProvider>();
            var receiptIngestionSupportService = scope.ServiceProvider.GetRequiredService<IReceiptIngestionSupportService>();
            var receiptIngestionServiceResolver = scope.ServiceProvider.GetRequiredService<IReceiptIngestionServiceResolver>();
            var receiptOcrTextExtractionService = scope.ServiceProvider.GetRequiredService<IReceiptOcrTextExtractionService>();
            var receiptPageParsingService = scope.ServiceProvider.GetRequiredService<IReceiptPageParsingService>();
            var receiptParsingService = scope.ServiceProvider.GetRequiredService<IReceiptParsingService>();
            var settings = await receiptIngestionConfigurationProvider.GetSettingsAsync(CancellationToken.None);
            var (receiptIngestionService, _) = receiptIngestionServiceResolver.Resolve(settings);
            var (imageBytes, contentType) = receiptIngestionSupportService.BuildReceiptReference(SelectedReceipt.ProcessedFilePath);
            var ocrText = await receiptOcrTextExtractionService.ExtractTextAsync(SelectedReceipt.ProcessedFilePath, CancellationToken.None);
            var context = receiptIngestionSupportService.ResolveReceiptContext(SelectedReceipt.OriginalFileName, ocrText);
            var ocrResult = await receiptIngestionService.ExtractFieldsAsync(
                SelectedReceipt.OriginalFileName,
                imageBytes,
                contentType,
                ocrText,
                CancellationToken.None);

            receiptPageParsingService.ApplyPageData(
                SelectedReceipt,
                ocrText,
                ocrResult.PageId,
                ocrResult.Confidence,
                context.Category,
                context.GuidanceNotes);

            await receiptParsingService.UpdateReceiptFromResultAsync(SelectedReceipt, ocrResult, CancellationToken.None);
            await SaveProcessedReceiptAsync(SelectedReceipt, CancellationToken.None);
            await LoadProcessedReceiptsAsync(CancellationToken.None);
            StatusMessage = $"OCR を再実行しました: {SelectedReceipt.OriginalFileName}";
        }
        catch (Exception ex)
        {
            // The failure status is saved, so a reload or restart shows "OCR 再実行失敗" instead
            // of the interim "OCR 再実行中".
            UpdateReceiptStatus(SelectedReceipt, 0.3, "OCR 再実行失敗");
            await SaveProcessedReceiptAsync(SelectedReceipt, CancellationToken.None);
            StatusMessage = $"OCR 再実行に失敗しました: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task MergeWithNextReceiptAsync()
    {
        var selected = SelectedReceipt;
        if (selected is null)
        {
            StatusMessage = "マージ元の証憑を選択してください。";
            return;
        }

        if (BatchStatRows.Count <= 0)
        {
            StatusMessage = "マージ先の証憑がありません。";
            return;
        }

        try
        {
            foreach (var batch in BatchStatRows)
            {
                var idx = batch.PendingReceipts.IndexOf(selected);
                if (idx >= 0)
                {
                    var current = batch.PendingReceipts[idx];
                    var next = batch.PendingReceipts[idx + 1];

                    // Update journal lines to point to the remaining receipt
                    var allLines = _lastUnpagedFilteredLines.Concat(_lastUnpagedPostedLines).ToList();
                    foreach (var line in allLines)
                    {
                        if (line.ReceiptId == current.Id)
                        {
                            line.ReceiptId = next.Id;
                        }
                    }

                    // Update currently displayed JournalLines
                    foreach (var line in FilteredJournalLines)
                    {
                        if (line.ReceiptId == current.Id)
                        {
                            line.ReceiptId = next.Id;
                        }
                    }

                    // Remove and delete from database
                    using (var scope = _serviceProvider.CreateScope())
                    {
                        var context = scope.ServiceProvider.GetRequiredService<AccountingDbContext>();

                        // Also delete from database (in this case, it's the removed one)
                        var existing = await context.Receipts.FindAsync(current.Id);
                        if (existing != null)
                        {
                            context.Receipts.Remove(existing);
                            await context.SaveChangesAsync();
                        }
                    }

                    batch.PendingReceipts.RemoveAt(idx);
                    
                    // The selection is cleared once the receipt has left the pending list, and the
                    // special stats are recomputed.
                    SelectedReceipt = null;
                    UpdateSpecialStats();
                    StatusMessage = "マージが完了しました。";
                    return;
                }
            }
            
            // Reached only when no batch's pending list contains the selected receipt.
            StatusMessage = "マージ元の証憑が未確認リストから見つかりません。";
        }
        catch (Exception ex)
        {
            StatusMessage = $"マージに失敗しました: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task BatchRetryFilteredReceiptsAsync()
    {
        // Receipts come from the lines currently shown. Lines without a receipt and receipts whose
        // status is "Error" in any case are skipped, and receipts are deduplicated by Id, so one
        // with several lines is retried once.
        var receiptsToRetry = FilteredJournalLines
            .Where(static l => l.Receipt is not null && !l.Receipt.Status.Equals("Error", StringComparison.OrdinalIgnoreCase))
            .Select(static l => l.Receipt!)
            .DistinctBy(static r => r.Id)
            .ToList();

        if (receiptsToRetry.Count == 0)
        {
            StatusMessage = "対象となる証憑がありません。";
            return;
        }

        // Any answer other than OK ends the command before IsBusy is set.
        var result = MessageBox.Show(
            $"現在表示中の {receiptsToRetry.Count} 件の証憑に対して、OCR・AI 仕訳推論を一括で再実行しますか？\nこの処理には時間がかかる場合があり、AI APIの呼び出し料金が発生します。",
            "一括再実行の確認",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.OK)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"証憑の OCR 再実行を開始しています（0/{receiptsToRetry.Count}）...";

        try
        {
            // One scope, one settings read and one resolved ingestion service serve the whole
            // batch; a failure here lands in the outer catch before any receipt is touched.
            using var scope = _serviceProvider.CreateScope();
            var receiptIngestionConfigurationProvider = scope.ServiceProvider.GetRequiredService<IReceiptIngestionConfigurationProvider>();
            var receiptIngestionSupportService = scope.ServiceProvider.GetRequiredService<IReceiptIngestionSupportService>();
            var receiptIngestionServiceResolver = scope.ServiceProvider.GetRequiredService<IReceiptIngestionServiceResolver>();
            var receiptOcrTextExtractionService = scope.ServiceProvider.GetRequiredService<IReceiptOcrTextExtractionService>();
            var receiptPageParsingService = scope.ServiceProvider.GetRequiredService<IReceiptPageParsingService>();
            var receiptParsingService = scope.ServiceProvider.GetRequiredService<IReceiptParsingService>();
            var settings = await receiptIngestionConfigurationProvider.GetSettingsAsync(CancellationToken.None);
            var (receiptIngestionService, _) = receiptIngestionServiceResolver.Resolve(settings);

            var completedCount = 0;
            foreach (var receipt in receiptsToRetry)
            {
                try
                {
                    // Each receipt's interim status is saved before its work starts, so it stays
                    // marked while its calls run.
                    UpdateReceiptStatus(receipt, 0.3, "一括再実行中");
                    await SaveProcessedReceiptAsync(receipt, CancellationToken.None);

                    // 古い参照の解決
                    var resolvedPath = receiptIngestionSupportService.ResolveReceiptPath(receipt.ProcessedFilePath);
                    
                    // 物理ファイルが存在しない場合、受領箱(InboxDirectory)などから探し出して復旧を試みる
                    if (resolvedPath == null || !File.Exists(resolvedPath))
                    {
                        // Search order is the inbox root, then the folder of the stored path, then
                        // the inbox's Processed folder. Blank or missing folders are skipped, and
                        // the first folder holding a file named like OriginalFileName wins.
                        var searchDirs = new[] 
                        { 
                            settings.InboxDirectory,
                            System.IO.Path.GetDirectoryName(receipt.ProcessedFilePath),
                            System.IO.Path.Combine(settings.InboxDirectory, "Processed")
                        };

                        foreach (var dir in searchDirs)
                        {
                            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                            var candidate = Path.Combine(dir, receipt.OriginalFileName);
                            if (File.Exists(candidate))
                            {
                                resolvedPath = candidate;
                                break;
                            }
                        }
                    }

                    if (resolvedPath == null || !File.Exists(resolvedPath))
                    {
                        // The "file missing" status is immediately overwritten by the catch below
                        // with "一括 OCR 再実行失敗", which is the status that is saved.
                        UpdateReceiptStatus(receipt, 0.1, "再実行失敗 (ファイル紛失)");
                        throw new FileNotFoundException($"処理対象の帳票ファイル '{receipt.OriginalFileName}' が見つかりません。", receipt.ProcessedFilePath);
                    }

                    // Update the reference to the new resolved path
                    receipt.ProcessedFilePath = resolvedPath;

                    // The recovered path was written to the receipt before this point, so the save
                    // after success stores the found location.
                    var (imageBytes, contentType) = receiptIngestionSupportService.BuildReceiptReference(receipt.ProcessedFilePath);
                    var ocrText = await receiptOcrTextExtractionService.ExtractTextAsync(receipt.ProcessedFilePath, CancellationToken.None);
                    var context = receiptIngestionSupportService.ResolveReceiptContext(receipt.OriginalFileName, ocrText);
                    var ocrResult = await receiptIngestionService.ExtractFieldsAsync(
                        receipt.OriginalFileName,
                        imageBytes,
                        contentType,
                        ocrText,
                        CancellationToken.None);

                    receiptPageParsingService.ApplyPageData(
                        receipt,
                        ocrText,
                        ocrResult.PageId,
                        ocrResult.Confidence,
                        context.Category,
                        context.GuidanceNotes);

                    await receiptParsingService.UpdateReceiptFromResultAsync(receipt, ocrResult, CancellationToken.None);
                    await SaveProcessedReceiptAsync(receipt, CancellationToken.None);
                    
                    completedCount++;
                }
                catch (Exception)
                {
                    // A failed receipt gets the failure status saved and the loop moves on;
                    // completedCount counts only successes, so 5 receipts with one failure report
                    // 4.
                    UpdateReceiptStatus(receipt, 0.3, "一括 OCR 再実行失敗");
                    await SaveProcessedReceiptAsync(receipt, CancellationToken.None);
                    continue; // Continue with next receipts
                }
                finally
                {
                    // Progress is refreshed after every receipt, failed or not, e.g. "（2/5）" after
                    // three receipts of which one failed.
                    StatusMessage = $"証憑の OCR 再実行を実行中（{completedCount}/{receiptsToRetry.Count}）...";
                }
            }

            // The list is reloaded once after the loop, then merge notes are updated for every
            // receipt that was attempted.
            await LoadProcessedReceiptsAsync(CancellationToken.None);
            StatusMessage = $"{completedCount} 件の証憑の OCR・AI推論を再実行しました。";

            UpdateBatchBulkMergeNotes(receiptsToRetry);
        }
        catch (Exception ex)
        {
            StatusMessage = $"一括再実行に失敗しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ToggleQualifiedInvoice(bool isQualified)
    {
        IsQualifiedInvoice = isQualified;
    }

    [RelayCommand]
    private void CancelBatchImport()
    {
        // Only signals the token source, if one exists; the running import stops when it observes
        // the cancellation, which is why the message says it is stopping.
        _batchImportCts?.Cancel();
        StatusMessage = "フォルダ取り込みを中止しています...";
    }

    [RelayCommand]
    private void DismissBatchBanner()
    {
        // Display metrics are recomputed right after the last batch result is cleared.
        LastBatchResult = null;
        UpdateBatchDisplayMetrics();
    }

    [RelayCommand]
    private async Task SaveCurrentEntryAsync()
    {
        // Selection, voucher and editor values are read once here, so the later awaits work with
        // these values even if the properties change meanwhile.
        var selected = SelectedReceipt;
        var voucher = CurrentVoucher;
        var targetDate = VoucherTargetDateEditor;
        var description = VoucherDescriptionEditor;
        // Rows come from the open voucher's lines when a voucher exists, otherwise from a copy of
        // the data-entry grid.
        var baseRows = voucher?.Lines ?? DataEntryRows.ToList();

        // Both a first debit row and a first credit row are required before anything is saved.
        if (!TryGetOrderedEditableRows(out var debitRow, out var creditRow) || debitRow is null || creditRow is null)
        {
            StatusMessage = "借方 1 行目と貸方 1 行目の科目入力を確認してください。";
            return;
        }

        // Currency style is tried first, then plain number style, both in the current culture, so
        // group separators are accepted and "1,200" yields 1200.
        if (!decimal.TryParse(VoucherHeaderAmountEditor, System.Globalization.NumberStyles.Currency, System.Globalization.CultureInfo.CurrentCulture, out var amount)
            && !decimal.TryParse(VoucherHeaderAmountEditor, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out amount))
        {
            StatusMessage = "明細金額は正の数値で入力してください。";
            return;
        }

        // Zero and negative amounts such as "0" or "-500" are rejected.
        if (amount <= 0)
        {
            StatusMessage = "明細金額は1円以上で入力してください。";
            return;
        }

        // Only the selected receipt is saved with the voucher lines. The other rows in ReceiptRows
        // keep their own journals.
        var allReceipts = new List<Receipt>();
        // With no selected receipt the list stays empty, so the loop saves nothing and only the
        // preference pairs are recorded before the list reload.
        if (selected != null)
        {
            allReceipts = new List<Receipt> { selected };
        }

        // Record preference pairs for all editable rows
        CaptureUserPreferencePairs(debitRow);
        CaptureUserPreferencePairs(creditRow);

        foreach (var currentReceipt in allReceipts)
        {
            // A receipt without an Id gets a new one, used both for the lines and for the
            // voucher-number lookup.
            var receiptId = currentReceipt.Id != Guid.Empty ? currentReceipt.Id : Guid.NewGuid();
            var batch = currentReceipt.BatchId is null
                ? null
                : BatchStatRows.FirstOrDefault(item => item.Batch.Id == currentReceipt.BatchId);

            // A receipt not yet "Processed" has its draft saved first.
            if (!currentReceipt.Status.Equals("Processed", StringComparison.OrdinalIgnoreCase))
            {
                SaveSelectedReceiptDraftCore(currentReceipt);
            }

            RecordReceiptClassificationDecisionIfNeeded(currentReceipt, debitRow, creditRow);
            ApplySelectedAmountToReceipt(currentReceipt, debitRow, creditRow);

            // Voucher number precedence runs from the open voucher, to the first cached filtered
            // line of this receipt with a number, to the first posted one, and only then to a
            // newly resolved number, so an existing voucher keeps its number.
            var existingVoucherNo = voucher?.VoucherNo
                ?? _lastUnpagedFilteredLines
                    .FirstOrDefault(item => item.ReceiptId == receiptId && !string.IsNullOrWhiteSpace(item.VoucherNo))?.VoucherNo
                ?? _lastUnpagedPostedLines
                    .FirstOrDefault(item => item.ReceiptId == receiptId && !string.IsNullOrWhiteSpace(item.VoucherNo))?.VoucherNo
                ?? await ResolveVoucherNoAsync(CancellationToken.None);

            // Each row is copied into a new line bound to this receipt and voucher number, and
            // empty Ids get new Guids. A blank tax code, zero rate or zero tax amount is filled
            // from the receipt; for example, a rate of 0 on a receipt whose detected code is "10%"
            // becomes 10, and unmapped codes give 0.
            var updatedLines = baseRows.Select(item => new JournalLine
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                ReceiptId = receiptId,
                Receipt = currentReceipt,
                AccountTitle = item.AccountTitle,
                Side = item.Side,
                Amount = item.Amount,
                Description = item.Description,
                EvidenceNo = item.EvidenceNo,
                VoucherNo = existingVoucherNo,
                VoucherSequence = item.VoucherSequence,
                SourceCode = item.SourceCode,
                TaxTreatment = item.TaxTreatment,
                TaxCode = string.IsNullOrWhiteSpace(item.TaxCode) ? currentReceipt.DetectedTaxCode : item.TaxCode,
                TaxRate = item.TaxRate == 0 ? (currentReceipt.DetectedTaxCode == "10%" ? 10 : currentReceipt.DetectedTaxCode == "ined_8" ? 8 : 0) : item.TaxRate,
                TaxAmount = item.TaxAmount == 0 ? currentReceipt.TaxAmount : item.TaxAmount,
                JournalizeBy = item.JournalizeBy == "Manual" ? "S_256-07" : item.JournalizeBy,
                ReceiptStatus = item.ReceiptStatus,
                IsManual = item.IsManual,
                EntryLocked = item.EntryLocked
            }).ToList();

            // Stored lines are reloaded, every line flagged IsManual is dropped and the updated
            // lines are appended, so the persisted set is the stored non-manual lines plus the
            // edited voucher.
            var sourceLines = await LoadSourceJournalLinesForReceiptAsync(receiptId, CancellationToken.None);
            sourceLines.RemoveAll(item => item.IsManual);
            sourceLines.AddRange(updatedLines);

            var fileBytes = await LoadReceiptFileBytesAsync(currentReceipt);
            var saveResult = await PersistJournalEntryAsync(
                currentReceipt,
                updatedLines,
                existingVoucherNo,
                targetDate,
                description,
                "Manual",
                0.95m,
                1m,
                sourceLines,
                fileBytes,
                CancellationToken.None);

            // The batch completion check runs only when the receipt's batch is found among
            // BatchStatRows.
            if (batch is not null)
            {
                MarkBatchImportedIfCompleted(currentReceipt);
            }
        }

        await LoadProcessedReceiptsAsync(CancellationToken.None);
        StatusMessage = allReceipts.Count > 1 
            ? $"複数物件（{allReceipts.Count}件）の伝票と取引を保存しました: {VoucherHeaderAmountEditor}"
            : $"伝票と取引を保存しました: {(selected?.OriginalFileName ?? "未選択")}";
    }

    [RelayCommand]
    private async Task ConfirmAndNextReceiptAsync()
    {
        await SaveCurrentEntryAsync();
        // After saving, the next receipt is selected, or the current one stays selected when
        // GetNextReceipt returns null.
        SelectedReceipt = GetNextReceipt(SelectedReceipt) ?? SelectedReceipt;
    }

    [RelayCommand]
    private async Task ConfirmAllBatchReceiptsAsync(BatchStatRowViewModel? batch)
    {
        if (batch == null) return;

        // The loop iterates over a snapshot, so saves that change PendingReceipts do not disturb
        // it.
        var receipts = batch.PendingReceipts.ToList();
        if (receipts.Count == 0) return;

        IsBusy = true;
        try
        {
            int confirmedCount = 0;
            foreach (var receipt in receipts)
            {
                // For each receipt the voucher context is loaded, then it becomes the selection
                // only for the save, and the earlier selection is restored in finally. Receipts
                // that load with no data-entry rows are skipped and not counted.
                var originalSelected = SelectedReceipt;
                try
                {
                    await LoadVoucherContextAsync(receipt, CancellationToken.None);
                    if (DataEntryRows.Count == 0)
                    {
                        continue;
                    }

                    SelectedReceipt = receipt;
                    await SaveCurrentEntryAsync();
                    confirmedCount++;
                }
                catch (Exception ex)
                {
                    // An error on one receipt is reported and the loop continues; the final
                    // summary message then replaces it.
                    StatusMessage = $"一括確定中にエラーが発生しました ({receipt.OriginalFileName}): {ex.Message}";
                }
                finally
                {
                    SelectedReceipt = originalSelected;
                }
            }

            StatusMessage = $"「{batch.Batch.ClientName}」の未処理証憑 {confirmedCount} 件を一括確定しました。";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Zoom moves in 0.25 steps clamped to 0.25 through 5.0, e.g. 4.9 becomes 5.0 rather than
        // 5.15.
        CurrentImageZoom = Math.Min(5.0, CurrentImageZoom + 0.25);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        CurrentImageZoom = Math.Max(0.25, CurrentImageZoom - 0.25);
    }

    [RelayCommand]
    private void ResetImageView()
    {
        CurrentImageZoom = 1.0;
        CurrentImageRotation = 0.0;
    }

    [RelayCommand]
    private void RotateImage()
    {
        // Rotation cycles through 0, 90, 180, 270 and back to 0, because 270 + 90 = 360 wraps to
        // 0.
        CurrentImageRotation = (CurrentImageRotation + 90.0) % 360.0;
    }

    [RelayCommand]
    private void SelectAnnotationTool(string? tool)
    {
        // Null or unrecognised tool names switch annotation off.
        CurrentAnnotationTool = tool switch
        {
            "Pen" => AnnotationToolType.Pen,
            "Eraser" => AnnotationToolType.Eraser,
            _ => AnnotationToolType.None
        };
        StatusMessage = CurrentAnnotationTool == AnnotationToolType.None
            ? "書き込みダイアログモードをオフにしました。"
            : $"{tool} ツールを選択しました。";
    }

    [RelayCommand]
    private void SelectAnnotationColor(string? colorStr)
    {
        // Null or unknown colour names fall back to the same value as "Amber", while the status
        // message still shows the name passed in.
        CurrentAnnotationColor = colorStr switch
        {
            "Amber" => "#FFF9C4",
            "Blue" => "#BBDEFB",
            "Red" => "#FFCDD2",
            "Green" => "#C8E6C9",
            _ => "#FFF9C4"
        };
        StatusMessage = $"注釈色を {colorStr} に変更しました。";
    }

    [RelayCommand]
    private void ApplyQuickNotePreset(string? preset)
    {
        if (string.IsNullOrWhiteSpace(preset))
        {
            return;
        }

        // A newline is added only when the notes are non-blank and do not already end in one, so
        // "abc" with preset "X" becomes "abc", a newline and "[X] ", and empty notes become "[X]
        // ".
        var separator = HearingNotes.EndsWith("\r\n") || HearingNotes.EndsWith("\n") || string.IsNullOrWhiteSpace(HearingNotes)
            ? string.Empty
            : Environment.NewLine;
        HearingNotes = $"{HearingNotes}{separator}[{preset}] ";
        StatusMessage = $"ヒアリング要約欄にプリセット「{preset}」を挿入しました。";
    }

    [RelayCommand]
    private void UndoAnnotation()
    {
        if (SelectedReceipt is null) return;

        // To undo, we get current lines, remove last path, and save it back
        var path = _annotationPaths.LastOrDefault();
        if (path == null)
        {
            StatusMessage = "取り消す注釈がありません。";
            return;
        }

        // Only the most recent path is removed, after which LoadAnnotationImage rebuilds the
        // image.
        _annotationPaths.RemoveAt(_annotationPaths.Count - 1);
        LoadAnnotationImage(); // Redraw
        StatusMessage = "直前の注釈を取り消しました。";
    }

    [RelayCommand]
    private void ClearAnnotations()
    {
        if (SelectedReceipt is null) return;

        _annotationPaths.Clear();
        // Clearing drops the overlay image directly instead of rebuilding it as undo does.
        AnnotationImageSource = null;
        StatusMessage = "画像上の注釈をすべて消去しました。";
    }

    [RelayCommand]
    private async Task ExportBatchYayoiAsync(BatchStatRowViewModel? batchRow)
    {
        if (batchRow == null) return;

        IsBusy = true;
        StatusMessage = $"「{batchRow.Batch.ClientName}」の弥生形式CSV作成を実行しています...";
        try
        {
            var sourceLines = await _journalizationService.GetJournalLinesByBatchIdAsync(batchRow.Batch.Id, CancellationToken.None);
            var exportLines = await ResolveBatchExportLinesAsync(batchRow.Batch, sourceLines, CancellationToken.None);

            var generatedAiRows = new List<JournalLine>();
            // Each pending receipt of the batch is paired with its export lines, so a receipt that
            // has no lines gets an AI-inferred row.
            foreach (var (receipt, lines) in batchRow.PendingReceipts.Select(r => (r, exportLines.Where(l => l.ReceiptId == r.Id).ToList())))
            {
                if (lines.Count == 0)
                {
                    // Inference may return null, in which case the receipt is left out of the
                    // export; inferred rows carry the receipt's current status.
                    var inferred = await _ruleEngine.InferJournalLineAsync(receipt, CancellationToken.None);
                    if (inferred != null)
                    {
                        inferred.ReceiptStatus = receipt.Status;
                        generatedAiRows.Add(inferred);
                    }
                }
            }
            if (generatedAiRows.Count > 0)
            {
                exportLines.AddRange(generatedAiRows);
            }

            var fiscalYear = ParseFiscalYear();
            // The first export uses the default import style; the conversion handler re-exports
            // the same lines and fiscal year with the chosen style.
            var filePath = await _yayoiExportService.ExportYayoiCsvAsync(exportLines, fiscalYear, _applicationPathsProvider.ExportsDirectory, CancellationToken.None);
            
            var dialog = new AiAccounting.App.Views.CsvPreviewDialog(filePath);
            var desktop = Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;
            // The dialog is owned by the active window, falling back to the main window.
            var mainWindow = desktop?.Windows.FirstOrDefault(w => w.IsActive) ?? desktop?.MainWindow;
            
            // The batch is marked "Completed" only when the user confirms the preview, not when
            // the file is written.
            dialog.CsvReviewConfirmed += (s, e) =>
            {
                batchRow.Batch.Status = "Completed";
                UpdateBatchDisplayMetrics();
                StatusMessage = $"「{batchRow.Batch.ClientName}」の弥生CSVを作成しました: {filePath}";
            };
            
            // Conversion errors are caught here because this async handler runs after the
            // command's own try block has been left or while the dialog is open, outside its
            // catch.
            dialog.ConversionRequested += async (s, e) =>
            {
                if (s is AiAccounting.App.Views.CsvPreviewDialog d)
                {
                    try
                    {
                        d.OutputSummary = $"作成済みファイル: {filePath}{Environment.NewLine}選択方式: {YayoiCsvConverter.GetImportStyleDisplay(e.ImportStyleFormat)}";
                        var converted = await _yayoiExportService.ExportYayoiCsvAsync(exportLines, fiscalYear, _applicationPathsProvider.ExportsDirectory, CancellationToken.None, e.ImportStyleFormat);
                        d.LoadCsvFile(converted);
                    }
                    catch (Exception exInner)
                    {
                        MessageBox.Show($"方式指定形式での変換中にエラーが発生しました: {exInner.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            };

            // With an owner the dialog is awaited, so IsBusy stays true until it closes; without
            // one it is shown modelessly and IsBusy clears at once.
            if (mainWindow != null)
            {
                await dialog.ShowDialog(mainWindow);
            }
            else
            {
                dialog.Show();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"弥生CSV作成に失敗しました: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportReportAsync(string? reportType)
    {
        if (string.IsNullOrWhiteSpace(reportType))
        {
            StatusMessage = "レポート種別が指定されていません。";
            return;
        }

        IsBusy = true;
        StatusMessage = $"{reportType} の生成を開始しています...";
        // The previous report list is cleared before generation, so a failure leaves it empty.
        RecommendedReports.Clear();
        try
        {
            // The report is built from ReceiptRows and written under the archive directory; the
            // returned label becomes the only recommended report.
            var label = await _journalReportService.ExportAccountingReportAsync(ReceiptRows, _applicationPathsProvider.ArchiveDirectory, reportType);
            StatusMessage = $"{label} を生成しました。";
            RecommendedReports.Add(label);
            await Task.CompletedTask;
        }
        catch (Exception exception)
        {
            StatusMessage = $"{reportType} の生成に失敗しました: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenExportedFolder()
    {
        if (string.IsNullOrWhiteSpace(LastExportPath))
        {
            return;
        }

        // LastExportPath may name a folder or a file; for a file its parent folder is opened
        // through the shell.
        var folder = Directory.Exists(LastExportPath) ? LastExportPath : Path.GetDirectoryName(LastExportPath);
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
    }

    [RelayCommand]
    private void OpenExportedFile()
    {
        // Only an existing file is opened, with the shell's default application.
        if (!string.IsNullOrWhiteSpace(LastExportPath) && File.Exists(LastExportPath))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = LastExportPath,
                UseShellExecute = true
            });
        }
    }

    [RelayCommand]
    private void HandleStatusBarClick()
    {
        var path = MonitoredHotFolderPath;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            // A status message is shown instead of opening a folder when no monitored folder is
            // available.
            StatusMessage = "受領箱ファイルのパスが取得できません。";
            return;
        }

        // Only the monitored root's Processed and Error folders are considered, not those of
        // client subfolders.
        var processedPath = HotFolderMonitorService.GetProcessedFolderPath(path);
        var errorPath = HotFolderMonitorService.GetErrorFolderPath(path);

        // Processed opens when HasFilesInProcessedError is set and the folder exists; otherwise
        // Error opens if it exists, and otherwise the monitored folder itself.
        if (HasFilesInProcessedError && Directory.Exists(processedPath))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = processedPath,
                UseShellExecute = true
            });
        }
        else if (Directory.Exists(errorPath))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = errorPath,
                UseShellExecute = true
            });
        }
        else
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
    }
}
