/*
 * Holds the bindable state for a workspace screen: status and batch-progress text, dashboard
 * counters for batches, files and tokens, batch, entry and line selections, export results and
 * receipt search inputs. The CommunityToolkit.Mvvm source generator turns each private field
 * marked ObservableProperty into a public property with the same name minus the underscore. That
 * property raises PropertyChanged when a different value is assigned. This part declares state
 * only; its initial values are what a bound view shows until something else assigns them.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.App.Services;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Models;
using AiAccounting.Core.Services.Interfaces;
using AiAccounting.Data;
using AiAccounting.Licensing;
using AiAccounting.SmartEngine.Models;

namespace AiAccounting.App.ViewModels;

public partial class WorkspaceViewModel : ViewModelBase
{
    /// <summary>
    /// Starts as zero of zero batches completed, so the header has text before any import runs.
    /// </summary>
    [ObservableProperty]
    private string _batchProgressTitle = "导入批次：0 / 0 已完成";

    [ObservableProperty]
    private string _batchProgressDetail = "";

    /// <summary>
    /// Each dashboard counter starts at the int default of zero.
    /// </summary>
    [ObservableProperty]
    private int _dashboardTotalBatches;

    [ObservableProperty]
    private int _dashboardTotalFiles;

    [ObservableProperty]
    private int _dashboardProcessingFiles;

    [ObservableProperty]
    private int _dashboardNeedsReviewFiles;

    [ObservableProperty]
    private int _dashboardConfirmedFiles;

    [ObservableProperty]
    private int _dashboardFailedFiles;

    [ObservableProperty]
    private int _dashboardPromptTokens;

    [ObservableProperty]
    private int _dashboardCompletionTokens;

    [ObservableProperty]
    private int _dashboardThinkingTokens;

    [ObservableProperty]
    private int _dashboardTotalTokens;

    [ObservableProperty]
    private string _activeBatchFilterBanner = "";

    [ObservableProperty]
    private bool _isFilteredByBatch;

    /// <summary>
    /// The selections are nullable, and null means nothing is selected.
    /// </summary>
    [ObservableProperty]
    private BatchStatRowViewModel? _selectedBatchRow;

    [ObservableProperty]
    private JournalEntry? _selectedEntry;

    [ObservableProperty]
    private JournalLine? _selectedLine;

    [ObservableProperty]
    private string _statusMessage = "就绪。请导入 PDF/图片并扫描。";

    /// <summary>
    /// Stays empty until a path is assigned; the flag below is a separate property and is not
    /// derived from this one.
    /// </summary>
    [ObservableProperty]
    private string _lastExportedFilePath = "";

    [ObservableProperty]
    private bool _hasExportedFileAction;

    [ObservableProperty]
    private string _balanceStatusBadge = "";

    /// <summary>Visual / native / AI auto — from local settings (persisted on refresh).</summary>
    [ObservableProperty]
    private string _pdfHandlingMode = "native";

    /// <summary>Short label for the header capsule (matches settings keys).</summary>
    [ObservableProperty]
    private string _pdfHandlingModeBadge = "";

    /// <summary>After last import scan: files excluded as duplicate archive paths (scope-aware).</summary>
    [ObservableProperty]
    private int _batchDuplicateSkippedCount;

    /// <summary>Receipt journal drawer; closed by default to keep audit canvas wide.</summary>
    [ObservableProperty]
    private bool _isReceiptListDrawerOpen;

    /// <summary>
    /// Filter and search inputs are raw strings, so an empty string means no text was entered, and
    /// any conversion to dates or amounts happens outside these fields.
    /// </summary>
    [ObservableProperty]
    private string _receiptStatusFilter = "";

    [ObservableProperty]
    private string _searchDateFrom = "";

    [ObservableProperty]
    private string _searchDateTo = "";

    [ObservableProperty]
    private string _searchAmountMin = "";

    [ObservableProperty]
    private string _searchAmountMax = "";

    [ObservableProperty]
    private string _searchVendorKeyword = "";

    [ObservableProperty]
    private string _receiptSearchSummaryBadge = "";

    /// <summary>
    /// Starts closed through the bool default of false.
    /// </summary>
    [ObservableProperty]
    private bool _isThoughtChainOpen;

    [ObservableProperty]
    private string _thoughtChainSummaryBadge = "";

}
