using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Exports;
using AiAccounting.Data.Repositories;
using AiAccounting.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace AiAccounting.App.ViewModels
{
    public partial class WorkspaceViewModel
    {
        /// <summary>
        /// Responds to <see cref="ZoomLevel"/> changing and updates the computed <see cref="ZoomPercentBadge"/> display.
        /// </summary>
        partial void OnZoomLevelChanged(double value)
        {
            // For example, 1.25 becomes "125%". Math.Round uses banker's rounding, so 0.125 shows
            // "12%".
            ZoomPercentBadge = $"{Math.Round(value * 100):F0}%";
        }

        /// <summary>Raises <see cref="AnnotationsChanged"/> whenever <see cref="ShowAnnotations"/> flips so the canvas shows/hides immediately.</summary>
        partial void OnShowAnnotationsChanged(bool value)
        {
            AnnotationsChanged?.Invoke();
        }

        /// <summary>
        /// Responds to <see cref="SelectedReceipt"/> changing: resets the preview pan, then clears preview state (deselect) or loads the
        /// new receipt's annotations and preview bitmap, and finally aligns <see cref="SelectedEntry"/> with the receipt's journal entry.
        /// </summary>
        partial void OnSelectedReceiptChanged(Receipt? value)
        {
            // The pan is reset before the deselect branch so that a new receipt, or an empty
            // preview, always starts centred.
            PanOffsetX = 0;
            PanOffsetY = 0;

            if (value is null)
            {
                PreviewBitmap = null;
                HasPreviewImage = false;
                CurrentAnnotations.Clear();
                UpdateAnnotationBadge();
                AnnotationsChanged?.Invoke();
                UpdateReceiptNavigationState();
                return;
            }

            LoadAnnotationsForReceipt(value.Id);
            // The method's name points to async work, but its result is not awaited, so the
            // preview may finish loading after this handler returns.
            EnsureReceiptPreviewLoadedAsync(value);

            // 联动选中凭证
            var entry = JournalEntries.FirstOrDefault(e => e.ReceiptId == value.Id)
                        ?? _allClientEntries.FirstOrDefault(e => e.ReceiptId == value.Id);
            // SelectedEntry is assigned only when it changes. Assigning it runs
            // OnSelectedEntryChanged, which already syncs the editor fields from SelectedReceipt;
            // the sync below covers the case where the entry stays the same.
            if (SelectedEntry?.Id != entry?.Id)
            {
                SelectedEntry = entry;
            }
            // If no entry matches, no entry stays selected, so edits cannot reach another
            // receipt's entry.
            SyncEditorFieldsFromReceiptAndEntry(value, SelectedEntry);
            UpdateReceiptNavigationState();
        }

        /// <summary>
        /// Responds to <see cref="SelectedEntry"/> changing: repopulates <see cref="ActiveLines"/> from the entry's lines (ordered by
        /// line number), auto-selects the first line, recomputes the balance badge, and re-syncs the editor fields from the receipt.
        /// </summary>
        partial void OnSelectedEntryChanged(JournalEntry? value)
        {
            // ActiveLines is cleared even on deselect, but SelectedLine and the balance badge are
            // left as they were when the value is null.
            ActiveLines.Clear();
            if (value is null)
            {
                return;
            }

            foreach (var line in value.Lines.OrderBy(l => l.LineNumber))
                ActiveLines.Add(line);

            // 默认选中第一行以便对照高亮
            SelectedLine = ActiveLines.FirstOrDefault();
            RefreshBalanceBadge(value);
            if (SelectedReceipt is not null)
            {
                SyncEditorFieldsFromReceiptAndEntry(SelectedReceipt, value);
            }
        }

        /// <summary>
        /// Responds to <see cref="SelectedLine"/> changing: deserializes the receipt's stored bounding boxes, finds the box matching
        /// the line's highlight field (falling back to the first box), and sets the highlight plus its <see cref="HighlightedFieldBanner"/>.
        /// </summary>
        partial void OnSelectedLineChanged(JournalLine? value)
        {
            if (value is null) return;

            // 查找当前回单对应的框体坐标映射
            if (SelectedReceipt is not null && !string.IsNullOrWhiteSpace(SelectedReceipt.BoundingBoxesJson))
            {
                try
                {
                    // An empty JSON array leaves no box, and the highlight becomes null. Malformed
                    // JSON is swallowed by the catch, so the previous highlight and banner stay as
                    // they were.
                    var allBoxes = System.Text.Json.JsonSerializer.Deserialize<List<BoundingBoxRect>>(SelectedReceipt.BoundingBoxesJson) ?? new List<BoundingBoxRect>();
                    // Field names are matched case-insensitively. When no name matches, the first
                    // box is used so that some region is still highlighted.
                    var matchedBox = allBoxes.FirstOrDefault(b => string.Equals(b.FieldName, value.HighlightFieldKey, StringComparison.OrdinalIgnoreCase))
                                     ?? allBoxes.FirstOrDefault();
                    HighlightedBoundingBox = matchedBox;
                    // The banner changes only when a box is found; with no boxes it keeps showing
                    // the previous text.
                    if (matchedBox is not null)
                    {
                        HighlightedFieldBanner = $"原图坐标高亮 [{matchedBox.FieldName}] -> (X:{matchedBox.X:F0}, Y:{matchedBox.Y:F0}, W:{matchedBox.Width:F0}, H:{matchedBox.Height:F0})";
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Responds to any <see cref="StatusMessage"/> change: clears <see cref="HasExportedFileAction"/> when the new message no longer
        /// references the last exported file.
        /// </summary>
        partial void OnStatusMessageChanged(string value)
        {
            if (HasExportedFileAction)
            {
                // An export status message contains the exported path, which keeps the open-file
                // action. Any other message hides it, and it stays hidden even if a later message
                // mentions the path again.
                var refreshedByFreshExport = !string.IsNullOrWhiteSpace(LastExportedFilePath)
                    && value.Contains(LastExportedFilePath, StringComparison.Ordinal);
                if (!refreshedByFreshExport)
                {
                    HasExportedFileAction = false;
                }
            }
        }

        /// <summary>
        /// Responds to editing <see cref="EditingTransactionDateText"/>: when the text parses as a date, writes it back to both the
        /// selected receipt and the selected entry (skipped while a programmatic sync is in progress to avoid loopbacks).
        /// </summary>
        partial void OnEditingTransactionDateTextChanged(string value)
        {
            // While the editor fields are being filled from the receipt and entry, these handlers
            // must not write back, or loading a receipt would rewrite its own values and could
            // overwrite the entry with receipt data.
            if (_isSyncingReceiptFields)
            {
                return;
            }

            // Only a date that parses is written back; text that does not parse leaves the receipt
            // and entry unchanged, so a half-typed date never clears the stored value. Parsing
            // follows the current culture's date format.
            if (DateTime.TryParse(value?.Trim(), out var parsed))
            {
                if (SelectedReceipt is not null)
                {
                    SelectedReceipt.TransactionDate = parsed;
                }

                if (SelectedEntry is not null)
                {
                    SelectedEntry.Date = parsed;
                }
            }
        }

        /// <summary>
        /// Responds to editing <see cref="EditingVendorName"/> by trimming and storing the vendor name on the selected receipt, then
        /// refreshing the navigation state.
        /// </summary>
        partial void OnEditingVendorNameChanged(string value)
        {
            if (_isSyncingReceiptFields || SelectedReceipt is null)
            {
                return;
            }

            // Null input becomes an empty string, so VendorName is never set to null from here.
            SelectedReceipt.VendorName = value?.Trim() ?? string.Empty;
            UpdateReceiptNavigationState();
        }

        /// <summary>
        /// Responds to editing <see cref="EditingInvoiceNumber"/>: trims the value and writes it onto both the selected receipt and the
        /// selected entry (skipped while a programmatic sync is in progress to avoid loopbacks).
        /// </summary>
        partial void OnEditingInvoiceNumberChanged(string value)
        {
            if (_isSyncingReceiptFields)
            {
                return;
            }

            var normalized = value?.Trim() ?? string.Empty;
            if (SelectedReceipt is not null)
            {
                SelectedReceipt.InvoiceNumber = normalized;
            }

            if (SelectedEntry is not null)
            {
                SelectedEntry.InvoiceNumber = normalized;
            }
        }

        /// <summary>Responds to editing <see cref="EditingSummary"/> by live-updating the caption badge, then (unless syncing) truncating to the effective summary length and writing it onto the receipt, entry, and every journal line description that is empty or still holds the previous summary.</summary>
        partial void OnEditingSummaryChanged(string value)
        {
            UpdateSummaryHalfWidthBadge(value);

            if (_isSyncingReceiptFields)
            {
                return;
            }

            // The summary is cut by half-width length, not by character count, so full-width
            // characters count double. The badge above is updated before this guard so it also
            // tracks text loaded during a sync.
            var maxLength = ResolveEffectiveMaxSummaryLength();
            var normalized = AccountingExporter.TruncateHalfWidth(value ?? string.Empty, maxLength);
            if (SelectedReceipt is not null)
            {
                SelectedReceipt.Summary = normalized;
            }

            if (SelectedEntry is not null)
            {
                var previousSummary = SelectedEntry.Summary;
                SelectedEntry.Summary = normalized;
                // Only empty line descriptions, and lines still holding the previous summary, take
                // the summary; lines that have their own text keep it. A line filled from an
                // earlier keystroke therefore follows the later ones.
                foreach (var line in ActiveLines)
                {
                    if (string.IsNullOrWhiteSpace(line.Description) || line.Description == previousSummary)
                    {
                        line.Description = normalized;
                    }
                }
            }
        }

        /// <summary>
        /// Responds to editing <see cref="EditingRevisionReason"/>: trims the value and writes it onto the selected receipt's
        /// <c>RevisionReason</c> only (ignored while syncing or when no receipt is selected).
        /// </summary>
        partial void OnEditingRevisionReasonChanged(string value)
        {
            if (_isSyncingReceiptFields || SelectedReceipt is null)
            {
                return;
            }

            // The revision reason is written only to the receipt, never to the journal entry.
            SelectedReceipt.RevisionReason = value?.Trim() ?? string.Empty;
        }
    }
}
