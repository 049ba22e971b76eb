/*
 * Holds one upload batch's counts, token usage and memo as observable properties for display, and
 * converts them to and from UploadBatchRecord. RecalculateDerived turns the raw counts into the
 * total token count, progress percent, progress text and status badge. FromRecord fills every
 * count before calling RecalculateDerived, so the derived text matches the stored values. Memo
 * edits go through a draft: StartEditMemo copies the memo into the draft, then SaveMemo commits it
 * or CancelEditMemo discards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Domain;

namespace AiAccounting.App.ViewModels;

public partial class BatchStatRowViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _batchNo = string.Empty;

    [ObservableProperty]
    private string _createdAtText = string.Empty;

    [ObservableProperty]
    private string _memo = string.Empty;

    [ObservableProperty]
    private bool _isEditingMemo;

    [ObservableProperty]
    private string _editingMemo = string.Empty;

    /// <summary>
    /// Starts as PROCESSING, with a badge text to match, until real status is loaded;
    /// RecalculateDerived compares it against PROCESSING, FAILED and CANCELLED.
    /// </summary>
    [ObservableProperty]
    private string _statusCode = "PROCESSING";

    [ObservableProperty]
    private string _statusBadgeText = "処理中";

    [ObservableProperty]
    private int _totalFiles;

    [ObservableProperty]
    private int _processingCount;

    [ObservableProperty]
    private int _completedCount;

    [ObservableProperty]
    private int _needsReviewCount;

    [ObservableProperty]
    private int _confirmedCount;

    [ObservableProperty]
    private int _failedCount;

    /// <summary>
    /// Rounded to one decimal; it measures files finished while processing, but confirmed items
    /// during review.
    /// </summary>
    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _progressText = "0% (0/0)";

    [ObservableProperty]
    private int _promptTokens;

    [ObservableProperty]
    private int _completionTokens;

    [ObservableProperty]
    private int _thinkingTokens;

    [ObservableProperty]
    private int _totalTokens;

    public Guid ClientId { get; init; }
    /// <summary>
    /// A new GUID for each fresh row; FromRecord replaces it with the stored id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// CreatedAtText is set only in FromRecord, so a row built directly leaves it empty.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.Now;
    
    public List<Guid> ReceiptIds { get; set; } = new();

    /// <summary>
    /// Raised only from SaveMemo, after the trimmed memo is stored and editing is closed.
    /// </summary>
    public event Action<BatchStatRowViewModel>? MemoSaved;

    [RelayCommand]
    public void StartEditMemo()
    {
        // Seeds the draft from the current memo so editing starts from the saved text.
        EditingMemo = Memo;
        IsEditingMemo = true;
    }

    [RelayCommand]
    public void SaveMemo()
    {
        // A memo of only whitespace is saved as an empty string.
        Memo = EditingMemo.Trim();
        IsEditingMemo = false;
        MemoSaved?.Invoke(this);
    }

    [RelayCommand]
    public void CancelEditMemo()
    {
        // Resets the draft so the next edit does not show discarded text.
        EditingMemo = Memo;
        IsEditingMemo = false;
    }

    public void RecalculateDerived()
    {
        TotalTokens = PromptTokens + CompletionTokens + ThinkingTokens;

        // Checked first, so any file still in flight outranks a FAILED status; e.g. 10 files with
        // 6 completed and 1 failed gives done 7, 70.0%, "AI認識中 70% (7/10)".
        if (StatusCode == "PROCESSING" || ProcessingCount > 0)
        {
            var done = CompletedCount + FailedCount;
            ProgressPercent = TotalFiles > 0 ? Math.Round((double)done / TotalFiles * 100.0, 1) : 0.0;
            ProgressText = $"AI認識中 {ProgressPercent:F0}% ({done}/{TotalFiles})";
            StatusBadgeText = $"処理中 ({ProcessingCount}件)";
        }
        else if (StatusCode == "FAILED" || (CompletedCount == 0 && FailedCount > 0))
        {
            ProgressPercent = 0.0;
            ProgressText = $"失敗 ({FailedCount}/{TotalFiles})";
            StatusBadgeText = "失敗";
        }
        else if (NeedsReviewCount > 0)
        {
            // Failed files are left out of the denominator; e.g. 3 confirmed and 2 needing review
            // gives 60.0% with the badge "確認中 (残2件)".
            var totalDone = ConfirmedCount + NeedsReviewCount;
            var denom = Math.Max(1, totalDone);
            ProgressPercent = Math.Round((double)ConfirmedCount / denom * 100.0, 1);
            ProgressText = $"確認済 {ConfirmedCount}/{denom} 件 ({ProgressPercent:F0}%)";
            StatusBadgeText = ConfirmedCount > 0 ? $"確認中 (残{NeedsReviewCount}件)" : $"要確認 ({NeedsReviewCount}件)";
        }
        else
        {
            // Reached only with no items awaiting review, so any valid item means every one is
            // confirmed.
            var totalValid = ConfirmedCount + NeedsReviewCount;
            if (totalValid > 0)
            {
                ProgressPercent = 100.0;
                ProgressText = $"確認完了 {ConfirmedCount}/{totalValid} 件 (100%)";
                StatusBadgeText = FailedCount > 0 ? "完了 (一部失敗)" : "完了";
            }
            else
            {
                ProgressPercent = 0.0;
                ProgressText = $"0% (0/{TotalFiles})";
                // With nothing completed or awaiting review, CANCELLED shows 中断 and other statuses
                // show 待機中.
                StatusBadgeText = StatusCode == "CANCELLED" ? "中断" : "待機中";
            }
        }
    }

    public UploadBatchRecord ToRecord()
    {
        return new UploadBatchRecord
        {
            Id = Id,
            ClientId = ClientId,
            BatchNo = BatchNo,
            CreatedAt = CreatedAt,
            Memo = Memo,
            Status = StatusCode,
            TotalFiles = TotalFiles,
            ProcessingCount = ProcessingCount,
            CompletedCount = CompletedCount,
            NeedsReviewCount = NeedsReviewCount,
            ConfirmedCount = ConfirmedCount,
            FailedCount = FailedCount,
            PromptTokens = PromptTokens,
            CompletionTokens = CompletionTokens,
            ThinkingTokens = ThinkingTokens,
            ReceiptIds = ReceiptIds.ToList()
        };
    }

    public static BatchStatRowViewModel FromRecord(UploadBatchRecord r)
    {
        var vm = new BatchStatRowViewModel
        {
            Id = r.Id,
            ClientId = r.ClientId,
            CreatedAt = r.CreatedAt,
            BatchNo = r.BatchNo,
            CreatedAtText = r.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
            Memo = r.Memo,
            StatusCode = r.Status,
            TotalFiles = r.TotalFiles,
            ProcessingCount = r.ProcessingCount,
            CompletedCount = r.CompletedCount,
            NeedsReviewCount = r.NeedsReviewCount,
            ConfirmedCount = r.ConfirmedCount,
            FailedCount = r.FailedCount,
            PromptTokens = r.PromptTokens,
            CompletionTokens = r.CompletionTokens,
            ThinkingTokens = r.ThinkingTokens,
            ReceiptIds = r.ReceiptIds.ToList()
        };
        // Derives the display text from the counts just loaded.
        vm.RecalculateDerived();
        return vm;
    }
}
