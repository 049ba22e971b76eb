/*
 * Backs a client-settings screen. It keeps a searchable copy of the client list, loads one
 * selected client into bindable fields, and writes those fields back through
 * ReceiptProcessingService on save. Dropdown fields hold display strings whose first
 * space-separated token is the stored code: MatchOptionPrefix turns a stored code into a display
 * string on load, and ExtractCode strips it back on save. Export actions go through a
 * host-supplied callback, after which the bound client's batch list and export history are
 * reloaded from their stores. LoadFromClient must run first, because save, export and history
 * commands return early while no client is bound.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;

namespace AiAccounting.App.ViewModels;

/// <summary>
/// 顧問先 CRUD 編集 + 税制・弥生出力・科目体系ポリシー管理 VM
/// </summary>
public partial class ClientSettingsViewModel : ViewModelBase
{
    private readonly ReceiptProcessingService _service;
    /// <summary>
    /// The client currently being edited. Every editable property below mirrors one of its members,
    /// and saving, exporting and history marking all act on it.
    /// </summary>
    private ClientCompany? _boundClient;
    /// <summary>
    /// Unfiltered snapshot of the client list handed in by SyncClientList. FilteredClients is
    /// always rebuilt from this list rather than narrowed in place.
    /// </summary>
    private List<ClientCompany> _allClients = new();

    // ── 顾问先台帳・子标签切换・快速检索 ───────────────
    [ObservableProperty] private int _selectedClientSubTabIndex;
    [ObservableProperty] private string _clientListSearchKeyword = string.Empty;
    public ObservableCollection<ClientCompany> FilteredClients { get; } = new();

    // ── 顾问先基本信息 ───────────────────────────────────────
    [ObservableProperty] private string _companyCode = string.Empty;
    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private string _corporateNumber = string.Empty;
    [ObservableProperty] private string _industryType = "SERVICE";
    [ObservableProperty] private string _clientStatusOption = "ACTIVE (有効)";
    /// <summary>
    /// Defaults to the current four-digit year followed by "-04" until a client is loaded.
    /// </summary>
    [ObservableProperty] private string _accountingPeriodStart = $"{DateTime.Now.Year:D4}-04";
    [ObservableProperty] private bool _checkAccountingPeriod = true;
    [ObservableProperty] private decimal _confidenceThreshold = 0.95m;
    [ObservableProperty] private string _lockedPeriodsCsv = string.Empty;

    public IReadOnlyList<string> ClientStatusOptions { get; } = new string[] { "ACTIVE (有効)", "SUSPENDED (停止中)" };
    public IReadOnlyList<string> IndustryOptions { get; } = new string[] { "SERVICE", "IT_SOFTWARE", "RETAIL", "RESTAURANT", "MANUFACTURING", "OTHER" };

    // ── 税制・弥生导出・科目体系 (柔性策略) ───────────
    [ObservableProperty] private string _taxSystemType = "GENERAL";
    [ObservableProperty] private string _taxInputMethod = "TAX_INCLUDED";
    [ObservableProperty] private string _yayoiTargetEdition = "YAYOI_DESKTOP";
    [ObservableProperty] private string _exportDateFormat = "SEIREKI";
    [ObservableProperty] private string _journalAggregationMode = "KEEP_DETAILS";
    [ObservableProperty] private string _compositeVoucherStyle = "BALANCED_ROWS";
    [ObservableProperty] private string _singleVoucherFlag = "FLAG_2111";

    [ObservableProperty] private string _exportDebitSubAccount = string.Empty;
    [ObservableProperty] private string _exportDebitDepartment = string.Empty;
    [ObservableProperty] private string _exportCreditSubAccount = string.Empty;
    [ObservableProperty] private string _exportCreditDepartment = string.Empty;
    [ObservableProperty] private string _exportGeneratedBy = "AI記帳";

    public IReadOnlyList<string> TaxSystemOptions { get; } = new string[] { "GENERAL (本則課税)", "SIMPLIFIED (簡易課税)", "EXEMPT (免税)" };
    public IReadOnlyList<string> TaxInputOptions { get; } = new string[] { "TAX_INCLUDED (税込経理)", "TAX_EXCLUDED (税抜経理)" };
    public IReadOnlyList<string> YayoiEditionOptions { get; } = new string[] { "YAYOI_DESKTOP (desktop 25列・実機推奨)", "YAYOI_NEXT (弥生 Next 27列)" };
    public IReadOnlyList<string> DateFormatOptions { get; } = new string[] { "SEIREKI (西暦 YYYY/MM/DD)", "WAREKI_DOT (和暦・記号 R.YY/MM/DD)", "WAREKI_ALPHA (和暦・略号 RYY/MM/DD)", "WAREKI_KANJI (和暦・漢字 令和YY/MM/DD)" };
    public IReadOnlyList<string> AggregationOptions { get; } = new string[] { "KEEP_DETAILS (商品明細行をすべて保持・多借1貸・推奨)", "AGGREGATE_SAME_ACCOUNT (同一科目・同一税率を集約・1借1貸)" };
    public IReadOnlyList<string> CompositeStyleOptions { get; } = new string[] { "BALANCED_ROWS (形式A: 行内貸借対照・実機推奨)", "SEPARATE_ROWS (形式B: 貸借分離マルチ行)" };
    public IReadOnlyList<string> SingleFlagOptions { get; } = new string[] { "FLAG_2111 (伝票形式 2111・推奨)", "FLAG_2000 (単一仕訳 2000・伝統互換)" };

    // 独自テンプレ策略
    [ObservableProperty] private bool _useCustomPolicy;
    [ObservableProperty] private string _customDescriptionTemplate = "{vendor} {store_name} {category}";
    [ObservableProperty] private int _customMaxSummaryLength = 64;
    [ObservableProperty] private string _customPointHandlingMode = "NET_AMOUNT";
    [ObservableProperty] private string _customDefaultFallbackCategory = "諸経費";

    public IReadOnlyList<string> PointModeOptions { get; } = new string[] { "NET_AMOUNT (純額法 - 推奨)", "GROSS_AMOUNT (総額法)" };

    // ── 顾问先登录与快捷操作 ────────────────────────────────
    [ObservableProperty] private string _newClientCode = "A002";
    [ObservableProperty] private string _newClientName = string.Empty;

    // ── 弥生出力・出力履歴管理 ─────────────────────────────
    [ObservableProperty] private string _exportBatchChoice = "全件 (すべての確認済仕訳)";
    [ObservableProperty] private string _exportFormatChoice = "YAYOI_DESKTOP (弥生会計 25列・標準)";
    [ObservableProperty] private string _exportEncodingChoice = "SJIS (Shift-JIS CP932・弥生推奨)";
    [ObservableProperty] private bool _forceReExport;
    [ObservableProperty] private string _importErrorNoteInput = "勘定科目コード不一致のため取込エラー";
    [ObservableProperty] private string _saveStatusMessage = "当前顾问先设置已同步加载";

    public IReadOnlyList<string> ExportFormatOptions { get; } = new string[] { "YAYOI_DESKTOP (弥生会計 25列・標準)", "YAYOI_NEXT (弥生会計 Next 27列)", "FREEE (freee会計 CSV)", "MF (マネーフォワード CSV)" };
    public IReadOnlyList<string> ExportEncodingOptions { get; } = new string[] { "SJIS (Shift-JIS CP932・弥生推奨)", "UTF-8 (BOM付)" };

    public ObservableCollection<string> ExportBatchOptions { get; } = new ObservableCollection<string> { "全件 (すべての確認済仕訳)" };
    public ObservableCollection<ExportJobRecord> ExportJobs { get; } = new ObservableCollection<ExportJobRecord>();

    public event Action<ClientCompany>? ClientCreated;
    public event Action<ClientCompany>? ClientUpdated;
    public event Action<ClientCompany>? RequestSelectClient;
    public event Action<ClientCompany>? RequestOpenClientWorkspace;
    public Func<bool>? CanCreateNewClient { get; set; }
    public Func<string, string?, bool, string?, int, System.Threading.Tasks.Task<string?>>? ExecuteExportCallbackAsync { get; set; }

    /// <summary>
    /// The service is used only for persisting and creating clients. Batches, export jobs and audit
    /// entries go through static stores instead.
    /// </summary>
    public ClientSettingsViewModel(ReceiptProcessingService service)
    {
        _service = service;
    }

    /// <summary>
    /// Copies the sequence with ToList so later changes to the caller's collection do not affect
    /// filtering until the next sync.
    /// </summary>
    public void SyncClientList(IEnumerable<ClientCompany> clients)
    {
        _allClients = clients.ToList();
        ApplyClientListFilter();
    }

    partial void OnClientListSearchKeywordChanged(string value)
    {
        ApplyClientListFilter();
    }

    /// <summary>
    /// Clears and refills FilteredClients. A blank or whitespace keyword shows every client.
    /// Otherwise a client is kept when its name, company code or corporate number contains the
    /// trimmed keyword, ignoring case. For example, "a00" matches code "A002".
    /// </summary>
    public void ApplyClientListFilter()
    {
        FilteredClients.Clear();
        var keyword = (ClientListSearchKeyword ?? string.Empty).Trim();

        foreach (var c in _allClients)
        {
            if (string.IsNullOrWhiteSpace(keyword) ||
                c.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                c.CompanyCode.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                c.CorporateNumber.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                FilteredClients.Add(c);
            }
        }
    }

    /// <summary>
    /// The tab index arrives as a string, such as a command parameter from the view. Text that is
    /// not an integer leaves the current tab unchanged.
    /// </summary>
    [RelayCommand]
    public void SwitchClientSubTab(string indexStr)
    {
        if (int.TryParse(indexStr, out var idx))
        {
            SelectedClientSubTabIndex = idx;
        }
    }

    [RelayCommand]
    public void OpenClientInWorkspace(ClientCompany? client)
    {
        // A null argument falls back to the bound client, so the command also works from the
        // detail view without a parameter. If both are null, nothing happens.
        var target = client ?? _boundClient;
        if (target == null) return;
        RequestOpenClientWorkspace?.Invoke(target);
    }

    [RelayCommand]
    public void EditClientDetail(ClientCompany? client)
    {
        var target = client ?? _boundClient;
        if (target == null) return;
        RequestSelectClient?.Invoke(target);
        LoadFromClient(target);
        SelectedClientSubTabIndex = 1;
    }

    [RelayCommand]
    public void OpenClientExports(ClientCompany? client)
    {
        var target = client ?? _boundClient;
        if (target == null) return;
        RequestSelectClient?.Invoke(target);
        LoadFromClient(target);
        SelectedClientSubTabIndex = 2; // 弥生経理・出力管理
    }

    /// <summary>
    /// Any status other than SUSPENDED, including an empty one, becomes SUSPENDED, and SUSPENDED
    /// becomes ACTIVE. The client is saved before the list, events and audit log are updated, so
    /// they reflect the persisted status.
    /// </summary>
    [RelayCommand]
    public async Task ToggleClientStatusAsync(ClientCompany? client)
    {
        var target = client ?? _boundClient;
        if (target == null) return;

        target.Status = string.Equals(target.Status, "SUSPENDED", StringComparison.OrdinalIgnoreCase) ? "ACTIVE" : "SUSPENDED";
        await _service.SaveClientAsync(target);

        // Refreshes the status dropdown only when the toggled client is the one being edited.
        // Otherwise the form would show another client's status.
        if (_boundClient?.Id == target.Id)
        {
            ClientStatusOption = MatchOptionPrefix(ClientStatusOptions, target.Status);
        }

        ApplyClientListFilter();
        ClientUpdated?.Invoke(target);
        // Doubled braces in the interpolated string produce literal JSON braces. The name goes
        // through AuditLogStore.JsonText, while the status is inserted as-is.
        AuditLogStore.Append("CLIENT_UPDATED", "client", target.CompanyCode, $"{{\"name\":\"{AuditLogStore.JsonText(target.Name)}\",\"status\":\"{target.Status}\"}}", target.Id);
        SaveStatusMessage = target.Status == "ACTIVE" ? $"▶ 顧問先 [{target.Name}] のステータスを「有効 (ACTIVE)」に再開しました。" : $"⏸ 顧問先 [{target.Name}] のステータスを「停止中 (SUSPENDED)」に変更しました。";
    }

    /// <summary>从当前的顾问先选択加载されるため、弥生出力を含むすべての設定の読込</summary>
    public void LoadFromClient(ClientCompany client)
    {
        // The client is bound before the properties are assigned. As a result, assigning
        // YayoiTargetEdition below runs OnYayoiTargetEditionChanged against this client whenever
        // the value differs from the previous one.
        _boundClient = client;
        CompanyCode = client.CompanyCode;
        CompanyName = client.Name;
        CorporateNumber = client.CorporateNumber;
        IndustryType = client.IndustryType;
        // A blank stored status is treated as ACTIVE, so the dropdown shows "ACTIVE (有効)".
        ClientStatusOption = MatchOptionPrefix(ClientStatusOptions, string.IsNullOrWhiteSpace(client.Status) ? "ACTIVE" : client.Status);
        AccountingPeriodStart = client.AccountingPeriodStart ?? string.Empty;
        CheckAccountingPeriod = client.CheckAccountingPeriod;
        ConfidenceThreshold = client.ConfidenceThreshold;
        LockedPeriodsCsv = client.LockedPeriodsCsv;

        // Each stored code is widened to its display option. For example, "SIMPLIFIED" becomes
        // "SIMPLIFIED (簡易課税)", and an unknown code falls back to the list's first entry.
        TaxSystemType = MatchOptionPrefix(TaxSystemOptions, client.TaxSystemType);
        TaxInputMethod = MatchOptionPrefix(TaxInputOptions, client.TaxInputMethod);
        YayoiTargetEdition = MatchOptionPrefix(YayoiEditionOptions, client.YayoiTargetEdition);
        ExportDateFormat = MatchOptionPrefix(DateFormatOptions, client.ExportDateFormat);
        JournalAggregationMode = MatchOptionPrefix(AggregationOptions, client.JournalAggregationMode);
        CompositeVoucherStyle = MatchOptionPrefix(CompositeStyleOptions, client.CompositeVoucherStyle);
        SingleVoucherFlag = MatchOptionPrefix(SingleFlagOptions, client.SingleVoucherFlag);

        ExportDebitSubAccount = client.ExportDebitSubAccount ?? string.Empty;
        ExportDebitDepartment = client.ExportDebitDepartment ?? string.Empty;
        ExportCreditSubAccount = client.ExportCreditSubAccount ?? string.Empty;
        ExportCreditDepartment = client.ExportCreditDepartment ?? string.Empty;
        ExportGeneratedBy = client.ExportGeneratedBy ?? string.Empty;

        // 独自テンプレ策略
        UseCustomPolicy = client.UseCustomPolicy;
        CustomDescriptionTemplate = client.CustomDescriptionTemplate ?? string.Empty;
        CustomMaxSummaryLength = client.CustomMaxSummaryLength;
        CustomPointHandlingMode = MatchOptionPrefix(PointModeOptions, client.CustomPointHandlingMode);
        CustomDefaultFallbackCategory = client.CustomDefaultFallbackCategory ?? string.Empty;

        // Sets the export format from the stored edition directly: only an exact "YAYOI_NEXT"
        // selects the Next option, and every other value selects the desktop option.
        ExportFormatChoice = client.YayoiTargetEdition == "YAYOI_NEXT" ? ExportFormatOptions[1] : ExportFormatOptions[0];

        RefreshExportBatchesAndHistory(client.Id);
        SaveStatusMessage = $"已加载顾问先 [{client.Name}] 的税制、弥生导出与记账策略配置";
    }

    /// <summary>
    /// Rebuilds both export lists for one client. The batch dropdown always starts with the
    /// all-entries option, followed by that client's upload batches newest first as "BatchNo
    /// (Memo)". The choice is then reset to the all-entries option.
    /// </summary>
    public void RefreshExportBatchesAndHistory(Guid clientId)
    {
        ExportBatchOptions.Clear();
        ExportBatchOptions.Add("全件 (すべての確認済仕訳)");
        var batches = UploadBatchStore.LoadAll().Where(b => b.ClientId == clientId).OrderByDescending(b => b.CreatedAt).ToList();
        foreach (var b in batches)
        {
            ExportBatchOptions.Add($"{b.BatchNo} ({b.Memo})");
        }
        ExportBatchChoice = ExportBatchOptions[0];

        ExportJobs.Clear();
        // Jobs are added in the order the store returns them.
        var jobs = ExportJobStore.LoadForClient(clientId);
        foreach (var j in jobs)
        {
            ExportJobs.Add(j);
        }
    }

    /// <summary>
    /// Translates the dropdown choices into callback arguments and always requests version 1. For
    /// example, "YAYOI_NEXT (弥生会計 Next 27列)" gives format "YAYOI" and edition "YAYOI_NEXT". "FREEE
    /// (freee会計 CSV)" gives format "FREEE" and a null edition.
    /// </summary>
    [RelayCommand]
    public async Task ExecuteCustomExportAsync()
    {
        if (_boundClient == null || ExecuteExportCallbackAsync == null) return;

        var formatCode = ExtractCode(ExportFormatChoice);
        var format = formatCode switch
        {
            "FREEE" => "FREEE",
            "MF" => "MF",
            _ => "YAYOI"
        };
        var yayoiEdition = formatCode is "YAYOI_NEXT" or "YAYOI_DESKTOP" ? formatCode : null;
        var useUtf8 = ExportEncodingChoice.StartsWith("UTF-8", StringComparison.OrdinalIgnoreCase);
        // The all-entries choice maps to a null batch number. Any other choice maps to its first
        // token, which is the batch number placed before the memo.
        var batchNo = ExportBatchChoice.StartsWith("全件", StringComparison.Ordinal) ? null : ExtractCode(ExportBatchChoice);
        
        var path = await ExecuteExportCallbackAsync.Invoke(format, batchNo, useUtf8, yayoiEdition, 1);
        // A null or blank path from the callback leaves the history and status message untouched.
        if (!string.IsNullOrWhiteSpace(path))
        {
            RefreshExportBatchesAndHistory(_boundClient.Id);
            SaveStatusMessage = $"✓ 出力ジョブ完了: [{formatCode} / {(useUtf8 ? "UTF-8" : "SJIS")}] ➔ {path}";
        }
    }

    [RelayCommand]
    public void MarkExportImportedOk(ExportJobRecord? job)
    {
        if (job == null || _boundClient == null) return;
        job.ImportStatus = "IMPORTED_OK";
        job.ImportErrorNote = string.Empty;
        ExportJobStore.UpdateRecord(job);
        RefreshExportBatchesAndHistory(_boundClient.Id);
        SaveStatusMessage = $"✓ 出力履歴 [{job.ExportNo}] を「弥生会計への導入成功 (IMPORTED_OK)」として記録しました。";
    }

    [RelayCommand]
    public void MarkExportImportFailed(ExportJobRecord? job)
    {
        if (job == null || _boundClient == null) return;
        job.ImportStatus = "IMPORT_FAILED";
        // An empty note input falls back to a generic message. Otherwise the trimmed input is
        // stored.
        job.ImportErrorNote = string.IsNullOrWhiteSpace(ImportErrorNoteInput) ? "弥生インポート時にエラー発生" : ImportErrorNoteInput.Trim();
        ExportJobStore.UpdateRecord(job);
        RefreshExportBatchesAndHistory(_boundClient.Id);
        SaveStatusMessage = $"⚠ 出力履歴 [{job.ExportNo}] に導入失敗理由「{job.ImportErrorNote}」を記録しました。";
    }

    /// <summary>
    /// Re-runs an existing job with the same format, encoding and batch, asking for the next
    /// version. For example, a job at version 3 is re-exported as version 4. The job's Format is
    /// mapped with the same rules as the custom export.
    /// </summary>
    [RelayCommand]
    public async Task ReExportJobAsync(ExportJobRecord? job)
    {
        if (job == null || _boundClient == null || ExecuteExportCallbackAsync == null) return;
        
        var format = job.Format switch
        {
            "FREEE" => "FREEE",
            "MF" => "MF",
            _ => "YAYOI"
        };
        var yayoiEdition = job.Format is "YAYOI_NEXT" or "YAYOI_DESKTOP" ? job.Format : null;
        var useUtf8 = string.Equals(job.Encoding, "UTF-8", StringComparison.OrdinalIgnoreCase);
        // A stored batch number of "全件" means all entries and is passed as null.
        var batchNo = job.BatchNo == "全件" ? null : job.BatchNo;
        
        var newVersion = job.Version + 1; // 自動インクリメント
        var path = await ExecuteExportCallbackAsync.Invoke(format, batchNo, useUtf8, yayoiEdition, newVersion);
        if (!string.IsNullOrWhiteSpace(path))
        {
            RefreshExportBatchesAndHistory(_boundClient.Id);
            SaveStatusMessage = $"🔄 [{job.ExportNo}] の再出力 (v{newVersion}) を実行しました: {path}";
        }
    }

    /// <summary>
    /// Reveals the job's file in the system file browser. Only macOS and Windows are handled, and
    /// any exception from starting the process is swallowed so the command never throws.
    /// </summary>
    [RelayCommand]
    public void OpenExportJobFile(ExportJobRecord? job)
    {
        if (job == null || string.IsNullOrWhiteSpace(job.FilePath)) return;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // ファイルが存在すれば Finder で選択表示、なければ親フォルダを開く
                if (File.Exists(job.FilePath))
                {
                    // ArgumentList passes the path as a single argument, so spaces in it need no
                    // quoting. The "-R" option reveals the file instead of opening it.
                    Process.Start(new ProcessStartInfo("open") { ArgumentList = { "-R", job.FilePath }, UseShellExecute = false });
                }
                else
                {
                    var dir = Path.GetDirectoryName(job.FilePath);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        Process.Start(new ProcessStartInfo("open") { ArgumentList = { dir }, UseShellExecute = false });
                    }
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                // Here the path is embedded in one argument string, so it is wrapped in quotes for
                // explorer's /select switch.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{job.FilePath}\"") { UseShellExecute = true });
            }
        }
        catch { /* ignore */ }
    }

    [RelayCommand]
    public async Task SaveClientSettingsAsync()
    {
        if (_boundClient == null) return;

        _boundClient.CompanyCode = CompanyCode.Trim();
        _boundClient.Name = CompanyName.Trim();
        _boundClient.CorporateNumber = CorporateNumber.Trim();
        _boundClient.IndustryType = IndustryType;
        _boundClient.Status = ExtractCode(ClientStatusOption);
        _boundClient.AccountingPeriodStart = AccountingPeriodStart.Trim();
        _boundClient.CheckAccountingPeriod = CheckAccountingPeriod;
        _boundClient.ConfidenceThreshold = ConfidenceThreshold;
        _boundClient.LockedPeriodsCsv = LockedPeriodsCsv.Trim();

        _boundClient.TaxSystemType = ExtractCode(TaxSystemType);
        _boundClient.TaxInputMethod = ExtractCode(TaxInputMethod);
        // Builds the combined tax label from the two codes. For example, SIMPLIFIED with
        // TAX_EXCLUDED gives "簡易課税（税抜）". Any type other than SIMPLIFIED or EXEMPT is labelled
        // 原則課税, and any method other than TAX_EXCLUDED is labelled 税込.
        _boundClient.TaxSystem = $"{(_boundClient.TaxSystemType == "SIMPLIFIED" ? "簡易課税" : _boundClient.TaxSystemType == "EXEMPT" ? "免税" : "原則課税")}（{(_boundClient.TaxInputMethod == "TAX_EXCLUDED" ? "税抜" : "税込")}）";
        _boundClient.YayoiTargetEdition = ExtractCode(YayoiTargetEdition);
        _boundClient.ExportDateFormat = ExtractCode(ExportDateFormat);
        _boundClient.JournalAggregationMode = ExtractCode(JournalAggregationMode);
        // If the current value is not exactly one of the display options, the client's existing
        // style is kept instead of the form value.
        _boundClient.CompositeVoucherStyle = ExtractCode(CompositeStyleOptions.Contains(CompositeVoucherStyle) ? CompositeVoucherStyle : _boundClient.CompositeVoucherStyle);
        _boundClient.SingleVoucherFlag = ExtractCode(SingleVoucherFlag);

        _boundClient.ExportDebitSubAccount = ExportDebitSubAccount.Trim();
        _boundClient.ExportDebitDepartment = ExportDebitDepartment.Trim();
        _boundClient.ExportCreditSubAccount = ExportCreditSubAccount.Trim();
        _boundClient.ExportCreditDepartment = ExportCreditDepartment.Trim();
        _boundClient.ExportGeneratedBy = ExportGeneratedBy.Trim();

        // 独自テンプレ策略の保存
        _boundClient.UseCustomPolicy = UseCustomPolicy;
        _boundClient.CustomDescriptionTemplate = CustomDescriptionTemplate.Trim();
        _boundClient.CustomMaxSummaryLength = CustomMaxSummaryLength;
        _boundClient.CustomPointHandlingMode = ExtractCode(CustomPointHandlingMode);
        _boundClient.CustomDefaultFallbackCategory = CustomDefaultFallbackCategory.Trim();

        await _service.SaveClientAsync(_boundClient);
        ApplyClientListFilter();
        ClientUpdated?.Invoke(_boundClient);

        AuditLogStore.Append("CLIENT_UPDATED", "client", _boundClient.CompanyCode, $"{{\"name\":\"{AuditLogStore.JsonText(_boundClient.Name)}\",\"taxSystem\":\"{_boundClient.TaxSystem}\",\"yayoi\":\"{_boundClient.YayoiTargetEdition}\"}}", _boundClient.Id);
        SaveStatusMessage = $"✓ 已保存顾问先 [{_boundClient.Name}] 的全部设置（税制: {_boundClient.TaxSystem} | 弥生: {_boundClient.YayoiTargetEdition}）";
    }

    [RelayCommand]
    public async Task CreateNewClientAsync()
    {
        if (CanCreateNewClient is not null && !CanCreateNewClient())
            return;

        if (string.IsNullOrWhiteSpace(NewClientName))
        {
            SaveStatusMessage = "⚠ 请输入新顾问先的会社名！";
            return;
        }

        // A blank code falls back to "A099". Only the name is cleared afterwards, so the code
        // field keeps its last value.
        var created = new ClientCompany
        {
            CompanyCode = string.IsNullOrWhiteSpace(NewClientCode) ? "A099" : NewClientCode.Trim(),
            Name = NewClientName.Trim(),
            TaxSystem = "原則課税（税込）"
        };

        await _service.CreateClientAsync(created);
        NewClientName = string.Empty;
        SaveStatusMessage = $"✓ 已成功创建新顾问先 [{created.Name}] 并初始化 78 个标准勘定科目";
        ClientCreated?.Invoke(created);
    }

    private static string MatchOptionPrefix(IReadOnlyList<string> options, string code)
    {
        // Display options carry a code before the first space, so matching is by prefix and
        // case-insensitive. An unknown or empty code falls back to the first option, e.g.
        // "GENERAL" or "ACTIVE". An empty or null code matches the first option too, because every string
        // starts with "".
        return options.FirstOrDefault(o => o.StartsWith(code ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? options[0];
    }

    /// <summary>
    /// Returns the first space-separated token, e.g. "TAX_EXCLUDED (税抜経理)" gives "TAX_EXCLUDED". A
    /// value without spaces comes back unchanged, and an empty or all-space value is returned as
    /// given.
    /// </summary>
    private static string ExtractCode(string optionText)
    {
        var parts = optionText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.FirstOrDefault() ?? optionText;
    }

    partial void OnYayoiTargetEditionChanged(string value)
    {
        // 弥生版の変更時に出力形式の選択を同期する
        if (_boundClient == null) return;
        var editionCode = ExtractCode(value);
        if (!string.IsNullOrWhiteSpace(editionCode))
        {
            // Writes the edition straight onto the bound client without saving it, and tells the
            // host it changed. The export format choice follows the edition, matched ignoring
            // case.
            _boundClient.YayoiTargetEdition = editionCode;
            ExportFormatChoice = string.Equals(editionCode, "YAYOI_NEXT", StringComparison.OrdinalIgnoreCase) ? ExportFormatOptions[1] : ExportFormatOptions[0];
            ClientUpdated?.Invoke(_boundClient);
        }
    }
}
