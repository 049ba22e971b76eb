/*
 * Runs the receipt review panel. It fills the AI thought-chain list from a receipt's stored JSON
 * and narrows the client's receipts into the visible list. It also checks invoice registration
 * numbers through the processing service and edits the lines of the selected journal entry.
 * _allClientReceipts is the unfiltered source and Receipts is the filtered view; every line edit
 * adds to or removes from both SelectedEntry.Lines and ActiveLines, then calls
 * RefreshBalanceBadge. Saving a draft stores the entry, then the receipt, then resyncs batches and
 * appends an audit record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Exports;
using AiAccounting.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace AiAccounting.App.ViewModels
{
    public partial class WorkspaceViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds ThoughtSteps for one receipt. When the stored JSON is blank, "[]", unparsable
        /// or an empty list, two placeholder steps are built from the receipt's own fields, with
        /// all token counts at zero. It ends by setting the badge to the step count and the summed
        /// tokens.
        /// </summary>
        private void LoadThoughtChainSteps(Receipt receipt)
        {
            // Cleared first so steps from the previously shown receipt never mix with this one.
            ThoughtSteps.Clear();

            // The "[]" test only skips a pointless parse; an empty array would reach the same
            // fallback through the Count check below.
            if (!string.IsNullOrWhiteSpace(receipt.ThoughtChainJson) && receipt.ThoughtChainJson != "[]")
            {
                // Deserialize throws before any step is added, so malformed JSON leaves
                // ThoughtSteps empty and the placeholder steps are used.
                try
                {
                    var parsed = System.Text.Json.JsonSerializer.Deserialize<List<AiThoughtStepDto>>(receipt.ThoughtChainJson);
                    if (parsed != null && parsed.Count > 0)
                    {
                        foreach (var step in parsed)
                        {
                            ThoughtSteps.Add(step);
                        }
                    }
                }
                catch { }
            }

            // Any path that produced no steps ends here, so the panel always shows at least two
            // entries.
            if (ThoughtSteps.Count == 0)
            {
                ThoughtSteps.Add(new AiThoughtStepDto
                {
                    Step = 1,
                    PhaseTitle = "視覚OCR・構造化抽出",
                    ToolCalled = "extract_receipt_vlm",
                    Thought = $"証憑「{receipt.OriginalFileName}」の取引日・取引先・金額・登録番号を抽出します。",
                    Observation = $"取引先: {receipt.VendorName} / 日付: {receipt.TransactionDate:yyyy-MM-dd} / 金額: ¥{receipt.TotalAmount:N0}",
                    PromptTokens = 0,
                    CompletionTokens = 0,
                    ThinkingTokens = 0
                });
                ThoughtSteps.Add(new AiThoughtStepDto
                {
                    Step = 2,
                    PhaseTitle = "国税庁インボイス & 3階層ルール照合",
                    ToolCalled = "match_3tier_accounting_rules",
                    Thought = "インボイス登録番号の適格性と CLIENT > INDUSTRY > GLOBAL 仕訳ルールを照合します。",
                    Observation = $"適格判定: {(receipt.IsQualifiedInvoice ? "適格 (100%控除)" : "経過措置")} / 摘要: {receipt.Summary}",
                    PromptTokens = 0,
                    CompletionTokens = 0,
                    ThinkingTokens = 0
                });
            }

            // Sums each step's TotalTokens; for example, three parsed steps reporting 100, 250 and
            // 50 give a badge ending "3 steps · 400 tok".
            var totalTokens = ThoughtSteps.Sum(s => s.TotalTokens);
            ThoughtChainSummaryBadge = $"🤖 AI推論過程 ({ThoughtSteps.Count} steps · {totalTokens:N0} tok)";
        }

        /// <summary>
        /// A client's custom limit wins only when UseCustomPolicy is on and the value is positive,
        /// and it is used without the floor below. Otherwise the settings value is raised to at
        /// least 32: a setting of 20 yields 32, and 60 stays 60.
        /// </summary>
        private int ResolveEffectiveMaxSummaryLength()
        {
            if (_activeClient != null && _activeClient.UseCustomPolicy && _activeClient.CustomMaxSummaryLength > 0)
            {
                return _activeClient.CustomMaxSummaryLength;
            }
            // Settings are reloaded on every call, so each badge refresh reads the current saved
            // value.
            var settings = DesktopAppSystemSettings.LoadOrDefault();
            return Math.Max(32, settings.MaxSummaryLength);
        }

        /// <summary>
        /// Totals prompt, completion and thinking tokens across all stored steps. Blank JSON, a
        /// parse failure, a null result or an empty list all give (0, 0, 0).
        /// </summary>
        private static (int inputTokens, int outputTokens, int thinkingTokens) ExtractReceiptTokenUsage(Receipt receipt)
        {
            if (string.IsNullOrWhiteSpace(receipt.ThoughtChainJson)) return (0, 0, 0);
            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<List<AiThoughtStepDto>>(receipt.ThoughtChainJson);
                if (parsed != null && parsed.Count > 0)
                {
                    return (
                        parsed.Sum(s => s.PromptTokens),
                        parsed.Sum(s => s.CompletionTokens),
                        parsed.Sum(s => s.ThinkingTokens)
                    );
                }
            }
            catch { }
            return (0, 0, 0);
        }

        /// <summary>
        /// Units come from the exporter's half-width counter and are set against the current limit,
        /// e.g. "半角 40 / 64". Nothing is truncated here.
        /// </summary>
        private void UpdateSummaryHalfWidthBadge(string text)
        {
            var maxLen = ResolveEffectiveMaxSummaryLength();
            var halfUnits = AccountingExporter.CalculateHalfWidthUnits(text);
            SummaryHalfWidthBadge = $"半角 {halfUnits} / {maxLen}";
        }

        [RelayCommand]
        public void SetPdfHandlingMode(string mode)
        {
            // Only "SPLIT", in any letter case, selects split mode; every other value, null
            // included, falls back to COMBINE.
            PdfHandlingMode = string.Equals(mode, "SPLIT", StringComparison.OrdinalIgnoreCase) ? "SPLIT" : "COMBINE";
            PdfHandlingModeBadge = PdfHandlingMode == "SPLIT" 
                ? "✂️ ページ毎に分割 (SPLIT)" 
                : "📄 1つの取引として結合 (COMBINE)";
            StatusMessage = $"✓ 複数ページ PDF 処理方式を「{PdfHandlingModeBadge}」に設定しました。";
        }

        [RelayCommand]
        public void ToggleReceiptListDrawer()
        {
            IsReceiptListDrawerOpen = !IsReceiptListDrawerOpen;
        }
        [RelayCommand]
        public void ToggleThoughtChain()
        {
            IsThoughtChainOpen = !IsThoughtChainOpen;
        }


        [RelayCommand]
        public void SetReceiptStatusFilter(string statusFilter)
        {
            // Blank input means no status filter. Other input is upper-cased so it matches the
            // keys of the switch in ApplyReceiptSearchFilter; the whole filter then reruns at
            // once.
            ReceiptStatusFilter = string.IsNullOrWhiteSpace(statusFilter) ? "ALL" : statusFilter.ToUpperInvariant();
            ApplyReceiptSearchFilter();
        }

        /// <summary>
        /// Builds a deferred LINQ chain over all of the client's receipts. Each criterion is
        /// applied only when it is set or parses, and the chain is run once into a list at the end.
        /// </summary>
        [RelayCommand]
        public void ApplyReceiptSearchFilter()
        {
            IEnumerable<Receipt> filtered = _allClientReceipts;
            
            // The batch restriction applies only when batch filtering is on and the chosen batch
            // lists at least one id. An empty id list leaves the receipts unrestricted.
            if (IsFilteredByBatch && SelectedBatchRow != null)
            {
                if (SelectedBatchRow.ReceiptIds != null && SelectedBatchRow.ReceiptIds.Count > 0)
                {
                    var batchSet = SelectedBatchRow.ReceiptIds.ToHashSet();
                    filtered = filtered.Where(r => batchSet.Contains(r.Id));
                }
            }

            if (!string.IsNullOrWhiteSpace(ReceiptStatusFilter) && ReceiptStatusFilter != "ALL")
            {
                // Each key maps to one or more ReceiptStatus values: NEEDS_REVIEW covers UNSET and
                // NEEDS_RETRY, and CONFIRMED covers EXPORTED and ACCOUNTANT_APPROVED. An unknown
                // key leaves the set unchanged.
                filtered = ReceiptStatusFilter switch
                {
                    "NEEDS_REVIEW" => filtered.Where(r => r.Status == ReceiptStatus.UNSET || r.Status == ReceiptStatus.NEEDS_RETRY),
                    "SUGGESTED" => filtered.Where(r => r.Status == ReceiptStatus.SUGGESTED),
                    "AI_CONFIRMED" => filtered.Where(r => r.Status == ReceiptStatus.SUGGESTED),
                    "CONFIRMED" => filtered.Where(r => r.Status == ReceiptStatus.EXPORTED || r.Status == ReceiptStatus.ACCOUNTANT_APPROVED),
                    "EXCLUDED" => filtered.Where(r => r.Status == ReceiptStatus.DUPLICATE),
                    "OCR_FAILED" => filtered.Where(r => r.Status == ReceiptStatus.FAILED),
                    _ => filtered
                };
            }

            // Both date bounds are inclusive and compare only the date part. Text that is blank or
            // fails DateTime.TryParse (current culture) is ignored, not treated as an error.
            if (DateTime.TryParse(SearchDateFrom?.Trim(), out var dateFrom))
            {
                filtered = filtered.Where(r => r.TransactionDate.Date >= dateFrom.Date);
            }
            if (DateTime.TryParse(SearchDateTo?.Trim(), out var dateTo))
            {
                filtered = filtered.Where(r => r.TransactionDate.Date <= dateTo.Date);
            }

            // Amount bounds are inclusive: min 1000 and max 5000 keep totals of exactly 1000 and
            // 5000. If min is greater than max, no receipt matches.
            if (decimal.TryParse(SearchAmountMin?.Trim(), out var minAmt))
            {
                filtered = filtered.Where(r => r.TotalAmount >= minAmt);
            }
            if (decimal.TryParse(SearchAmountMax?.Trim(), out var maxAmt))
            {
                filtered = filtered.Where(r => r.TotalAmount <= maxAmt);
            }

            // The trimmed keyword is a case-insensitive substring test across vendor, summary,
            // file name and invoice number. A null field counts as no match, not as an error.
            if (!string.IsNullOrWhiteSpace(SearchVendorKeyword))
            {
                var kw = SearchVendorKeyword.Trim();
                filtered = filtered.Where(r => 
                    (r.VendorName?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (r.Summary?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (r.OriginalFileName?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (r.InvoiceNumber?.Contains(kw, StringComparison.OrdinalIgnoreCase) ?? false)
                );
            }

            // Materialized once so the visible list, the count badge and the first selection all
            // come from the same result.
            var filteredList = filtered.ToList();

            Receipts.Clear();
            foreach (var r in filteredList) Receipts.Add(r);

            ReceiptSearchSummaryBadge = $"絞込結果: {Receipts.Count} / {_allClientReceipts.Count} 件";
            // Selects the first hit, or null when nothing matches; navigation state is then
            // refreshed for the new list.
            SelectedReceipt = Receipts.FirstOrDefault();
            UpdateReceiptNavigationState();
            StatusMessage = $"✓ 電帳法3要件・ステータス絞込を適用しました: {Receipts.Count} 件ヒット";
        }

        /// <summary>
        /// Resets every text and status criterion but leaves the batch filter as it is. The status
        /// message is written after ApplyReceiptSearchFilter because that call sets its own
        /// message.
        /// </summary>
        [RelayCommand]
        public void ClearReceiptSearchFilter()
        {
            ReceiptStatusFilter = "ALL";
            SearchDateFrom = string.Empty;
            SearchDateTo = string.Empty;
            SearchAmountMin = string.Empty;
            SearchAmountMax = string.Empty;
            SearchVendorKeyword = string.Empty;
            ApplyReceiptSearchFilter();
            StatusMessage = $"✓ 検索・絞込条件をクリアしました（全 {Receipts.Count} 件表示）。";
        }

        [RelayCommand]
        public async Task VerifyNtaInvoiceAsync()
        {
            // The normalized number is written back to the edit field only when it is non-blank
            // and differs, so the user sees the canonical form.
            var normalized = TaxCalculator.NormalizeTNumber(EditingInvoiceNumber);
            if (!string.IsNullOrWhiteSpace(normalized) && normalized != EditingInvoiceNumber)
            {
                EditingInvoiceNumber = normalized;
            }

            // A parsable typed date takes precedence; otherwise the selected receipt's date is
            // used, and null if neither exists.
            DateTime? transactionDate = DateTime.TryParse(EditingTransactionDateText?.Trim(), out var d)
                ? d
                : SelectedReceipt?.TransactionDate;
            // Interim badge shown while the lookup is awaited; it is overwritten by the result
            // below.
            NtaVerificationBadge = "照会中...\n国税庁Web-API";

            var ntaResult = await _processingService.VerifyNtaInvoiceAsync(normalized!, transactionDate);
            NtaVerificationBadge = FormatNtaBadgeTwoLines(
                ntaResult.StatusMessage,
                ntaResult.CanonicalNumber,
                ntaResult.IsRegisteredActive);

            // An active registration stores the canonical number, marks the receipt qualified and
            // saves it. A failed check marks it not qualified and saves the status, but keeps the
            // invoice number as typed.
            if (ntaResult.IsRegisteredActive)
            {
                if (SelectedReceipt != null)
                {
                    SelectedReceipt.InvoiceNumber = ntaResult.CanonicalNumber;
                    SelectedReceipt.IsQualifiedInvoice = true;
                    SelectedReceipt.NtaVerificationStatus = ntaResult.StatusMessage;
                    await _processingService.SaveReceiptAsync(SelectedReceipt);
                }

                ToggleQualifiedInvoice(true);
                EditingIsQualifiedInvoice = true;
                var regDateNote = string.IsNullOrWhiteSpace(ntaResult.RegistrationDate) ? "" : $" / 登録日: {ntaResult.RegistrationDate}";
                var addrNote = string.IsNullOrWhiteSpace(ntaResult.Address) ? "" : $" / 所在地: {ntaResult.Address}";
                // The registration-date note is stripped of its leading " / " so it sits alone
                // inside the parentheses; with no date the parentheses are empty.
                StatusMessage = $"✓ 国税庁Web-API照合一致: [{ntaResult.CanonicalNumber}] 【{ntaResult.RegisteredName}】({regDateNote.TrimStart(' ', '/')}){addrNote} → 適格請求書 (100%控除)";
            }
            else
            {
                if (SelectedReceipt != null)
                {
                    SelectedReceipt.IsQualifiedInvoice = false;
                    SelectedReceipt.NtaVerificationStatus = ntaResult.StatusMessage;
                    await _processingService.SaveReceiptAsync(SelectedReceipt);
                }

                ToggleQualifiedInvoice(false);
                EditingIsQualifiedInvoice = false;
                // Newlines in the service's status are flattened so the status bar stays on one
                // line.
                StatusMessage = $"⚠ 国税庁Web-API照合結果: [{ntaResult.CanonicalNumber}] は適格要件を満たしません ({ntaResult.StatusMessage.Replace('\n', ' ')}) → 非適格（経過措置）へ切替";
            }
        }

        /// <summary>
        /// Splits a status into a two-line badge. Text that already has a newline is kept.
        /// Otherwise the split is after the first ": " (the colon stays on line one), else before
        /// the first " (" with the outer brackets removed. For example, "Active (since X)" becomes
        /// "Active\nsince X".
        /// </summary>
        private static string FormatNtaBadgeTwoLines(string? rawStatus, string? invoiceNumber, bool isQualified)
        {
            if (string.IsNullOrWhiteSpace(rawStatus))
            {
                // With no status text, a badge reporting confirmation is shown only when the
                // result is qualified and a number is present.
                if (!isQualified || string.IsNullOrWhiteSpace(invoiceNumber)) return "未照合";
                return $"✓ 国税庁登録確認済\n{invoiceNumber}";
            }

            var text = rawStatus.Trim();
            if (text.Contains('\n')) return text;

            int colonIdx = text.IndexOf(": ", StringComparison.Ordinal);
            // colonIdx > 0 requires non-empty text before the separator, so a leading ": " does
            // not produce an empty first line.
            if (colonIdx > 0)
            {
                var head = text.Substring(0, colonIdx + 1).Trim();
                var body = text.Substring(colonIdx + 2).Trim();
                return head + "\n" + body;
            }

            int parenIdx = text.IndexOf(" (", StringComparison.Ordinal);
            if (parenIdx > 0)
            {
                var head = text.Substring(0, parenIdx).Trim();
                // Starts at the "(" itself; Trim then strips every leading and trailing bracket
                // character from the second line.
                var body = text.Substring(parenIdx + 1).Trim().Trim('(', ')');
                return head + "\n" + body;
            }

            return text;
        }

        [RelayCommand]
        public void ApplyRevisionReasonPreset(string preset)
        {
            if (string.IsNullOrWhiteSpace(preset)) return;
            // Presets accumulate with " / " separators, so choosing the same preset twice appends
            // it twice. The selected receipt is updated in memory only and is not saved here.
            EditingRevisionReason = string.IsNullOrWhiteSpace(EditingRevisionReason) ? preset : EditingRevisionReason + " / " + preset;
            if (SelectedReceipt != null) SelectedReceipt.RevisionReason = EditingRevisionReason;
            StatusMessage = $"📋 電帳法訂正理由に「{preset}」をセットしました。";
        }

        [RelayCommand]
        public void AddDebitLine()
        {
            // Each line-editing command stops when no entry is selected and refuses to edit while
            // the receipt is export-locked.
            if (SelectedEntry == null) return;
            if (IsCurrentReceiptExportedLocked)
            {
                StatusMessage = "🔒 出力済ロック中の証憑です。編集するには「🔓 出力ロック解除」をクリックしてください。";
                return;
            }

            // The new debit fills the credit surplus and is never negative. Credit 1100 against
            // debit 0 gives 1100 with tax floor(1100*10/110) = 100; if debits already cover
            // credits, the line is 0.
            var diff = Math.Max(0m, SelectedEntry.TotalCredit - SelectedEntry.TotalDebit);
            var taxClass = SelectedEntry.IsQualifiedInvoice ? "課対仕入込10%適格" : "課対仕入込10%区分80%";
            var taxAmt = diff > 0 ? Math.Floor(diff * 10m / 110m) : 0m;

            // Count + 1 relies on line numbers staying consecutive, which DeleteJournalLine
            // maintains by renumbering.
            var line = new JournalLine
            {
                EntryId = SelectedEntry.Id,
                LineNumber = ActiveLines.Count + 1,
                Side = "DEBIT",
                AccountName = "消耗品費",
                Amount = diff,
                TaxAmount = taxAmt,
                TaxClass = taxClass,
                Description = EditingSummary,
                HighlightFieldKey = "TotalAmount"
            };

            // The same instance goes into the entry model and the bound list, so later edits to
            // the line show in both.
            SelectedEntry.Lines.Add(line);
            ActiveLines.Add(line);
            SelectedLine = line;
            RefreshBalanceBadge(SelectedEntry);

            StatusMessage = $"✓ 借方行 (#{line.LineNumber}) を追加しました。";
        }

        [RelayCommand]
        public void AddCreditLine()
        {
            if (SelectedEntry == null) return;
            if (IsCurrentReceiptExportedLocked)
            {
                StatusMessage = "🔒 出力済ロック中の証憑です。編集するには「🔓 出力ロック解除」をクリックしてください。";
                return;
            }

            // Mirror of the debit case with no tax: debit 1100 against credit 600 yields a 500
            // credit line.
            var diff = Math.Max(0m, SelectedEntry.TotalDebit - SelectedEntry.TotalCredit);

            var line = new JournalLine
            {
                EntryId = SelectedEntry.Id,
                LineNumber = ActiveLines.Count + 1,
                Side = "CREDIT",
                AccountName = "現金",
                Amount = diff,
                TaxAmount = 0m,
                TaxClass = "対象外",
                Description = EditingSummary,
                HighlightFieldKey = "VendorName"
            };

            SelectedEntry.Lines.Add(line);
            ActiveLines.Add(line);
            SelectedLine = line;
            RefreshBalanceBadge(SelectedEntry);

            StatusMessage = $"✓ 貸方行 (#{line.LineNumber}) を追加しました。";
        }

        [RelayCommand]
        public void AddBalancedPair()
        {
            if (SelectedEntry == null) return;
            if (IsCurrentReceiptExportedLocked)
            {
                StatusMessage = "🔒 出力済ロック中の証憑です。編集するには「🔓 出力ロック解除」をクリックしてください。";
                return;
            }

            // Uses the receipt total, or 1000 when no receipt is selected. Both lines carry the
            // same amount, so the pair balances on its own; tax on 1000 is floor(90.9) = 90.
            var amount = SelectedReceipt?.TotalAmount ?? 1000m;
            var taxClass = SelectedEntry.IsQualifiedInvoice ? "課対仕入込10%適格" : "課対仕入込10%区分80%";

            var debit = new JournalLine
            {
                EntryId = SelectedEntry.Id,
                LineNumber = ActiveLines.Count + 1,
                Side = "DEBIT",
                AccountName = "消耗品費",
                Amount = amount,
                TaxAmount = Math.Floor(amount * 10m / 110m),
                TaxClass = taxClass,
                Description = EditingSummary
            };

            // Count + 2 because neither new line has been added yet when both numbers are
            // computed.
            var credit = new JournalLine
            {
                EntryId = SelectedEntry.Id,
                LineNumber = ActiveLines.Count + 2,
                Side = "CREDIT",
                AccountName = "現金",
                Amount = amount,
                TaxAmount = 0m,
                TaxClass = "対象外",
                Description = EditingSummary
            };

            SelectedEntry.Lines.Add(debit);
            SelectedEntry.Lines.Add(credit);
            ActiveLines.Add(debit);
            ActiveLines.Add(credit);
            SelectedLine = debit;
            RefreshBalanceBadge(SelectedEntry);

            StatusMessage = "✓ 新しい仕訳ペア (1借1貸) を追加しました。";
        }

        [RelayCommand]
        public void AddCompositeEntryLines()
        {
            if (SelectedEntry == null) return;
            if (IsCurrentReceiptExportedLocked)
            {
                StatusMessage = "🔒 出力済ロック中の証憑です。編集するには「🔓 出力ロック解除」をクリックしてください。";
                return;
            }

            // Account names are taken from the first existing debit and credit lines before any
            // clearing below, so the replacement lines keep the user's accounts.
            var debitAccountName = ActiveLines.FirstOrDefault(l => l.Side == "DEBIT")?.AccountName ?? "消耗品費";
            var creditAccountName = ActiveLines.FirstOrDefault(l => l.Side == "CREDIT")?.AccountName ?? "現金";

            // A positive receipt total is used; a missing or non-positive total falls back to
            // 2000.
            var totalAmount = SelectedReceipt?.TotalAmount > 0 ? SelectedReceipt.TotalAmount : 2000m;
            // Each base here is tax-inclusive: the receipt's stored base plus its stored tax for
            // that rate.
            var base8 = (SelectedReceipt?.Tax8BaseAmount ?? 0m) + (SelectedReceipt?.Tax8TaxAmount ?? 0m);
            var base10 = (SelectedReceipt?.Tax10BaseAmount ?? 0m) + (SelectedReceipt?.Tax10TaxAmount ?? 0m);

            decimal baseAmt8, taxAmt8, baseAmt10, taxAmt10;

            // When both rates are present, the receipt's split is used. Stored tax is kept when
            // positive and otherwise derived from the inclusive amount (1080 at 8% gives 80). The
            // total is reset to the sum so the credit equals both debits.
            if (base8 > 0 && base10 > 0)
            {
                baseAmt8 = base8;
                taxAmt8 = SelectedReceipt?.Tax8TaxAmount > 0 ? SelectedReceipt.Tax8TaxAmount : Math.Floor(baseAmt8 * 8m / 108m);
                baseAmt10 = base10;
                taxAmt10 = SelectedReceipt?.Tax10TaxAmount > 0 ? SelectedReceipt.Tax10TaxAmount : Math.Floor(baseAmt10 * 10m / 110m);
                totalAmount = baseAmt8 + baseAmt10;
            }
            else
            {
                // Without a usable split, the total is halved. For 2001, the 8% line gets 1000
                // with tax floor(74.07) = 74, and the 10% line gets the remaining 1001 with tax
                // 91.
                baseAmt8 = Math.Floor(totalAmount / 2m);
                taxAmt8 = Math.Floor(baseAmt8 * 8m / 108m);
                baseAmt10 = totalAmount - baseAmt8;
                taxAmt10 = Math.Floor(baseAmt10 * 10m / 110m);
            }

            // TaxCalculator adjusts both tax classes for the entry's qualification status and
            // date.
            var taxClass8 = TaxCalculator.ConvertTaxClassForQualification("課対仕入込軽減8%適格", SelectedEntry.IsQualifiedInvoice, SelectedEntry.Date);
            var taxClass10 = TaxCalculator.ConvertTaxClassForQualification("課対仕入込10%適格", SelectedEntry.IsQualifiedInvoice, SelectedEntry.Date);

            // Exactly two lines, such as a simple pair, are replaced by the composite set. Any
            // other count keeps the existing lines and appends three more after them.
            if (ActiveLines.Count == 2)
            {
                SelectedEntry.Lines.Clear();
                ActiveLines.Clear();
            }

            var debit8 = new JournalLine
            {
                EntryId = SelectedEntry.Id,
                LineNumber = ActiveLines.Count + 1,
                Side = "DEBIT",
                AccountName = debitAccountName,
                Amount = baseAmt8,
                TaxAmount = taxAmt8,
                TaxClass = taxClass8,
                Description = EditingSummary
            };

            var debit10 = new JournalLine
            {
                EntryId = SelectedEntry.Id,
                LineNumber = ActiveLines.Count + 2,
                Side = "DEBIT",
                AccountName = debitAccountName,
                Amount = baseAmt10,
                TaxAmount = taxAmt10,
                TaxClass = taxClass10,
                Description = EditingSummary
            };

            var credit = new JournalLine
            {
                EntryId = SelectedEntry.Id,
                LineNumber = ActiveLines.Count + 3,
                Side = "CREDIT",
                AccountName = creditAccountName,
                Amount = totalAmount,
                TaxAmount = 0m,
                TaxClass = "対象外",
                Description = EditingSummary
            };

            SelectedEntry.Lines.Add(debit8);
            SelectedEntry.Lines.Add(debit10);
            SelectedEntry.Lines.Add(credit);

            ActiveLines.Add(debit8);
            ActiveLines.Add(debit10);
            ActiveLines.Add(credit);

            // Selection moves to the first new debit.
            SelectedLine = debit8;
            RefreshBalanceBadge(SelectedEntry);

            StatusMessage = "✓ 複合仕訳セット (2借1貸: 軽減8% + 標準10%) に展開しました。";
        }

        [RelayCommand]
        public void DeleteJournalLine(JournalLine? targetLine)
        {
            if (SelectedEntry == null) return;
            if (IsCurrentReceiptExportedLocked)
            {
                StatusMessage = "🔒 出力済ロック中の証憑です。編集するには「🔓 出力ロック解除」をクリックしてください。";
                return;
            }

            // An explicitly passed line takes precedence over the current selection.
            var lineToDelete = targetLine ?? SelectedLine;
            if (lineToDelete == null) return;

            // The count is checked before removal, so an entry never drops below one line.
            if (ActiveLines.Count <= 1)
            {
                StatusMessage = "⚠ 仕訳には最低 1 行の明細が必要です。";
                return;
            }

            SelectedEntry.Lines.Remove(lineToDelete);
            ActiveLines.Remove(lineToDelete);

            // Renumbering from 1 keeps the Count + 1 numbering of the add commands consecutive.
            // The instances are shared with the entry's Lines, so both see the new numbers.
            for (int i = 0; i < ActiveLines.Count; i++)
            {
                ActiveLines[i].LineNumber = i + 1;
            }

            SelectedLine = ActiveLines.FirstOrDefault();
            RefreshBalanceBadge(SelectedEntry);

            StatusMessage = "🗑 選択した仕訳行を削除し、貸借差額を再計算しました。";
        }

        [RelayCommand]
        public void RecalculateCurrentEntryBalance()
        {
            // Only recomputes the balance badge; no line is changed.
            if (SelectedEntry == null) return;
            RefreshBalanceBadge(SelectedEntry);
        }

        [RelayCommand]
        public async Task SaveDraftEntryAsync()
        {
            // Needs both an entry and a receipt, and does nothing while the receipt is
            // export-locked.
            if (SelectedEntry == null || SelectedReceipt == null) return;
            if (IsCurrentReceiptExportedLocked)
            {
                StatusMessage = "🔒 出力済ロック中の証憑です。";
                return;
            }

            // The entry is saved first, then the receipt moves to SUGGESTED and is saved. Batch
            // sync and persistence run afterwards so batch counts reflect the new status.
            await _processingService.SaveJournalEntryAsync(SelectedEntry);
            SelectedReceipt.Status = ReceiptStatus.SUGGESTED;
            await _processingService.SaveReceiptAsync(SelectedReceipt);
            RefreshBalanceBadge(SelectedEntry);
            SyncAllBatchesWithReceipts();
            PersistClientBatches();
            UpdateReceiptNavigationState();

            // The diff JSON is assembled by hand. Doubled braces are literal braces in the
            // interpolated string, text fields go through JsonText, and the amount is written
            // unquoted.
            Core.Domain.AuditLogStore.Append(
                action: "RECEIPT_REVIEWED",
                entityType: "receipt",
                entityId: SelectedReceipt.Id.ToString(),
                diffSummary: $"{{\"status\":\"SUGGESTED\",\"vendor\":\"{Core.Domain.AuditLogStore.JsonText(SelectedReceipt.VendorName)}\",\"amount\":{SelectedReceipt.TotalAmount},\"revisionReason\":\"{Core.Domain.AuditLogStore.JsonText(SelectedReceipt.RevisionReason)}\"}}",
                clientId: _activeClient?.Id);

            StatusMessage = $"✎ 証憑 [{SelectedReceipt.OriginalFileName}] を草稿保存（🤖 AI確認済）しました。";
        }
    }
}
