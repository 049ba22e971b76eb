/*
 * Holds the state behind the receipt workspace screen: the original-image viewer (zoom, rotation,
 * pan, annotations), the journal-entry draft editor, batch progress and dashboard counters, and
 * the receipt search filters. Most fields are CommunityToolkit [ObservableProperty] backing
 * fields, so the view binds to generated properties rather than to the fields.
 * LoadClientWorkspaceAsync is the entry point for switching clients. It fills the observable
 * Receipts and JournalEntries lists and also keeps full in-memory snapshots of them, so later
 * filtering can rebuild the visible lists without calling the service again.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;

namespace AiAccounting.App.ViewModels;

public partial class WorkspaceViewModel : ViewModelBase
{
    private readonly ReceiptProcessingService _processingService;
    /// <summary>
    /// Set only when a client is loaded; until LoadClientWorkspaceAsync runs it is null.
    /// </summary>
    private ClientCompany? _activeClient;

    public event Action? AnnotationsChanged;
    public event Action? RequestNavigateToWorkspace;

    /// <summary>
    /// Hook the view assigns to ask the user for a CSV save path from two strings. It stays null
    /// until assigned, because the view model sets no default.
    /// </summary>
    public Func<string, string, Task<string>>? PromptSaveCsvFilePathAsync { get; set; }
    /// <summary>
    /// Optional license check supplied by the host. It takes a string key and returns whether the
    /// action may proceed; it is null unless assigned.
    /// </summary>
    public Func<string, bool>? CheckLicenseGate { get; set; }

    // 原件查看器 & 标记工具状态
    [ObservableProperty]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private string _zoomPercentBadge = "100%";

    /// <summary>
    /// Default image size used before a real image is measured. The zoom and pan values are
    /// relative to this size.
    /// </summary>
    [ObservableProperty]
    private double _imagePixelWidth = 760;

    [ObservableProperty]
    private double _imagePixelHeight = 980;

    [ObservableProperty]
    private int _rotationAngle;

    [ObservableProperty]
    private double _panOffsetX;

    [ObservableProperty]
    private double _panOffsetY;

    [ObservableProperty]
    private bool _isTextToolSelected;

    /// <summary>
    /// Starts in "PAN", which matches the move-mode wording in the default hint text below.
    /// </summary>
    [ObservableProperty]
    private string _activeAnnotationTool = "PAN";

    [ObservableProperty]
    private string _activeAnnotationColor = "#EF4444";

    [ObservableProperty]
    private string _annotationNoteText = "要確認";

    [ObservableProperty]
    private bool _showAnnotations = true;

    [ObservableProperty]
    private string _annotationCountBadge = "注釈 0 件";

    [ObservableProperty]
    private string _activeToolHintText = "✋ 移動モード: ドラッグで移動 · ホイールで拡大縮小 · ダブルクリックでリセット";

    /// <summary>
    /// Annotations for the receipt currently shown. The count badge is a separate string and does
    /// not follow this collection by itself.
    /// </summary>
    public ObservableCollection<ReceiptAnnotationItem> CurrentAnnotations { get; } = [];

    // 左右数值联动感应字段
    [ObservableProperty]
    private BoundingBoxRect? _highlightedBoundingBox;

    [ObservableProperty]
    private string _highlightedFieldBanner = "原图联动就绪：选中右侧分录行时自动框选原图区域";

    [ObservableProperty]
    private string _receiptPositionLabel = "0 / 0 件";

    [ObservableProperty]
    private string _currentReceiptFileNameLabel = "未選択";

    [ObservableProperty]
    private string _currentReceiptStatusBadge = "要確認";

    [ObservableProperty]
    private string _batchProgressTitle = "AI 認識待機中";

    [ObservableProperty]
    private string _batchProgressDetail = string.Empty;

    [ObservableProperty]
    private string _activeBatchFilterBanner = "全バッチ表示中";

    [ObservableProperty]
    private bool _hasBatchSummary;

    [ObservableProperty]
    private int _batchTotalCount;

    [ObservableProperty]
    private int _batchCompletedCount;

    [ObservableProperty]
    private int _batchSuccessCount;

    [ObservableProperty]
    private int _batchFailedCount;

    [ObservableProperty]
    private double _batchProgressPercent;

    // 数据源全量快照（用于内存中搜索筛选）
    private List<Receipt> _allClientReceipts = [];
    /// <summary>
    /// Unfiltered copy of the client's entries. The JournalEntries collection may show fewer
    /// entries once filters apply.
    /// </summary>
    private List<JournalEntry> _allClientEntries = [];

    public ObservableCollection<BatchStatRowViewModel> Batches { get; } = [];

    [ObservableProperty]
    private Receipt? _selectedReceipt;

    // 原件预览区当前显示图片
    [ObservableProperty]
    private Bitmap? _previewBitmap;

    [ObservableProperty]
    private bool _hasPreviewImage;

    [ObservableProperty]
    private bool _isProcessingReceipt;

    [ObservableProperty]
    private bool _canGoPreviousReceipt;

    [ObservableProperty]
    private bool _canGoNextReceipt;

    // 预览图内存缓存字典
    private readonly Dictionary<Guid, byte[]> _receiptPreviewCache = new();

    [ObservableProperty]
    private bool _isBatchRunning;

    [ObservableProperty]
    private string _statusMessage = "就绪 | 全键盘流式操作: [Tab] 切焦单元格  [Enter] 保存并下一行  [F2] 编辑  [Ctrl/Cmd+S] 保存账套";

    [ObservableProperty]
    private string _lastExportedFilePath = string.Empty;

    [ObservableProperty]
    private string _balanceStatusBadge = "借贷平衡: ¥0 = ¥0";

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

    public ObservableCollection<Receipt> Receipts { get; } = [];
    public ObservableCollection<JournalEntry> JournalEntries { get; } = [];

    public ObservableCollection<JournalLine> ActiveLines { get; } = [];

    public ObservableCollection<AiThoughtStepDto> ThoughtSteps { get; } = [];

    // SmartEngine PDF Handling properties
    [ObservableProperty]
    private string _pdfHandlingMode = "COMBINE";

    [ObservableProperty]
    private string _pdfHandlingModeBadge = "📄 PDF結合 (1取引)";

    /// <summary>
    /// Fixed list of consumption-tax classes offered in the line editor. Unlike account names, it
    /// does not depend on the client.
    /// </summary>
    public IReadOnlyList<string> AvailableTaxClasses { get; } = ["課対仕入込10%適格", "課対仕入内10%適格", "課対仕入込軽減8%適格", "課対仕入内軽減8%適格", "課対仕入込10%区分80%", "課対仕入込軽減8%区分80%", "課対仕入込10%区分50%", "課対仕入込10%控不", "課税売上10%", "非課仕入", "対象外"];

    /// <summary>
    /// Filled per client from active accounts; see LoadClientWorkspaceAsync.
    /// </summary>
    public ObservableCollection<string> AvailableAccountNames { get; } = [];

    // AI 推理过程
    [ObservableProperty]
    private string _thoughtChainSummaryBadge = "🤖 AI推論過程 (4 steps)";

    // 草稿编辑状态
    [ObservableProperty]
    private string _editingTransactionDateText = DateTime.Today.ToString("yyyy-MM-dd");

    [ObservableProperty]
    private string _editingVendorName = string.Empty;

    [ObservableProperty]
    private string _editingInvoiceNumber = string.Empty;

    [ObservableProperty]
    private bool _editingIsQualifiedInvoice = true;

    [ObservableProperty]
    private string _ntaVerificationBadge = "未照合";

    [ObservableProperty]
    private string _editingSummary = string.Empty;

    /// <summary>
    /// The badge shows the summary's half-width length against a limit of 64, starting at 0 for an
    /// empty summary.
    /// </summary>
    [ObservableProperty]
    private string _summaryHalfWidthBadge = "半角 0 / 64";

    [ObservableProperty]
    private string _editingRevisionReason = string.Empty;

    [ObservableProperty]
    private bool _isFilteredByBatch;

    [ObservableProperty]
    private BatchStatRowViewModel? _selectedBatchRow;

    /// <summary>
    /// Cancellation source for a running batch. It is null while no batch has been started.
    /// </summary>
    private CancellationTokenSource? _batchCts;

    [ObservableProperty]
    private JournalEntry? _selectedEntry;

    [ObservableProperty]
    private JournalLine? _selectedLine;

    [ObservableProperty]
    private bool _hasExportedFileAction;

    [ObservableProperty]
    private int _batchDuplicateSkippedCount;

    [ObservableProperty]
    private bool _isReceiptListDrawerOpen;

    [ObservableProperty]
    private bool _isThoughtChainOpen;

    [ObservableProperty]
    private bool _isCurrentReceiptExportedLocked;

    // 内联编辑状态
    [ObservableProperty]
    private bool _isEditingTransactionDate;

    [ObservableProperty]
    private bool _isEditingVendorName;

    [ObservableProperty]
    private bool _isEditingInvoiceNumber;

    [ObservableProperty]
    private bool _isEditingSummaryField;

    /// <summary>
    /// A plain field rather than an observable one, used as a flag while receipt values are copied
    /// into the editing fields.
    /// </summary>
    private bool _isSyncingReceiptFields;

    [ObservableProperty]
    private string _receiptStatusFilter = "ALL";

    [ObservableProperty]
    private string _searchDateFrom = string.Empty;

    [ObservableProperty]
    private string _searchDateTo = string.Empty;

    [ObservableProperty]
    private string _searchAmountMin = string.Empty;

    [ObservableProperty]
    private string _searchAmountMax = string.Empty;

    [ObservableProperty]
    private string _searchVendorKeyword = string.Empty;

    [ObservableProperty]
    private string _receiptSearchSummaryBadge = "全件表示";

    /// <summary>
    /// The processing service is the only injected dependency. Clients, accounts, receipts and
    /// entries all come through it.
    /// </summary>
    public WorkspaceViewModel(ReceiptProcessingService processingService)
    {
        _processingService = processingService;
    }

    public async Task LoadClientWorkspaceAsync(ClientCompany client)
    {
        // Store the client first and clear every visible list, so the previous client's rows and
        // lines never mix with the new ones while the awaits run.
        _activeClient = client;
        Receipts.Clear();
        JournalEntries.Clear();
        ActiveLines.Clear();

        var receipts = await _processingService.GetReceiptsAsync(client.Id);
        // Copy the results into the snapshot list before filling the observable list. Searches
        // filter from this snapshot, not from the service.
        _allClientReceipts = receipts.ToList();
        foreach (var receipt in receipts)
            Receipts.Add(receipt);

        var entries = await _processingService.GetJournalEntriesAsync(client.Id);
        _allClientEntries = entries.ToList();
        foreach (var entry in entries)
            JournalEntries.Add(entry);

        var accounts = await _processingService.GetAccountsAsync(client.Id);
        // The account list is replaced only when the service returns accounts. With zero accounts
        // the names from the earlier load stay in place. Inactive accounts are excluded, and
        // Distinct collapses duplicate names, so two active accounts both named "現金" show once.
        if (accounts.Count > 0)
        {
            AvailableAccountNames.Clear();
            foreach (var name in accounts.Where(a => a.IsActive).Select(a => a.Name).Distinct())
                AvailableAccountNames.Add(name);
        }

        // Reset every search and batch filter so the freshly loaded lists are shown unfiltered.
        // The summary badge reports the snapshot size, for example "全 12 件" for 12 receipts.
        IsFilteredByBatch = false;
        ActiveBatchFilterBanner = "全バッチ表示中";
        ReceiptStatusFilter = "ALL";
        SearchDateFrom = string.Empty;
        SearchDateTo = string.Empty;
        SearchAmountMin = string.Empty;
        SearchAmountMax = string.Empty;
        SearchVendorKeyword = string.Empty;
        ReceiptSearchSummaryBadge = $"全 {_allClientReceipts.Count} 件";

        // Batch rows are built from the full receipt snapshot, not from any filtered view.
        LoadOrInitializeClientBatches(client.Id, _allClientReceipts);

        // Setting null first forces a change notification even when the first receipt is the same
        // object as the one already selected, because the generated setter raises only on a
        // changed value. With no receipts the selection stays null.
        SelectedReceipt = null;
        SelectedReceipt = Receipts.FirstOrDefault();
        // Pick the first journal entry tied to the selected receipt. The preview load and the
        // previous/next button state then follow that selection.
        SelectedEntry = JournalEntries.FirstOrDefault(e => e.ReceiptId == SelectedReceipt?.Id);
        await EnsureReceiptPreviewLoadedAsync(SelectedReceipt);
        UpdateReceiptNavigationState();
    }
}
