/*
 * Manages a client's upload batches and the receipt browsing in the workspace. Stored batch
 * records for the active client are loaded, or one completed batch is seeded from existing
 * receipts when none exist. Each record is wrapped in a row view model whose confirmed and
 * needs-review counts are recomputed from current receipt statuses, and memo edits rewrite the
 * whole batch store while keeping other clients' records. Opening a batch narrows `Receipts` to
 * that batch's ids, selects the first receipt, starts an async preview load and refreshes the
 * position label and previous/next flags; clearing the filter restores every client receipt.
 * Previews come from cached attachment bytes decoded to a bitmap, or else from a receipt image
 * drawn from the receipt's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;
using Avalonia.Media.Imaging;
using Avalonia;
using Microsoft.Extensions.DependencyInjection;

namespace AiAccounting.App.ViewModels
{
    public partial class WorkspaceViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds `Batches` for one client from the batch store and picks the newest batch as the
        /// selection. `existingReceipts` is used both to seed a first batch and to refresh each
        /// batch's counts.
        /// </summary>
        private void LoadOrInitializeClientBatches(Guid clientId, List<Receipt> existingReceipts)
        {
            Batches.Clear();
            var all = UploadBatchStore.LoadAll();
            // Sorting newest first is what lets the `FirstOrDefault` selection below pick the most
            // recent batch.
            var clientBatches = all.Where(b => b.ClientId == clientId).OrderByDescending(b => b.CreatedAt).ToList();

            // Seeding happens only when the client has no stored batches but already has receipts.
            // A client with neither ends with an empty `Batches` and a null selection.
            if (clientBatches.Count == 0 && existingReceipts.Count > 0)
            {
                // SEED: Group all existing receipts into a single historical baseline
                int sumPrompt = 0;
                int sumCompletion = 0;
                int sumThinking = 0;

                foreach (var r in existingReceipts)
                {
                    // Token usage is summed over every receipt so the seeded batch carries the
                    // historical totals. For example, receipts using (100,20,0) and (50,10,5) give
                    // 150/30/5.
                    var (prompt, completion, thinking) = ExtractReceiptTokenUsage(r);
                    sumPrompt += prompt;
                    sumCompletion += completion;
                    sumThinking += thinking;
                }

                // Every existing receipt is treated as completed. Any status other than
                // `Confirmed` counts toward `NeedsReviewCount`, so the two counts always add up to
                // `TotalFiles`.
                var historicalBatch = new UploadBatchRecord
                {
                    ClientId = clientId,
                    BatchNo = $"B-{DateTime.Now:yyyyMMdd}-001",
                    CreatedAt = DateTime.Now,
                    Memo = "初期取込・既存証憑バッチ",
                    Status = "COMPLETED",
                    TotalFiles = existingReceipts.Count,
                    ProcessingCount = 0,
                    CompletedCount = existingReceipts.Count,
                    NeedsReviewCount = existingReceipts.Count(r => r.Status != ReceiptStatus.Confirmed),
                    ConfirmedCount = existingReceipts.Count(r => r.Status == ReceiptStatus.Confirmed),
                    FailedCount = 0,
                    PromptTokens = sumPrompt,
                    CompletionTokens = sumCompletion,
                    ThinkingTokens = sumThinking,
                    ReceiptIds = existingReceipts.Select(r => r.Id).ToList()
                };
                // The seed goes into both lists: `clientBatches` feeds the rows built below, and
                // `all` is saved whole so batches of other clients stay in the store.
                clientBatches.Add(historicalBatch);
                all.Add(historicalBatch);
                UploadBatchStore.SaveAll(all);
            }

            foreach (var b in clientBatches)
            {
                var rowVm = BatchStatRowViewModel.FromRecord(b);
                // Counts stored in the record may be stale, so they are refreshed from current
                // receipt statuses before the row is shown.
                SyncBatchCountsWithReceipts(rowVm, existingReceipts);
                AttachBatchEvents(rowVm);
                Batches.Add(rowVm);
            }

            SelectedBatchRow = Batches.FirstOrDefault();
            RecalculateDashboardTotals();
        }

        /// <summary>
        /// Re-derives counts for every row from `_allClientReceipts`, the full receipt pool of the
        /// client rather than the possibly filtered `Receipts`.
        /// </summary>
        private void SyncAllBatchesWithReceipts()
        {
            foreach (var batch in Batches)
            {
                SyncBatchCountsWithReceipts(batch, _allClientReceipts);
            }
        }

        /// <summary>
        /// Recomputes a row's confirmed and needs-review counts from the receipts whose ids it
        /// lists. Ids with no matching receipt are not counted, so the two counts can add up to
        /// less than `TotalFiles`.
        /// </summary>
        private static void SyncBatchCountsWithReceipts(BatchStatRowViewModel batchRow, List<Receipt> receipts)
        {
            if (batchRow.ReceiptIds.Count == 0)
            {
                return; // Legacy records without receipt ids keep their stored counts
            }

            var idSet = batchRow.ReceiptIds.ToHashSet();
            var batchReceipts = receipts.Where(r => idSet.Contains(r.Id)).ToList();

            // When none of the batch's ids match a loaded receipt, the stored counts and status
            // are left as they are instead of being zeroed.
            if (batchReceipts.Count == 0)
            {
                return;
            }

            // Example: ids {A,B,C}, where A is Confirmed, B is AiProcessed and C is not loaded.
            // This gives ConfirmedCount 1 and NeedsReviewCount 1, and the status becomes
            // NEEDS_REVIEW if nothing is processing.
            batchRow.ConfirmedCount = batchReceipts.Count(r => r.Status == ReceiptStatus.Confirmed);
            batchRow.NeedsReviewCount = batchReceipts.Count(r => r.Status != ReceiptStatus.Confirmed);

            // If the batch is not currently processing, derive its status from the counts
            if (batchRow.ProcessingCount == 0 && batchRow.StatusCode != "FAILED")
            {
                // A batch that is still processing or has FAILED keeps its status code. Only idle
                // batches are switched between NEEDS_REVIEW and COMPLETED.
                batchRow.StatusCode = batchRow.NeedsReviewCount > 0 ? "NEEDS_REVIEW" : "COMPLETED";
            }

            batchRow.RecalculateDerived();
        }

        private void AttachBatchEvents(BatchStatRowViewModel rowVm)
        {
            // Saving one row's memo persists all rows of the active client, not just the edited
            // one.
            rowVm.MemoSaved += (updated) =>
            {
                PersistClientBatches();
                StatusMessage = $"✓ 已保存批次 [{updated.BatchNo}] 的备注: {(string.IsNullOrWhiteSpace(updated.Memo) ? "(空)" : updated.Memo)}";
            };
        }

        /// <summary>
        /// Replaces the active client's records in the store with the current rows. The records of
        /// all other clients are reloaded and written back unchanged. Does nothing when no client
        /// is active.
        /// </summary>
        private void PersistClientBatches()
        {
            if (_activeClient == null)
            {
                return;
            }

            var allStore = UploadBatchStore.LoadAll();
            var otherClients = allStore.Where(b => b.ClientId != _activeClient.Id).ToList();
            var currentRecords = Batches.Select(b => b.ToRecord()).ToList();

            otherClients.AddRange(currentRecords);
            UploadBatchStore.SaveAll(otherClients);
            RecalculateDashboardTotals();
        }

        /// <summary>
        /// Dashboard totals cover only the rows in `Batches`, which is the active client's batches,
        /// so they must be recomputed after any row is added, removed or changed.
        /// </summary>
        public void RecalculateDashboardTotals()
        {
            DashboardTotalBatches = Batches.Count;
            DashboardTotalFiles = Batches.Sum(b => b.TotalFiles);
            DashboardProcessingFiles = Batches.Sum(b => b.ProcessingCount);
            DashboardNeedsReviewFiles = Batches.Sum(b => b.NeedsReviewCount);
            DashboardConfirmedFiles = Batches.Sum(b => b.ConfirmedCount);
            DashboardFailedFiles = Batches.Sum(b => b.FailedCount);
            DashboardPromptTokens = Batches.Sum(b => b.PromptTokens);
            DashboardCompletionTokens = Batches.Sum(b => b.CompletionTokens);
            DashboardThinkingTokens = Batches.Sum(b => b.ThinkingTokens);
            DashboardTotalTokens = Batches.Sum(b => b.TotalTokens);
        }

        [RelayCommand]
        public void OpenBatchInWorkspace(BatchStatRowViewModel? batch)
        {
            // A null argument, as from a toolbar button without a parameter, falls back to the
            // selected batch row.
            var targetBatch = batch ?? SelectedBatchRow;
            if (targetBatch == null)
            {
                return;
            }

            if (targetBatch.ReceiptIds.Count > 0)
            {
                var idSet = targetBatch.ReceiptIds.ToHashSet();
                var filtered = _allClientReceipts.Where(r => idSet.Contains(r.Id)).ToList();
                
                // If none of the batch's ids match a loaded receipt, `Receipts` and the filter
                // state stay unchanged, but the view still navigates below.
                if (filtered.Count > 0)
                {
                    Receipts.Clear();
                    foreach (var r in filtered)
                    {
                        Receipts.Add(r);
                    }
                    SelectedReceipt = null; // reset so the new selection always raises a change
                    SelectedReceipt = Receipts.FirstOrDefault();
                    // Fire-and-forget: the preview loads in the background, and the load itself
                    // drops its result if the selection moves on meanwhile.
                    _ = EnsureReceiptPreviewLoadedAsync(SelectedReceipt);
                    IsFilteredByBatch = true;
                    ActiveBatchFilterBanner = $"バッチ絞込中: {targetBatch.BatchNo} ({Receipts.Count} 件)";
                    // Runs after the new selection is set, so the position label reflects the
                    // first receipt of the filtered list.
                    UpdateReceiptNavigationState();
                }
            }
            else
            {
                // Legacy fallback: keep the current client receipt pool and select the first one
                if (Receipts.Count > 0)
                {
                    // Keeps an existing selection and only fills it when nothing is selected.
                    SelectedReceipt ??= Receipts.FirstOrDefault();
                    _ = EnsureReceiptPreviewLoadedAsync(SelectedReceipt);
                }
            }

            // Navigation and the status message happen in every case, including the legacy branch
            // and a batch whose receipts were not found.
            RequestNavigateToWorkspace?.Invoke();
            StatusMessage = $"已打开批次 [{targetBatch.BatchNo}] ({targetBatch.Memo})，共 {Receipts.Count} 张凭证，可使用「◀ 前へ / 次へ ▶」逐张核对。";
        }

        [RelayCommand]
        public void ClearBatchFilter()
        {
            // Rebuilds `Receipts` from the full client pool in its original order, undoing any
            // batch filter.
            Receipts.Clear();
            foreach (var r in _allClientReceipts)
            {
                Receipts.Add(r);
            }
            IsFilteredByBatch = false;
            ActiveBatchFilterBanner = "全バッチ表示中";
            SelectedReceipt = null;
            SelectedReceipt = Receipts.FirstOrDefault();
            _ = EnsureReceiptPreviewLoadedAsync(SelectedReceipt);
            UpdateReceiptNavigationState();
            StatusMessage = $"已解除批次筛选，当前显示全部 {Receipts.Count} 张凭证。";
        }

        /// <summary>
        /// Loads the attachment bytes for a receipt through `_receiptPreviewCache`, then decodes
        /// them or falls back to a drawn image. A null receipt clears the preview.
        /// </summary>
        private async Task EnsureReceiptPreviewLoadedAsync(Receipt? receipt)
        {
            if (receipt == null)
            {
                PreviewBitmap = null;
                HasPreviewImage = false;
                return;
            }

            // A missing or empty cache entry triggers a reload. An empty or null load result is
            // not cached, so it is retried the next time this receipt is shown.
            if (!_receiptPreviewCache.TryGetValue(receipt.Id, out var bytes) || bytes.Length == 0)
            {
                bytes = await _processingService.LoadReceiptAttachmentBytesAsync(receipt);
                if (bytes != null && bytes.Length > 0)
                {
                    _receiptPreviewCache[receipt.Id] = bytes;
                }
            }

            // Verify selected receipt hasn't changed while loading
            if (SelectedReceipt != null && SelectedReceipt.Id != receipt.Id)
            {
                // Another receipt was selected during the await, so this stale result must not
                // overwrite that receipt's preview.
                return;
            }

            // `bytes` may still be null or empty here; `TryDecodePreviewBitmap` then draws a
            // receipt image from the receipt fields instead.
            TryDecodePreviewBitmap(bytes, receipt);
        }

        /// <summary>
        /// Derives the position label, status badge, file label and previous/next availability from
        /// the selected receipt's index in `Receipts`.
        /// </summary>
        private void UpdateReceiptNavigationState()
        {
            int total = Receipts.Count;
            if (total == 0 || SelectedReceipt == null)
            {
                ReceiptPositionLabel = "0 / 0 件";
                CurrentReceiptFileNameLabel = "証憑なし";
                CanGoPreviousReceipt = false;
                CanGoNextReceipt = false;
                return;
            }

            int idx = Receipts.IndexOf(SelectedReceipt);
            // A selection not found in the current list, for example after a filter change, is
            // shown as position 1.
            if (idx < 0) idx = 0;

            // Example: 3 receipts with the third selected gives "3 / 3 件", previous enabled and
            // next disabled.
            ReceiptPositionLabel = $"{idx + 1} / {total} 件";

            // Statuses not listed explicitly all show the needs-confirmation badge.
            CurrentReceiptStatusBadge = SelectedReceipt.Status switch
            {
                ReceiptStatus.Confirmed => "✓ 確認済",
                ReceiptStatus.AiProcessed => "🤖 AI確認済",
                ReceiptStatus.Excluded => "🚫 対象外",
                ReceiptStatus.ReadFailed => "✗ 読取失敗",
                ReceiptStatus.ExportedLocked => "🔒 出力済ロック",
                _ => "⚠\uFE0F 要確認"
            };
            IsCurrentReceiptExportedLocked = SelectedReceipt.Status == ReceiptStatus.ExportedLocked;

            // The badge is built first because both label variants embed it. The file name is left
            // out when it is blank.
            CurrentReceiptFileNameLabel = string.IsNullOrWhiteSpace(SelectedReceipt.OriginalFileName)
                ? $"[{CurrentReceiptStatusBadge}] {SelectedReceipt.VendorName}"
                : $"[{CurrentReceiptStatusBadge}] {SelectedReceipt.OriginalFileName} ({SelectedReceipt.VendorName})";

            CanGoPreviousReceipt = idx > 0;
            CanGoNextReceipt = idx < total - 1;
        }

        [RelayCommand]
        public void PreviousReceipt()
        {
            // At the first receipt, or when the selection is not in the list (index -1), the
            // selection stays unchanged.
            if (Receipts.Count == 0 || SelectedReceipt == null) return;
            int idx = Receipts.IndexOf(SelectedReceipt);
            if (idx > 0)
            {
                SelectedReceipt = Receipts[idx - 1];
            }
        }

        [RelayCommand]
        public void NextReceipt()
        {
            if (Receipts.Count == 0 || SelectedReceipt == null) return;
            int idx = Receipts.IndexOf(SelectedReceipt);
            // The `idx >= 0` check stops a selection missing from the list from jumping to the
            // second item.
            if (idx >= 0 && idx < Receipts.Count - 1)
            {
                SelectedReceipt = Receipts[idx + 1];
            }
        }

        [RelayCommand]
        public void FirstReceipt()
        {
            if (Receipts.Count > 0)
            {
                SelectedReceipt = Receipts[0];
            }
        }

        [RelayCommand]
        public void LastReceipt()
        {
            if (Receipts.Count > 0)
            {
                SelectedReceipt = Receipts[Receipts.Count - 1];
            }
        }

        /// <summary>
        /// Tries three outcomes in order: decode `rawBytes` as an image, draw a receipt image, or
        /// clear the preview. `AnnotationsChanged` is raised for each of them so overlays can
        /// refresh.
        /// </summary>
        private void TryDecodePreviewBitmap(byte[]? rawBytes, Receipt? fallbackReceipt = null)
        {
            if (rawBytes != null && rawBytes.Length > 0)
            {
                try
                {
                    using var ms = new MemoryStream(rawBytes);
                    PreviewBitmap = new Bitmap(ms);
                    // Reported dimensions have a floor of 100 pixels, so a tiny image still yields
                    // a usable layout size.
                    ImagePixelWidth = Math.Max(100, PreviewBitmap.PixelSize.Width);
                    ImagePixelHeight = Math.Max(100, PreviewBitmap.PixelSize.Height);
                    HasPreviewImage = true;
                    AnnotationsChanged?.Invoke();
                    return;
                }
                catch
                {
                    // continue to fallback
                }
            }

            // The explicit receipt takes precedence over the current selection, since the
            // selection may differ while a load is finishing.
            var receiptToRender = fallbackReceipt ?? SelectedReceipt;
            if (receiptToRender != null)
            {
                try
                {
                    PreviewBitmap = CreateRenderedReceiptBitmap(receiptToRender);
                    if (PreviewBitmap != null)
                    {
                        ImagePixelWidth = Math.Max(100, PreviewBitmap.PixelSize.Width);
                        ImagePixelHeight = Math.Max(100, PreviewBitmap.PixelSize.Height);
                    }
                    HasPreviewImage = PreviewBitmap != null;
                    AnnotationsChanged?.Invoke();
                    return;
                }
                catch
                {
                    // ignore
                }
            }

            PreviewBitmap = null;
            HasPreviewImage = false;
            AnnotationsChanged?.Invoke();
        }

        /// <summary>
        /// Draws a fixed 760x980 receipt-style image at 96 DPI from the receipt's fields. `currY`
        /// moves down a fixed amount after each row.
        /// </summary>
        private static Bitmap? CreateRenderedReceiptBitmap(Receipt receipt)
        {
            var pixelSize = new PixelSize(760, 980);
            var target = new RenderTargetBitmap(pixelSize, new Vector(96, 96));
            using (var ctx = target.CreateDrawingContext())
            {
                var whiteBrush = new SolidColorBrush(Color.Parse("#FFFFFF"));
                var creamBrush = new SolidColorBrush(Color.Parse("#F8FAFC"));
                var borderPen = new Pen(new SolidColorBrush(Color.Parse("#CBD5E1")), 2);
                var dividerPen = new Pen(new SolidColorBrush(Color.Parse("#E2E8F0")), 1.5);
                var darkTextBrush = new SolidColorBrush(Color.Parse("#0F172A"));
                var grayTextBrush = new SolidColorBrush(Color.Parse("#475569"));
                var blueTextBrush = new SolidColorBrush(Color.Parse("#0284C7"));
                var greenTextBrush = new SolidColorBrush(Color.Parse("#059669"));

                var boldTypeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold);
                var regularTypeface = new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Normal);

                // 背景
                ctx.FillRectangle(whiteBrush, new Rect(0, 0, 760, 980));
                ctx.DrawRectangle(borderPen, new Rect(16, 16, 728, 948));

                // 上部: 見出し
                ctx.FillRectangle(creamBrush, new Rect(18, 18, 724, 96));
                DrawText(ctx, "領 収 書 / 証 憑 プレビュー", boldTypeface, 26, darkTextBrush, 48, 42);
                
                string fileText = string.IsNullOrWhiteSpace(receipt.OriginalFileName) ? "デジタル証憑" : receipt.OriginalFileName;
                DrawText(ctx, $"ファイル: {fileText}", regularTypeface, 14, grayTextBrush, 48, 82);

                // From here, vertical positions are relative to `currY`, so inserting a row shifts
                // every later row down.
                double currY = 144;
                // 取引先
                DrawText(ctx, string.IsNullOrWhiteSpace(receipt.VendorName) ? "取引先未設定" : receipt.VendorName, boldTypeface, 24, darkTextBrush, 48, currY);
                currY += 42;
                
                // 日付・登録番号
                DrawText(ctx, $"取引日付: {receipt.TransactionDate:yyyy年MM月dd日}", regularTypeface, 17, grayTextBrush, 48, currY);
                currY += 32;
                string invText = string.IsNullOrWhiteSpace(receipt.InvoiceNumber) ? "なし (非適格/経過措置)" : $"{receipt.InvoiceNumber} (適格請求書)";
                DrawText(ctx, $"登録番号: {invText}", boldTypeface, 16, blueTextBrush, 48, currY);
                currY += 42;

                // 罫線
                ctx.DrawLine(dividerPen, new Point(48, currY), new Point(712, currY));
                currY += 28;

                // 合計金額
                ctx.FillRectangle(new SolidColorBrush(Color.Parse("#F0FDF4")), new Rect(48, currY, 664, 86));
                ctx.DrawRectangle(new Pen(new SolidColorBrush(Color.Parse("#BBF7D0")), 1.5), new Rect(48, currY, 664, 86));
                DrawText(ctx, "税込合計金額", boldTypeface, 18, grayTextBrush, 72, currY + 30);
                DrawText(ctx, $"¥{receipt.TotalAmount:N0}-", boldTypeface, 34, greenTextBrush, 320, currY + 20);
                currY += 114;

                // 摘要明細
                DrawText(ctx, "【摘要・明細内容】", boldTypeface, 17, darkTextBrush, 48, currY);
                currY += 34;

                if (receipt.Items != null && receipt.Items.Count > 0)
                {
                    // At most six line items are drawn; any more are left off the image.
                    foreach (var item in receipt.Items.Take(6))
                    {
                        // An item is labelled reduced 8% when flagged as reduced or when its rate
                        // is exactly 0.08; otherwise it is labelled standard 10%.
                        string rateText = item.IsReducedTaxRate || item.TaxRate == 0.08m ? "軽減8% ※" : "標準10%";
                        DrawText(ctx, $"・{item.Description} ({rateText})", regularTypeface, 16, darkTextBrush, 56, currY);
                        DrawText(ctx, $"¥{item.Amount:N0}", boldTypeface, 16, darkTextBrush, 570, currY);
                        currY += 32;
                    }
                }
                else
                {
                    // Without line items, a single line shows the summary, or the vendor name when
                    // the summary is blank, with the total amount.
                    DrawText(ctx, $"・{(string.IsNullOrWhiteSpace(receipt.Summary) ? receipt.VendorName : receipt.Summary)}", regularTypeface, 16, darkTextBrush, 56, currY);
                    DrawText(ctx, $"¥{receipt.TotalAmount:N0}", boldTypeface, 16, darkTextBrush, 570, currY);
                    currY += 32;
                }

                currY += 20;
                ctx.DrawLine(dividerPen, new Point(48, currY), new Point(712, currY));
                currY += 26;

                // 税区分
                DrawText(ctx, "【消費税内訳】", boldTypeface, 16, grayTextBrush, 48, currY);
                currY += 30;
                DrawText(ctx, $"10%対象 (税抜 ¥{receipt.Tax10BaseAmount:N0})   消費税: ¥{receipt.Tax10TaxAmount:N0}", regularTypeface, 15, grayTextBrush, 56, currY);
                currY += 26;
                DrawText(ctx, $"8%対象 (税抜 ¥{receipt.Tax8BaseAmount:N0})    消費税: ¥{receipt.Tax8TaxAmount:N0}", regularTypeface, 15, grayTextBrush, 56, currY);
            }
            // The bitmap is returned only after the `using` block has disposed the drawing
            // context.
            return target;
        }

        /// <summary>
        /// Draws a single left-to-right line of text whose top-left corner is at (x, y), formatted
        /// with the current culture.
        /// </summary>
        private static void DrawText(DrawingContext ctx, string text, Typeface typeface, double size, IBrush brush, double x, double y)
        {
            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                size,
                brush);
            ctx.DrawText(formattedText, new Point(x, y));
        }

        /// <summary>
        /// Copies receipt and journal entry values into the editor fields and turns off every
        /// field's edit mode. `_isSyncingReceiptFields` stays set while the fields are assigned,
        /// and the `finally` block clears it even if an assignment throws.
        /// </summary>
        private void SyncEditorFieldsFromReceiptAndEntry(Receipt? receipt, JournalEntry? entry)
        {
            _isSyncingReceiptFields = true;
            try
            {
                IsEditingTransactionDate = false;
                IsEditingVendorName = false;
                IsEditingInvoiceNumber = false;
                IsEditingSummaryField = false;

                // With no receipt, the editor shows today's date, empty text, an unchecked badge
                // and an empty reasoning list.
                if (receipt == null)
                {
                    EditingTransactionDateText = DateTime.Today.ToString("yyyy-MM-dd");
                    EditingVendorName = string.Empty;
                    EditingInvoiceNumber = string.Empty;
                    EditingIsQualifiedInvoice = false;
                    NtaVerificationBadge = "未照合";
                    EditingSummary = string.Empty;
                    SummaryHalfWidthBadge = "半角 0 / 64";
                    EditingRevisionReason = string.Empty;
                    IsCurrentReceiptExportedLocked = false;
                    ThoughtSteps.Clear();
                    ThoughtChainSummaryBadge = "🤖 AI推論過程 (0 steps)";
                    return;
                }

                // Journal entry values take precedence: date and qualified flag whenever an entry
                // exists, invoice number and summary only when the entry's value is not blank. The
                // vendor name always comes from the receipt.
                var transactionDate = entry?.Date ?? receipt.TransactionDate;
                EditingTransactionDateText = transactionDate.ToString("yyyy-MM-dd");
                EditingVendorName = receipt.VendorName;
                EditingInvoiceNumber = !string.IsNullOrWhiteSpace(entry?.InvoiceNumber) ? entry.InvoiceNumber : receipt.InvoiceNumber;
                EditingIsQualifiedInvoice = entry?.IsQualifiedInvoice ?? receipt.IsQualifiedInvoice;
                // The badge uses the resolved invoice number and qualified flag, so it must be
                // computed after those two assignments.
                NtaVerificationBadge = FormatNtaBadgeTwoLines(receipt.NtaVerificationStatus, EditingInvoiceNumber, EditingIsQualifiedInvoice);
                EditingSummary = !string.IsNullOrWhiteSpace(entry?.Summary) ? entry.Summary : receipt.Summary;
                UpdateSummaryHalfWidthBadge(EditingSummary);
                EditingRevisionReason = receipt.RevisionReason ?? string.Empty;
                IsCurrentReceiptExportedLocked = receipt.Status == ReceiptStatus.ExportedLocked;

                // The AI reasoning steps always come from the receipt, not from the journal entry.
                LoadThoughtChainSteps(receipt);
            }
            finally
            {
                _isSyncingReceiptFields = false;
            }
        }
    }
}
