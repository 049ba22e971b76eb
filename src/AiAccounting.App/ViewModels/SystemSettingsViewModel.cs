/*
 * Backs a settings screen that edits a persisted settings object and pushes parts of it into a
 * running AI engine router. The constructor loads DesktopAppSystemSettings once into observable
 * properties. SaveAllSettings reverses that mapping, applies license limits, reconfigures the
 * router and raises update events. The model list tracks each item's property changes so that one
 * default model is kept and flag changes are saved right away; an edit form mirrors the selected
 * model. Users and audit logs are read from their stores, and the audit list is filtered again on
 * each change. Two guard flags mute change handlers during bulk loads and flag rewrites, so any
 * such batch must set them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Core.Domain;
using AiAccounting.SmartEngine;
using Npgsql;

namespace AiAccounting.App.ViewModels;

/// <summary>
/// 系统级设置与认识引擎配置 ViewModel：通过设置页加密存储本地文件，支持填入真实 API Key 实时调用，并支持独立单机 SQLite / 事务所 PostgreSQL 分离。
/// </summary>
public partial class SystemSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Receives the route mode and the chosen online model each time
    /// RefreshModelChoicesAndSyncRouter runs, both at load and on every save.
    /// </summary>
    private readonly IAiEngineRouter _aiRouter;
    /// <summary>
    /// The one settings instance, loaded in the constructor and then changed and saved in place by
    /// every save path in this class.
    /// </summary>
    private readonly DesktopAppSystemSettings _settings;
    /// <summary>
    /// True only inside LoadFromSettingsObject, so that property handlers neither save nor refresh
    /// while fields are still being filled from disk.
    /// </summary>
    private bool _isLoadingSettings;
    /// <summary>
    /// True while this class rewrites model IsDefault or IsActive flags itself.
    /// OnModelItemPropertyChanged then ignores every event, so it neither recurses nor saves once
    /// per item.
    /// </summary>
    private bool _isUpdatingModelFlags;

    /// <summary>
    /// Raised by OpenAuditEntity with the chosen record; nothing happens when no handler is
    /// attached.
    /// </summary>
    public event Action<AuditLogRecord>? RequestOpenAuditEntity;
    /// <summary>
    /// Raised at the end of SaveAllSettings, after the file has been written.
    /// </summary>
    public event Action? EngineSettingsUpdated;
    /// <summary>
    /// Raised after SaveAllSettings and after the monitoring toggle is saved on its own.
    /// </summary>
    public event Action? HotFolderSettingsChanged;
    /// <summary>
    /// Awaited by ScanHotFolderNowAsync; the command does nothing when no handler is attached.
    /// </summary>
    public event Func<Task>? RequestManualHotFolderScan;

    // 模型矩阵动态集合
    public ObservableCollection<AiModelConfigItem> Models { get; } = new();
    /// <summary>
    /// Holds the distinct, non-blank aliases of Models in list order. It is used to validate the
    /// extraction and reasoning alias choices, and it is rebuilt only when its contents or order
    /// differ.
    /// </summary>
    public ObservableCollection<string> ModelAliasChoices { get; } = new();

    /// <summary>
    /// Choosing an item copies its fields into the Edit* properties; see
    /// OnSelectedModelItemChanged.
    /// </summary>
    [ObservableProperty] private AiModelConfigItem? _selectedModelItem;
    [ObservableProperty] private string _editModelAlias = "Google Gemini 3.5 Flash";
    [ObservableProperty] private string _editProviderType = "GEMINI";
    [ObservableProperty] private string _editEndpointUrl = "https://generativelanguage.googleapis.com/v1beta/openai/";
    [ObservableProperty] private string _editModelName = "gemini-3.5-flash";
    [ObservableProperty] private string _editApiKey = string.Empty;
    [ObservableProperty] private bool _editIsDefault = true;
    /// <summary>
    /// Set while the selected model is copied into the form, so OnEditProviderTypeChanged does not
    /// replace the item's own endpoint and model name with provider presets.
    /// </summary>
    private bool _isSyncingSelectedModel;

    /// <summary>
    /// A null selection leaves the form as it is. The try/finally clears the sync flag even if a
    /// setter throws, so later provider changes still apply their presets.
    /// </summary>
    partial void OnSelectedModelItemChanged(AiModelConfigItem? value)
    {
        if (value == null) return;
        _isSyncingSelectedModel = true;
        try
        {
            EditModelAlias = value.ModelAlias;
            EditProviderType = value.ProviderType;
            EditEndpointUrl = value.EndpointUrl;
            EditModelName = value.ModelName;
            EditApiKey = value.ApiKey;
            EditIsDefault = value.IsDefault;
        }
        finally
        {
            _isSyncingSelectedModel = false;
        }
    }

    /// <summary>
    /// Runs only for user edits, not for form syncs. It fills the provider's default endpoint and a
    /// preset model name. A provider without a preset, such as OPENAI_COMPATIBLE, keeps the current
    /// model name and only changes the endpoint.
    /// </summary>
    partial void OnEditProviderTypeChanged(string value)
    {
        if (_isSyncingSelectedModel) return;
        EditEndpointUrl = AiModelConfigItem.GetDefaultEndpointForProvider(value);
        EditModelName = value switch
        {
            "GEMINI" => "gemini-3.5-flash",
            "OPENAI" => "gpt-4o",
            "CLAUDE" => "claude-3-5-sonnet-latest",
            "QWEN_CLOUD" => "qwen-vl-max",
            "OLLAMA" => "qwen2.5-vl:7b",
            "ONNX_LOCAL" => "dbnet-svtr-jp-int8",
            _ => EditModelName
        };
    }

    // 引擎路由与认识底座
    [ObservableProperty] private int _engineRouteModeIndex = 2;
    /// <summary>
    /// The option properties here and below hold full display strings. SaveAllSettings stores only
    /// a code taken from each string's prefix, and LoadFromSettingsObject maps the code back to an
    /// option entry, so values should start with one of the listed prefixes.
    /// </summary>
    [ObservableProperty] private string _executionMode = "AGENT (全動的 Supervisor Agent 模式・推奨)";
    [ObservableProperty] private string _taxRoundingOption = "FLOOR (切捨て - 日本の実務標準)";
    [ObservableProperty] private string _extractionModelAlias = "Google Gemini 3.5 Flash";
    [ObservableProperty] private string _reasoningModelAlias = "Google Gemini 3.5 Flash";
    [ObservableProperty] private string _embeddingModelAlias = "(既定: 高速ローカル特徴量ハッシュ / API不要)";
    [ObservableProperty] private int _agentMaxIterations = 3;
    [ObservableProperty] private bool _autoRagLookup = true;
    [ObservableProperty] private bool _enableImageRefine = true;
    /// <summary>
    /// Saved as the text before the first space, for example SQLITE_LOCAL. On load it is matched
    /// back to the first option that starts with the stored code.
    /// </summary>
    [ObservableProperty] private string _vectorStoreProvider = "SQLITE_LOCAL (ローカル高速ベクトル)";
    [ObservableProperty] private string _gcpProjectId = string.Empty;
    [ObservableProperty] private string _bigQueryDataset = "ai_accounting";
    [ObservableProperty] private string _bigQueryTable = "confirmed_journals_vector";
    [ObservableProperty] private string _vertexAiLocation = "asia-northeast1";
    [ObservableProperty] private string _vertexAiEndpointId = string.Empty;

    // 记账策略模板与会计政策
    [ObservableProperty] private string _descriptionTemplate = "{vendor} {store_name} {category}";
    [ObservableProperty] private string _policyTemplatePreviewText = "セブン-イレブン 銀座店 消耗品費 [適格]";
    [ObservableProperty] private int _maxSummaryLength = 64;
    [ObservableProperty] private string _pointHandlingMode = "NET_AMOUNT (純額法 - 実支払額で計上・推奨)";
    [ObservableProperty] private string _defaultFallbackCategory = "諸経費";

    // 审计操作日志中心
    public ObservableCollection<AuditLogRecord> FilteredAuditLogs { get; } = new();
    /// <summary>
    /// Either ALL or an action code. Each change calls RefreshAuditLogs through
    /// OnAuditActionFilterChanged.
    /// </summary>
    [ObservableProperty] private string _auditActionFilter = "ALL";
    [ObservableProperty] private string _auditSearchKeyword = string.Empty;
    public IReadOnlyList<string> AuditActionFilterOptions { get; } = new[]
    {
        "ALL", "RECEIPT_REVIEWED", "RECEIPT_UNLOCKED", "EXPORT_YAYOI", "BATCH_UPLOAD", "RULE_UPDATED", "COA_UPDATED", "CLIENT_UPDATED", "USER_UPDATED"
    };

    // 员工账户与权限管理
    public ObservableCollection<DesktopUserRecord> Users { get; } = new();
    [ObservableProperty] private string _newUsername = string.Empty;
    [ObservableProperty] private string _newUserDisplayName = string.Empty;
    [ObservableProperty] private string _newUserPassword = string.Empty;
    /// <summary>
    /// Only the prefix counts: CreateUser stores ADMIN when the text starts with ADMIN and
    /// ACCOUNTANT in every other case.
    /// </summary>
    [ObservableProperty] private string _newUserRole = "ACCOUNTANT (会計担当者)";
    public IReadOnlyList<string> UserRoleOptions { get; } = new[]
    {
        "ACCOUNTANT (会計担当者)",
        "ADMIN (管理者)"
    };

    // 数据库架构分离与 PostgreSQL 配置
    [ObservableProperty] private int _databaseModeIndex = 0; // 0: 独立单机 SQLite, 1: 事务所 PostgreSQL
    [ObservableProperty] private string _localSqlitePath = string.Empty;
    [ObservableProperty] private string _postgresHost = "localhost";
    /// <summary>
    /// Nullable decimal, as a numeric input control gives. Every use treats null as 5432, then
    /// rounds and clamps to 1..65535; for example, 70000 becomes 65535 and 0 becomes 1.
    /// </summary>
    [ObservableProperty] private decimal? _postgresPort = 5432;
    [ObservableProperty] private string _postgresDatabase = "ai_accounting";
    [ObservableProperty] private string _postgresUsername = "postgres";
    /// <summary>
    /// Saved through SetPostgresPassword and read back through GetDecryptedPostgresPassword, never
    /// assigned to the settings field directly.
    /// </summary>
    [ObservableProperty] private string _postgresPassword = string.Empty;
    [ObservableProperty] private string _postgresSslMode = "Prefer";
    [ObservableProperty] private string _postgresTestResult = "未テスト";
    [ObservableProperty] private string _postgresTestButtonText = "PostgreSQL 接続テストを実行";
    public IReadOnlyList<string> PostgresSslModeOptions { get; } = new[] { "Prefer", "Require", "Disable" };

    // ファイル保存・添付ファイルストレージ設定
    [ObservableProperty] private string _attachmentStorageAlias = "ローカル暗号化ストレージ (既定)";
    [ObservableProperty] private string _attachmentStoragePath = string.Empty;
    [ObservableProperty] private string _hotFolderScannerPath = string.Empty;
    [ObservableProperty] private bool _enableHotFolderMonitoring;
    [ObservableProperty] private string _hotFolderMonitorBadgeText = "○ 監視停止中";
    [ObservableProperty] private string _hotFolderSummaryText = "未処理 (直下): 0 件  |  処理済 (Processed/): 0 件  |  エラー (Error/): 0 件";
    [ObservableProperty] private string _hotFolderLastActionText = "Hot Folder 直下に置かれたファイルが「未処理」として認識され、取込完了後に自動で Processed/YYYY-MM-DD/ フォルダへ移動されます。";
    [ObservableProperty] private string _storageTestResult = "未テスト";

    // 综合状态提示与权限
    [ObservableProperty] private string _statusBanner = "系统设置就绪：可在此配置 Gemini/OpenAI/Claude/Ollama API Key、認識エンジン、記帳ポリシー与存储路径";
    /// <summary>
    /// These flags and badge texts are set only by ApplyLicenseDatabasePolicy, apart from their
    /// defaults.
    /// </summary>
    [ObservableProperty] private bool _isFirmNetworkLicensed;
    [ObservableProperty] private bool _isSingleCompanyReadOnly = true;
    [ObservableProperty] private string _databaseLicenseBadgeText = "単機版固定 (SQLite)";
    [ObservableProperty] private string _postgresSectionBadgeText = "読み取り専用 (事務所版専用)";
    [ObservableProperty] private string _databasePolicyNoticeText = "現在のライセンスは単機版（または未認証）のため、データベースは「独立単機モード (SQLite)」に自動設定され、事務所 LAN 共有設定は読み取り専用となります。";
    /// <summary>
    /// Only OLLAMA and ONNX_LOCAL may be saved without an API key in SaveOrAddModel.
    /// </summary>
    public IReadOnlyList<string> ProviderOptions { get; } = new[]
    {
        "GEMINI", "OPENAI", "CLAUDE", "QWEN_CLOUD", "OLLAMA", "OPENAI_COMPATIBLE", "ONNX_LOCAL"
    };
    /// <summary>
    /// The selected index is cast to AiEngineMode after clamping to 0..2. Index 0 is the route that
    /// SaveAllSettings forces when the license disallows cloud recognition.
    /// </summary>
    public IReadOnlyList<string> EngineRouteOptions { get; } = new[]
    {
        "モード 1: 純オフラインローカル ONNX エンジン (完全断網・機密モード)",
        "モード 2: オンライン高精度 LLM/VLM エンジン (Gemini / OpenAI / Claude)",
        "モード 3: スマートハイブリッド自動降級 (オンライン優先 ➔ 断網時ローカル ONNX)"
    };
    public IReadOnlyList<string> ExecutionModeOptions { get; } = new[]
    {
        "AGENT (全動的 Supervisor Agent 模式・推奨)",
        "PIPELINE (単一 Pipeline 高速直行模式)"
    };
    public IReadOnlyList<string> TaxRoundingOptions { get; } = new[]
    {
        "FLOOR (切捨て - 日本の実務標準)",
        "ROUND (四捨五入)",
        "CEIL (切上げ)"
    };
    public IReadOnlyList<string> VectorStoreOptions { get; } = new[]
    {
        "SQLITE_LOCAL (ローカル高速ベクトル)",
        "PGVECTOR (PostgreSQL HNSW・本番推奨)",
        "CHROMA (組み込み Chroma)",
        "BIGQUERY (Google BigQuery Vector Search)",
        "VERTEX_AI (GCP Vertex AI Vector Search)"
    };
    public IReadOnlyList<string> PointHandlingOptions { get; } = new[]
    {
        "NET_AMOUNT (純額法 - 実支払額で計上・推奨)",
        "GROSS_AMOUNT (総額法 - 割引前総額と雑収入)"
    };
    /// <summary>
    /// Index 1 maps to StorageMode.PGSQL_FIRM_LAN when saving; any other index maps to
    /// SQLITE_CUSTOMER_LOCAL.
    /// </summary>
    public IReadOnlyList<string> DatabaseModeOptions { get; } = new[]
    {
        "モード A: 独立単機モード (SQLite + SQLCipher AES-256 暗号化)",
        "モード B: 事務所LAN協調モード (PostgreSQL センターDB)"
    };

    /// <summary>
    /// Starts at 1, so SaveAllSettings resets the shared database mode until
    /// ApplyLicenseDatabasePolicy raises this value.
    /// </summary>
    public int MaxAuthorizedSeats { get; set; } = 1;
    public bool AllowGeminiCloudByLicense { get; set; } = true;

    /// <summary>
    /// The collection handler is attached before loading, so items added by LoadFromSettingsObject
    /// get their PropertyChanged subscription. The derived displays are built only after every
    /// field is loaded.
    /// </summary>
    public SystemSettingsViewModel(IAiEngineRouter aiRouter)
    {
        _aiRouter = aiRouter;
        Models.CollectionChanged += OnModelsCollectionChanged;
        _settings = DesktopAppSystemSettings.LoadOrDefault();
        LoadFromSettingsObject();
        RefreshHotFolderStats(EnableHotFolderMonitoring);
        RefreshAuditLogs();
        LoadUsers();
        UpdatePolicyTemplatePreview();
    }

    /// <summary>
    /// Keeps exactly one PropertyChanged subscription per tracked item. It unsubscribes removed
    /// items and removes before adding on new ones, so adding the same item again never doubles the
    /// handler.
    /// </summary>
    private void OnModelsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (var item in e.OldItems.OfType<AiModelConfigItem>())
            {
                item.PropertyChanged -= OnModelItemPropertyChanged;
            }
        }
        if (e.NewItems != null)
        {
            foreach (var item in e.NewItems.OfType<AiModelConfigItem>())
            {
                item.PropertyChanged -= OnModelItemPropertyChanged;
                item.PropertyChanged += OnModelItemPropertyChanged;
            }
        }
    }

    /// <summary>
    /// Applies model flag changes made from the grid. Setting IsDefault clears it on every other
    /// model, activates the model and saves. Clearing the last default sets it back, so the list
    /// never ends up with no default. An IsActive change is saved at once.
    /// </summary>
    private void OnModelItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isLoadingSettings || _isUpdatingModelFlags) return;
        if (sender is not AiModelConfigItem changedModel) return;

        if (e.PropertyName == nameof(AiModelConfigItem.IsDefault))
        {
            _isUpdatingModelFlags = true;
            try
            {
                if (changedModel.IsDefault)
                {
                    foreach (var other in Models)
                    {
                        if (!ReferenceEquals(other, changedModel)) other.IsDefault = false;
                    }
                    changedModel.IsActive = true;
                    if (SelectedModelItem != null) EditIsDefault = SelectedModelItem.IsDefault;
                    SaveAllSettings();
                    StatusBanner = $"★ モデル [{changedModel.ModelAlias}] をデフォルト推論モデルに設定しました。";
                }
                else if (!Models.Any(m => m.IsDefault))
                {
                    // This reassignment happens while _isUpdatingModelFlags is set, so its own
                    // change event is ignored and nothing is saved.
                    changedModel.IsDefault = true;
                    if (ReferenceEquals(SelectedModelItem, changedModel)) EditIsDefault = true;
                }
            }
            finally
            {
                _isUpdatingModelFlags = false;
            }
        }
        else if (e.PropertyName == nameof(AiModelConfigItem.IsActive))
        {
            SaveAllSettings();
            StatusBanner = changedModel.IsActive 
                ? $"▶ モデル [{changedModel.ModelAlias}] を「有効」に切り替えました。" 
                : $"⏸ モデル [{changedModel.ModelAlias}] を「無効」に切り替えました。";
        }
    }

    partial void OnDescriptionTemplateChanged(string value)
    {
        UpdatePolicyTemplatePreview();
    }

    /// <summary>
    /// Fills each known placeholder with a fixed sample value and leaves unknown ones as they are.
    /// A blank template falls back to the default pattern. For example, "{tax_rate} {foo}" previews
    /// as 10% followed by the literal {foo}.
    /// </summary>
    private void UpdatePolicyTemplatePreview()
    {
        var template = string.IsNullOrWhiteSpace(DescriptionTemplate) ? "{vendor} {store_name} {category}" : DescriptionTemplate;
        var preview = template
            .Replace("{vendor}", "セブン-イレブン")
            .Replace("{store_name}", "銀座店")
            .Replace("{items}", "コピー用紙・文具")
            .Replace("{category}", "消耗品費")
            .Replace("{tax_rate}", "10%")
            .Replace("{invoice_reg_no ? '[適格]' : '[経過80%]'}", "[適格]")
            .Replace("{invoice_reg_no}", "T9011001029597");

        PolicyTemplatePreviewText = $"プレビュー出力例: 「{preview.Trim()}」";
    }

    /// <summary>
    /// Makes exactly one model the default. The preferred item wins, then the first current
    /// default, then the first item. For example, with two stored defaults only the earlier one
    /// stays default. An empty list is left untouched, and the guard flag keeps these writes from
    /// triggering saves.
    /// </summary>
    private void NormalizeSingleDefaultModel(AiModelConfigItem? preferredDefault = null)
    {
        if (Models.Count == 0) return;
        _isUpdatingModelFlags = true;
        try
        {
            AiModelConfigItem target = preferredDefault
                ?? Models.FirstOrDefault(m => m.IsDefault)
                ?? Models[0];

            foreach (var model in Models)
            {
                model.IsDefault = ReferenceEquals(model, target);
            }

            if (SelectedModelItem != null)
            {
                EditIsDefault = SelectedModelItem.IsDefault;
            }
        }
        finally
        {
            _isUpdatingModelFlags = false;
        }
    }

    /// <summary>
    /// Falls back to the selected model when no argument is given. The flip itself triggers
    /// OnModelItemPropertyChanged, which saves and updates the banner.
    /// </summary>
    [RelayCommand]
    public void ToggleModelActive(AiModelConfigItem? model)
    {
        var target = model ?? SelectedModelItem;
        if (target == null) return;
        target.IsActive = !target.IsActive;
    }

    /// <summary>
    /// Saves explicitly, because the flag writes inside NormalizeSingleDefaultModel are muted by
    /// the guard flag and would not persist on their own.
    /// </summary>
    [RelayCommand]
    public void SetDefaultModel(AiModelConfigItem? model)
    {
        var target = model ?? SelectedModelItem;
        if (target == null) return;
        target.IsActive = true;
        NormalizeSingleDefaultModel(target);
        SelectedModelItem = target;
        EditIsDefault = true;
        SaveAllSettings();
        StatusBanner = $"★ モデル [{target.ModelAlias}] をデフォルト推論モデルに設定しました。";
    }

    /// <summary>
    /// Refuses to delete the last remaining model. After removal it normalizes again, so deleting
    /// the default hands the default to the first model.
    /// </summary>
    [RelayCommand]
    public void DeleteModel(AiModelConfigItem? model)
    {
        var target = model ?? SelectedModelItem;
        if (target == null) return;
        if (Models.Count <= 1)
        {
            StatusBanner = "⚠ 最低 1 つのモデル設定を残す必要があります。";
            return;
        }

        Models.Remove(target);
        NormalizeSingleDefaultModel();
        SelectedModelItem = Models.FirstOrDefault();
        SaveAllSettings();
        StatusBanner = $"🗑 モデル [{target.ModelAlias}] を削除しました。";
    }

    /// <summary>
    /// A blank argument becomes ALL and any other is upper-cased. Assigning the property triggers a
    /// refresh through OnAuditActionFilterChanged.
    /// </summary>
    [RelayCommand]
    public void SetAuditActionFilter(string? action)
    {
        AuditActionFilter = string.IsNullOrWhiteSpace(action) ? "ALL" : action.ToUpperInvariant();
    }

    [RelayCommand]
    public void RefreshAuditLogs()
    {
        FilteredAuditLogs.Clear();
        var records = AuditLogStore.LoadAll();
        var keyword = (AuditSearchKeyword ?? string.Empty).Trim();
        foreach (var r in records)
        {
            if (!string.IsNullOrWhiteSpace(AuditActionFilter) && AuditActionFilter != "ALL" && !string.Equals(r.Action, AuditActionFilter, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                var match = r.Action.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                            r.EntityId.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                            r.ActorName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                            r.DiffSummary.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                if (!match) continue;
            }
            FilteredAuditLogs.Add(r);
        }
    }

    [RelayCommand]
    public void OpenAuditEntity(AuditLogRecord? record)
    {
        if (record == null) return;
        RequestOpenAuditEntity?.Invoke(record);
    }

    private void LoadUsers()
    {
        Users.Clear();
        foreach (var usr in DesktopUserStore.LoadAll())
        {
            Users.Add(usr);
        }
    }

    [RelayCommand]
    public void CreateUser()
    {
        if (string.IsNullOrWhiteSpace(NewUsername) || string.IsNullOrWhiteSpace(NewUserDisplayName))
        {
            StatusBanner = "⚠ ユーザーID と 表示名 を入力してください。";
            return;
        }
        if (Users.Any(u => string.Equals(u.Username, NewUsername.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            StatusBanner = $"⚠ ユーザーID [{NewUsername.Trim()}] は既に登録されています。";
            return;
        }

        string roleValue = NewUserRole.StartsWith("ADMIN", StringComparison.OrdinalIgnoreCase) ? "ADMIN" : "ACCOUNTANT";
        var usr = new DesktopUserRecord
        {
            Username = NewUsername.Trim(),
            DisplayName = NewUserDisplayName.Trim(),
            Role = roleValue,
            IsActive = true,
            CreatedAt = DateTime.Now,
            LastLoginAt = null,
            PasswordHash = string.IsNullOrWhiteSpace(NewUserPassword) ? "" : DesktopUserStore.HashPassword(NewUserPassword)
        };
        Users.Add(usr);
        DesktopUserStore.SaveAll(Users);
        // The JSON is built by hand. Only the display name is free text, so only it goes through
        // JsonText; the role is always ADMIN or ACCOUNTANT.
        AuditLogStore.Append("USER_UPDATED", "user", usr.Username, $"{{\"action\":\"CREATED\",\"displayName\":\"{AuditLogStore.JsonText(usr.DisplayName)}\",\"role\":\"{usr.Role}\"}}");
        RefreshAuditLogs();
        NewUsername = string.Empty;
        NewUserDisplayName = string.Empty;
        NewUserPassword = string.Empty;
        StatusBanner = $"✓ 担当者アカウント [{usr.Username} ({usr.DisplayName})] ({usr.RoleBadgeText}) を作成しました。";
    }

    /// <summary>
    /// The account named admin, in any case, cannot be deactivated, but it can be reactivated if it
    /// is already inactive. Each flip saves the full user list and logs the new state.
    /// </summary>
    [RelayCommand]
    public void ToggleUserActive(DesktopUserRecord? user)
    {
        if (user == null) return;
        if (string.Equals(user.Username, "admin", StringComparison.OrdinalIgnoreCase) && user.IsActive)
        {
            StatusBanner = "⚠ デフォルトのシステム管理者 (admin) は無効化できません。";
            return;
        }
        user.IsActive = !user.IsActive;
        DesktopUserStore.SaveAll(Users);
        AuditLogStore.Append("USER_UPDATED", "user", user.Username, $"{{\"isActive\":{user.IsActive.ToString().ToLowerInvariant()}}}");
        RefreshAuditLogs();
        StatusBanner = user.IsActive ? $"▶ ユーザー [{user.Username}] を「有効」に切り替えました。" : $"⏸ ユーザー [{user.Username}] を「無効」に切り替えました。";
    }

    /// <summary>
    /// The admin account can never be removed, whatever its state. Any other user is removed, saved
    /// and logged.
    /// </summary>
    [RelayCommand]
    public void DeleteUser(DesktopUserRecord? user)
    {
        if (user == null) return;
        if (string.Equals(user.Username, "admin", StringComparison.OrdinalIgnoreCase))
        {
            StatusBanner = "⚠ デフォルトのシステム管理者 (admin) は削除できません。";
            return;
        }
        Users.Remove(user);
        DesktopUserStore.SaveAll(Users);
        AuditLogStore.Append("USER_UPDATED", "user", user.Username, "{\"action\":\"DELETED\"}");
        RefreshAuditLogs();
        StatusBanner = $"🗑 ユーザー [{user.Username}] を削除しました。";
    }

    /// <summary>
    /// Counts come from the service for the current path. The argument only chooses the badge text
    /// and does not start or stop monitoring.
    /// </summary>
    public void RefreshHotFolderStats(bool isMonitoringActive)
    {
        var (pending, processed, error) = AiAccounting.App.Services.HotFolderMonitorService.GetFolderStats(HotFolderScannerPath);
        HotFolderMonitorBadgeText = isMonitoringActive ? "● 自動監視中 (稼働)" : "○ 監視停止中";
        HotFolderSummaryText = $"未処理 (Hot Folder直下): {pending} 件  |  処理済 (Processed/): {processed} 件  |  エラー (Error/): {error} 件";
    }

    [RelayCommand]
    public async Task ScanHotFolderNowAsync()
    {
        if (RequestManualHotFolderScan != null)
        {
            await RequestManualHotFolderScan();
        }
    }

    /// <summary>
    /// Creates the Processed folder first, so opening it cannot fail just because no file has been
    /// processed yet.
    /// </summary>
    [RelayCommand]
    public void OpenProcessedHotFolder()
    {
        if (string.IsNullOrWhiteSpace(HotFolderScannerPath))
        {
            StatusBanner = "⚠ Hot Folder パスが未設定です。";
            return;
        }
        var processedDir = AiAccounting.App.Services.HotFolderMonitorService.GetProcessedFolderPath(HotFolderScannerPath.Trim());
        Directory.CreateDirectory(processedDir);
        OpenPathInFinder(processedDir);
    }

    partial void OnAuditActionFilterChanged(string value)
    {
        RefreshAuditLogs();
    }

    partial void OnAuditSearchKeywordChanged(string value)
    {
        RefreshAuditLogs();
    }

    /// <summary>
    /// Saves the form as a model: it updates the entry whose alias matches after trimming, ignoring
    /// case, or else adds a new one. Cloud providers need an API key. The flag writes run under the
    /// guard so none of them saves alone; one normalize and one SaveAllSettings follow.
    /// </summary>
    [RelayCommand]
    public void SaveOrAddModel()
    {
        if (string.IsNullOrWhiteSpace(EditModelAlias) || string.IsNullOrWhiteSpace(EditModelName))
        {
            StatusBanner = "⚠ 请填写モデルエイリアス（显示名）与モデル名！";
            return;
        }
        if (EditProviderType is not ("OLLAMA" or "ONNX_LOCAL") && string.IsNullOrWhiteSpace(EditApiKey))
        {
            StatusBanner = $"⚠ 云端模型 [{EditProviderType}] 需要填入有效的 API Key！";
            return;
        }

        _isUpdatingModelFlags = true;
        try
        {
            if (EditIsDefault)
            {
                foreach (var existing in Models)
                {
                    existing.IsDefault = false;
                }
            }

            var existingModel = Models.FirstOrDefault(m => string.Equals(m.ModelAlias, EditModelAlias.Trim(), StringComparison.OrdinalIgnoreCase));
            if (existingModel != null)
            {
                existingModel.ProviderType = EditProviderType;
                existingModel.EndpointUrl = EditEndpointUrl.Trim();
                existingModel.ModelName = EditModelName.Trim();
                existingModel.ApiKey = EditApiKey.Trim();
                existingModel.IsDefault = EditIsDefault;
                existingModel.IsActive = true;
                existingModel.LastPingStatus = "● 設定済 (未検証)";
                // Reassigning the selection copies the just-trimmed values back into the form
                // through OnSelectedModelItemChanged.
                SelectedModelItem = existingModel;
            }
            else
            {
                var newModel = new AiModelConfigItem
                {
                    ModelAlias = EditModelAlias.Trim(),
                    ProviderType = EditProviderType,
                    EndpointUrl = EditEndpointUrl.Trim(),
                    ModelName = EditModelName.Trim(),
                    ApiKey = EditApiKey.Trim(),
                    IsDefault = EditIsDefault,
                    IsActive = true,
                    LastPingStatus = "● 設定済 (未検証)"
                };
                // Adding raises CollectionChanged, which attaches the property handler to the new
                // item.
                Models.Add(newModel);
                SelectedModelItem = newModel;
            }
        }
        finally
        {
            _isUpdatingModelFlags = false;
        }

        // A new default becomes the only default. When the form is not marked default, the first
        // existing default is kept, or the first model if none remains.
        NormalizeSingleDefaultModel(EditIsDefault ? SelectedModelItem : null);
        SaveAllSettings();
        StatusBanner = $"✓ 已保存模型 [{EditModelAlias}] 与 API Key 配置，并实时同步至 AI 引擎！";
    }

    /// <summary>
    /// Tests the selected model, else the default, else the first. Form values are copied onto the
    /// target only when its alias matches the form's alias, so unsaved edits to that model are what
    /// gets tested. The ping result is then saved.
    /// </summary>
    [RelayCommand]
    public async Task PingSelectedModelAsync()
    {
        var target = SelectedModelItem ?? Models.FirstOrDefault(m => m.IsDefault) ?? Models.FirstOrDefault();
        if (target == null) return;

        if (string.Equals(target.ModelAlias, EditModelAlias?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(EditProviderType)) target.ProviderType = EditProviderType.Trim();
            if (!string.IsNullOrWhiteSpace(EditEndpointUrl)) target.EndpointUrl = EditEndpointUrl.Trim();
            if (!string.IsNullOrWhiteSpace(EditModelName)) target.ModelName = EditModelName.Trim();
            target.ApiKey = (EditApiKey ?? string.Empty).Trim();
        }
        SelectedModelItem = target;

        target.LastPingStatus = "診断中...";
        StatusBanner = $"⏳ 模型 [{target.ModelAlias}] ({target.ProviderType}) 正在执行 API 连通性探测...";
        var (ok, elapsedMs, status) = await GeminiReceiptExtractor.PingModelAsync(target);
        target.LastPingStatus = status;

        StatusBanner = ok
            ? $"✓ 模型 [{target.ModelAlias}] ({target.ProviderType}) 连通性就绪：{target.LastPingStatus}"
            : $"⚠ 模型 [{target.ModelAlias}] ({target.ProviderType}) 连通性测试未通过：{target.LastPingStatus}";

        // Only the model list and the theme are updated before saving. Other settings fields keep
        // their last saved values, so unsaved edits elsewhere on the page are not written here.
        _settings.Models = Models.ToList();
        _settings.UiThemeMode = DesktopAppSystemSettings.LoadOrDefault().UiThemeMode;
        _settings.Save();
    }

    /// <summary>
    /// Assigning DescriptionTemplate refreshes the preview through OnDescriptionTemplateChanged.
    /// </summary>
    [RelayCommand]
    public void ApplyPolicyTemplatePreset(string? template)
    {
        DescriptionTemplate = template!;
        StatusBanner = "已应用摘要动态模板预设: " + template;
    }

    /// <summary>
    /// Input that does not parse as an integer is ignored and the current length is kept.
    /// </summary>
    [RelayCommand]
    public void ApplySummaryLengthPreset(string? lengthStr)
    {
        if (int.TryParse(lengthStr, out var length))
        {
            MaxSummaryLength = length;
        }
    }

    /// <summary>
    /// Tests the current form values, not the saved ones. A blank database or user becomes
    /// postgres, and an unparsable SSL mode becomes Prefer. The connection uses 4-second timeouts
    /// with pooling off, so each test opens a new connection. Success needs a SELECT 1 round trip;
    /// any exception is shown as its message.
    /// </summary>
    [RelayCommand]
    public async Task TestPostgresConnectionAsync()
    {
        if (string.IsNullOrWhiteSpace(PostgresHost))
        {
            PostgresTestResult = "✗ ホスト / IP が未入力です";
            StatusBanner = "⚠ PostgreSQL のホスト名またはサーバー IP アドレスを入力してください。";
            return;
        }

        // For example, a port of 5432.6 rounds to 5433, and an empty field gives 5432.
        int usedPort = Math.Clamp((int)Math.Round(PostgresPort ?? 5432), 1, 65535);
        var usedHost = PostgresHost.Trim();
        var usedDb = string.IsNullOrWhiteSpace(PostgresDatabase) ? "postgres" : PostgresDatabase.Trim();
        var usedUser = string.IsNullOrWhiteSpace(PostgresUsername) ? "postgres" : PostgresUsername.Trim();
        var sslMode = Enum.TryParse<SslMode>(PostgresSslMode, ignoreCase: true, out var parsedSsl) ? parsedSsl : SslMode.Prefer;

        PostgresTestButtonText = "接続確認中...";
        PostgresTestResult = $"接続テスト中 ({usedHost}:{usedPort})...";
        StatusBanner = $"PostgreSQL サーバー ({usedHost}:{usedPort}/{usedDb}) へ接続テストを実行しています...";

        try
        {
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = usedHost,
                Port = usedPort,
                Database = usedDb,
                Username = usedUser,
                Password = PostgresPassword ?? string.Empty,
                SslMode = sslMode,
                Timeout = 4,
                CommandTimeout = 4,
                Pooling = false
            };

            var sw = Stopwatch.StartNew();
            // await using disposes the command and connection even when opening or the query
            // throws into the catch below.
            await using var conn = new NpgsqlConnection(csb.ConnectionString);
            await conn.OpenAsync();

            await using var cmd = new NpgsqlCommand("SELECT 1;", conn);
            await cmd.ExecuteScalarAsync();
            sw.Stop();

            // Raised to at least 1 ms, so a very fast local round trip does not show 0ms.
            var elapsed = Math.Max(1, sw.ElapsedMilliseconds);
            PostgresTestResult = $"✓ OK ({elapsed}ms · PG v{conn.PostgreSqlVersion})";
            StatusBanner = $"✓ PostgreSQL 接続テスト成功: {usedHost}:{usedPort}/{usedDb} (応答時間: {elapsed}ms, PostgreSQL {conn.PostgreSqlVersion})";
        }
        catch (Exception ex)
        {
            PostgresTestResult = $"✗ NG ({ex.Message})";
            StatusBanner = $"✗ PostgreSQL 接続テスト失敗 ({usedHost}:{usedPort}/{usedDb}): {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, so the button label never stays on the in-progress
            // text.
            PostgresTestButtonText = "PostgreSQL 接続テストを実行";
        }
    }

    /// <summary>
    /// Checks that the folder can be written to. It creates the folder, then writes and deletes a
    /// probe file. Any exception, including one from a blank path, is shown as an NG result.
    /// </summary>
    [RelayCommand]
    public void TestStorageConnection()
    {
        try
        {
            var sw = Stopwatch.StartNew();
            Directory.CreateDirectory(AttachmentStoragePath);
            var probeFile = Path.Combine(AttachmentStoragePath, ".write_probe.tmp");
            File.WriteAllText(probeFile, "OK");
            File.Delete(probeFile);
            sw.Stop();

            StorageTestResult = $"OK ({Math.Max(1L, sw.ElapsedMilliseconds)}ms・書込可)";
            StatusBanner = $"✓ ストレージ接続テスト成功: {AttachmentStoragePath} [{StorageTestResult}]";
        }
        catch (Exception ex)
        {
            StorageTestResult = "NG (" + ex.Message + ")";
            StatusBanner = "✗ ストレージ接続エラー: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens a folder in the platform's file manager and creates it first when missing. A path with
    /// an extension is treated as a file: on macOS an existing file is revealed with open -R, and
    /// elsewhere its parent folder is opened. Launch errors go to the banner.
    /// </summary>
    [RelayCommand]
    public void OpenPathInFinder(string targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            StatusBanner = "⚠ パスが未設定のためフォルダを開けません。";
            return;
        }

        try
        {
            var path = targetPath.Trim();
            // For example, /data/scan.pdf opens /data, while /data/inbox opens itself.
            var directoryToOpen = Path.HasExtension(path) ? Path.GetDirectoryName(path) : path;
            if (!string.IsNullOrWhiteSpace(directoryToOpen) && !Directory.Exists(directoryToOpen))
            {
                Directory.CreateDirectory(directoryToOpen);
            }

            if (OperatingSystem.IsMacOS())
            {
                if (File.Exists(path))
                {
                    var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                    psi.ArgumentList.Add("-R");
                    psi.ArgumentList.Add(path);
                    Process.Start(psi);
                }
                else if (!string.IsNullOrWhiteSpace(directoryToOpen))
                {
                    var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                    psi.ArgumentList.Add(directoryToOpen);
                    Process.Start(psi);
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                // Opens the parent folder for a file path, and the path itself otherwise.
                var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false };
                psi.ArgumentList.Add(directoryToOpen ?? path);
                Process.Start(psi);
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(directoryToOpen))
                {
                    var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
                    psi.ArgumentList.Add(directoryToOpen);
                    Process.Start(psi);
                }
            }

            StatusBanner = $"✓ フォルダを開きました: {directoryToOpen ?? path}";
        }
        catch (Exception ex)
        {
            StatusBanner = "✗ フォルダを開けませんでした: " + ex.Message;
        }
    }

    /// <summary>
    /// Only fills the form with default paths and does not save. Assigning HotFolderScannerPath
    /// also refreshes the folder counts.
    /// </summary>
    [RelayCommand]
    public void ResetDefaultStoragePaths()
    {
        var defaults = new DesktopAppSystemSettings();
        DesktopAppSystemSettings.PopulateDefaultPaths(defaults);
        LocalSqlitePath = defaults.LocalSqlitePath;
        AttachmentStoragePath = defaults.AttachmentStoragePath;
        HotFolderScannerPath = defaults.HotFolderScannerPath;
        StatusBanner = "✓ 各保存先パスを標準推奨パスに戻しました（Hot Folder: " + HotFolderScannerPath + "）。「設定を保存」で確定します。";
    }

    /// <summary>
    /// Applies license limits first, then copies any pending form edits onto the model with the
    /// same alias. It resolves the alias choices and reconfigures the router, maps every field into
    /// _settings and saves. The events fire only after the file is written.
    /// </summary>
    [RelayCommand]
    public void SaveAllSettings()
    {
        string? note = null;
        if (!AllowGeminiCloudByLicense && EngineRouteModeIndex != 0)
        {
            EngineRouteModeIndex = 0;
            note = "⚠ 現在のライセンスでは Google Gemini クラウド認識が無効のため、推論ルートを「ローカル ONNX エンジン」に固定しました。";
        }
        // When both limits apply, this message replaces the route message, so only the database
        // notice is shown.
        if (MaxAuthorizedSeats <= 1 && DatabaseModeIndex == 1)
        {
            DatabaseModeIndex = 0;
            note = "⚠ 現在のライセンスは最大 1 シート（単一端末専用）のため、LAN 複数端末共有モード (PostgreSQL) は利用できません。";
        }

        // Edits to an existing model take effect here even without SaveOrAddModel. Blank fields
        // keep the stored value, but the API key is always overwritten, even with an empty key.
        if (!string.IsNullOrWhiteSpace(EditModelAlias))
        {
            var pendingModel = Models.FirstOrDefault(m => string.Equals(m.ModelAlias, EditModelAlias.Trim(), StringComparison.OrdinalIgnoreCase));
            if (pendingModel != null)
            {
                if (!string.IsNullOrWhiteSpace(EditProviderType)) pendingModel.ProviderType = EditProviderType.Trim();
                if (!string.IsNullOrWhiteSpace(EditEndpointUrl)) pendingModel.EndpointUrl = EditEndpointUrl.Trim();
                if (!string.IsNullOrWhiteSpace(EditModelName)) pendingModel.ModelName = EditModelName.Trim();
                pendingModel.ApiKey = (EditApiKey ?? string.Empty).Trim();
            }
        }

        var activeDefaultAlias = (Models.FirstOrDefault(m => m.IsDefault)?.ModelAlias) ?? Models.FirstOrDefault()?.ModelAlias ?? string.Empty;
        var desiredExtraction = !string.IsNullOrWhiteSpace(ExtractionModelAlias) ? ExtractionModelAlias : _settings.ExtractionModelAlias;
        var desiredReasoning = !string.IsNullOrWhiteSpace(ReasoningModelAlias) ? ReasoningModelAlias : _settings.ReasoningModelAlias;
        RefreshModelChoicesAndSyncRouter(desiredExtraction, desiredReasoning, activeDefaultAlias);

        _settings.Models = Models.ToList();
        _settings.EngineRouteMode = (AiEngineMode)Math.Clamp(EngineRouteModeIndex, 0, 2);
        // Prefix mapping: a ROUND option stores ROUND, CEIL stores CEIL, and any other stores
        // FLOOR. Execution and point handling likewise fall back to AGENT and NET_AMOUNT.
        _settings.ExecutionMode = ExecutionMode.StartsWith("PIPELINE") ? "PIPELINE" : "AGENT";
        _settings.TaxRounding = TaxRoundingOption.StartsWith("ROUND") ? TaxRoundingMode.ROUND : TaxRoundingOption.StartsWith("CEIL") ? TaxRoundingMode.CEIL : TaxRoundingMode.FLOOR;
        _settings.ExtractionModelAlias = ExtractionModelAlias;
        _settings.ReasoningModelAlias = ReasoningModelAlias;
        _settings.EmbeddingModelAlias = EmbeddingModelAlias;
        _settings.AgentMaxIterations = AgentMaxIterations;
        _settings.AutoRagLookup = AutoRagLookup;
        _settings.EnableImageRefine = EnableImageRefine;
        _settings.VectorStoreProvider = VectorStoreProvider.Split(' ')[0];
        _settings.GcpProjectId = GcpProjectId.Trim();
        _settings.BigQueryDataset = BigQueryDataset.Trim();
        _settings.BigQueryTable = BigQueryTable.Trim();
        _settings.VertexAiLocation = VertexAiLocation.Trim();
        _settings.VertexAiEndpointId = VertexAiEndpointId.Trim();
        _settings.DescriptionTemplate = DescriptionTemplate.Trim();
        _settings.MaxSummaryLength = MaxSummaryLength;
        _settings.PointHandlingMode = PointHandlingMode.StartsWith("GROSS") ? "GROSS_AMOUNT" : "NET_AMOUNT";
        _settings.DefaultFallbackCategory = DefaultFallbackCategory.Trim();
        _settings.DatabaseMode = DatabaseModeIndex == 1 ? StorageMode.PGSQL_FIRM_LAN : StorageMode.SQLITE_CUSTOMER_LOCAL;
        _settings.LocalSqlitePath = LocalSqlitePath.Trim();
        _settings.PostgresHost = PostgresHost.Trim();
        _settings.PostgresPort = Math.Clamp((int)Math.Round(PostgresPort ?? 5432), 1, 65535);
        _settings.PostgresDatabase = PostgresDatabase.Trim();
        _settings.PostgresUsername = PostgresUsername.Trim();
        _settings.PostgresSslMode = string.IsNullOrWhiteSpace(PostgresSslMode) ? "Prefer" : PostgresSslMode;
        _settings.SetPostgresPassword(PostgresPassword);
        _settings.AttachmentStorageAlias = AttachmentStorageAlias.Trim();
        _settings.AttachmentStoragePath = AttachmentStoragePath.Trim();
        _settings.HotFolderScannerPath = HotFolderScannerPath.Trim();
        _settings.EnableHotFolderMonitoring = EnableHotFolderMonitoring;

        // The theme is read again from the file, so a theme saved elsewhere is not overwritten by
        // this instance's older value.
        _settings.UiThemeMode = DesktopAppSystemSettings.LoadOrDefault().UiThemeMode;
        _settings.Save();
        EngineSettingsUpdated?.Invoke();
        HotFolderSettingsChanged?.Invoke();
        StatusBanner = note ?? $"✓ 已将全部系统设置（AI 模型 API Key、3阶段流水线、记账策略、存储路径）加密保存至: {DesktopAppSystemSettings.GetDefaultSettingsFilePath()}";
    }

    /// <summary>
    /// Saves the monitoring toggle at once. Only the flag and trimmed path are written into
    /// _settings, so other unsaved page edits are not persisted. It is skipped during loading, so
    /// the initial assignment does not save.
    /// </summary>
    partial void OnEnableHotFolderMonitoringChanged(bool value)
    {
        if (_isLoadingSettings) return;
        _settings.EnableHotFolderMonitoring = value;
        _settings.HotFolderScannerPath = HotFolderScannerPath.Trim();
        _settings.UiThemeMode = DesktopAppSystemSettings.LoadOrDefault().UiThemeMode;
        _settings.Save();
        HotFolderSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Skipped during loading; the constructor refreshes the counts once after loading instead.
    /// </summary>
    partial void OnHotFolderScannerPathChanged(string value)
    {
        if (_isLoadingSettings) return;
        RefreshHotFolderStats(EnableHotFolderMonitoring);
    }

    /// <summary>
    /// Sets the license limits without saving. An unactivated license counts as one seat. The
    /// shared database needs an activated, firm-edition license with at least 2 seats; for example,
    /// activated firm with 1 seat stays local. Only the denied case forces the database mode to 0.
    /// </summary>
    public void ApplyLicenseDatabasePolicy(bool isActivated, bool isFirmEdition, int maxSeats, bool allowGemini)
    {
        AllowGeminiCloudByLicense = allowGemini;
        // For example, an activated license that reports 0 seats is raised to 1.
        MaxAuthorizedSeats = isActivated ? Math.Max(1, maxSeats) : 1;
        bool canEnablePostgres = isActivated && isFirmEdition && maxSeats >= 2;

        IsFirmNetworkLicensed = canEnablePostgres;

        IsSingleCompanyReadOnly = !canEnablePostgres;
        if (!canEnablePostgres)
        {
            DatabaseModeIndex = 0;
            DatabaseLicenseBadgeText = isActivated ? "SINGLE_COMPANY (単機版固定)" : "未認証 (単機SQLite固定)";
            PostgresSectionBadgeText = "読み取り専用 (FIRM版専用)";
            DatabasePolicyNoticeText = "現在のライセンスは単機版（または未認証・1シート制限）のため、「モード A: 独立単機モード (SQLite)」に自動設定されています。事務所 LAN 共有 (PostgreSQL) 関連項目は読み取り専用です。";
        }
        else
        {
            DatabaseLicenseBadgeText = $"FIRM_NETWORK (最大 {maxSeats} シート)";
            PostgresSectionBadgeText = $"Multi-Seat 有効 ({maxSeats}台)";
            DatabasePolicyNoticeText = $"✓ 会計事務所・協同版ライセンス認証済（最大 {maxSeats} シート）：独立単機モード (SQLite) と事務所 LAN 協調モード (PostgreSQL) を切り替え・設定できます。";
        }
    }

    /// <summary>
    /// Fills every property from _settings under _isLoadingSettings. Models are cleared and added
    /// again, then normalized to one default, which repairs files with none or several. The
    /// default, or else the first model, is selected.
    /// </summary>
    private void LoadFromSettingsObject()
    {
        _isLoadingSettings = true;
        try
        {
            Models.Clear();
            foreach (var m in _settings.Models)
            {
                Models.Add(m);
            }
            NormalizeSingleDefaultModel();
            SelectedModelItem = Models.FirstOrDefault(m => m.IsDefault) ?? Models.FirstOrDefault();

            // The stored enum is used directly as the route index; saving clamps it to 0..2.
            EngineRouteModeIndex = (int)_settings.EngineRouteMode;
            ExecutionMode = _settings.ExecutionMode == "PIPELINE" ? ExecutionModeOptions[1] : ExecutionModeOptions[0];
            TaxRoundingOption = _settings.TaxRounding switch
            {
                TaxRoundingMode.ROUND => TaxRoundingOptions[1],
                TaxRoundingMode.CEIL => TaxRoundingOptions[2],
                _ => TaxRoundingOptions[0]
            };
            var activeDefault = Models.FirstOrDefault(m => m.IsDefault)?.ModelAlias ?? Models.FirstOrDefault()?.ModelAlias ?? string.Empty;
            // Checks the stored extraction and reasoning aliases against the loaded models and
            // configures the router at startup.
            RefreshModelChoicesAndSyncRouter(_settings.ExtractionModelAlias, _settings.ReasoningModelAlias, activeDefault);
            EmbeddingModelAlias = _settings.EmbeddingModelAlias;
            AgentMaxIterations = _settings.AgentMaxIterations;
            AutoRagLookup = _settings.AutoRagLookup;
            EnableImageRefine = _settings.EnableImageRefine;
            VectorStoreProvider = VectorStoreOptions.FirstOrDefault(v => v.StartsWith(_settings.VectorStoreProvider)) ?? VectorStoreOptions[0];
            GcpProjectId = _settings.GcpProjectId;
            BigQueryDataset = _settings.BigQueryDataset;
            BigQueryTable = _settings.BigQueryTable;
            VertexAiLocation = _settings.VertexAiLocation;
            VertexAiEndpointId = _settings.VertexAiEndpointId;
            DescriptionTemplate = _settings.DescriptionTemplate;
            MaxSummaryLength = _settings.MaxSummaryLength;
            PointHandlingMode = _settings.PointHandlingMode == "GROSS_AMOUNT" ? PointHandlingOptions[1] : PointHandlingOptions[0];
            DefaultFallbackCategory = _settings.DefaultFallbackCategory;
            DatabaseModeIndex = _settings.DatabaseMode == StorageMode.PGSQL_FIRM_LAN ? 1 : 0;
            LocalSqlitePath = _settings.LocalSqlitePath;
            PostgresHost = _settings.PostgresHost;
            PostgresPort = _settings.PostgresPort;
            PostgresDatabase = _settings.PostgresDatabase;
            PostgresUsername = _settings.PostgresUsername;
            PostgresSslMode = string.IsNullOrWhiteSpace(_settings.PostgresSslMode) ? "Prefer" : _settings.PostgresSslMode;
            PostgresPassword = _settings.GetDecryptedPostgresPassword();
            AttachmentStorageAlias = _settings.AttachmentStorageAlias;
            AttachmentStoragePath = _settings.AttachmentStoragePath;
            HotFolderScannerPath = _settings.HotFolderScannerPath;
            // The change handler returns early while loading, so assigning this does not trigger a
            // save.
            EnableHotFolderMonitoring = _settings.EnableHotFolderMonitoring;
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    /// <summary>
    /// Picks each alias from the argument, then the current property, then the stored setting. An
    /// alias not among the choices falls back to the default model's alias, then the first choice.
    /// It then sets the router mode and online model.
    /// </summary>
    private void RefreshModelChoicesAndSyncRouter(string? desiredExtraction = null, string? desiredReasoning = null, string? fallbackAlias = null)
    {
        var resolvedExtraction = !string.IsNullOrWhiteSpace(desiredExtraction) ? desiredExtraction
            : !string.IsNullOrWhiteSpace(ExtractionModelAlias) ? ExtractionModelAlias : _settings.ExtractionModelAlias;
        var resolvedReasoning = !string.IsNullOrWhiteSpace(desiredReasoning) ? desiredReasoning
            : !string.IsNullOrWhiteSpace(ReasoningModelAlias) ? ReasoningModelAlias : _settings.ReasoningModelAlias;
        var resolvedFallback = string.IsNullOrWhiteSpace(fallbackAlias)
            ? (Models.FirstOrDefault(m => m.IsDefault)?.ModelAlias ?? Models.FirstOrDefault()?.ModelAlias ?? string.Empty)
            : fallbackAlias;

        // Blank aliases are dropped and duplicates keep their first position; the existing
        // collection is cleared only when this list differs.
        var newChoices = Models.Select(m => m.ModelAlias).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
        
        if (ModelAliasChoices.Count != newChoices.Count || !ModelAliasChoices.SequenceEqual(newChoices, StringComparer.Ordinal))
        {
            ModelAliasChoices.Clear();
            foreach (var alias in newChoices)
            {
                ModelAliasChoices.Add(alias);
            }
        }

        // For example, with choices A and B, a stored alias X and fallback B, extraction becomes
        // B. With no models it stays X.
        ExtractionModelAlias = ModelAliasChoices.Contains(resolvedExtraction)
            ? resolvedExtraction
            : (ModelAliasChoices.Contains(resolvedFallback) ? resolvedFallback : ModelAliasChoices.FirstOrDefault() ?? resolvedExtraction);
        ReasoningModelAlias = ModelAliasChoices.Contains(resolvedReasoning)
            ? resolvedReasoning
            : (ModelAliasChoices.Contains(resolvedFallback) ? resolvedFallback : ModelAliasChoices.FirstOrDefault() ?? resolvedReasoning);

        _aiRouter.CurrentMode = (AiEngineMode)Math.Clamp(EngineRouteModeIndex, 0, 2);
        // Looks for an active, non-ONNX model matching the extraction alias. Failing that, it
        // takes the active default with a key or OLLAMA provider, then any active model with a key
        // or OLLAMA.
        var onlineModel = Models.FirstOrDefault(m => m.IsActive && !string.Equals(m.ProviderType, "ONNX_LOCAL", StringComparison.OrdinalIgnoreCase) && string.Equals(m.ModelAlias, ExtractionModelAlias, StringComparison.OrdinalIgnoreCase))
                          ?? Models.FirstOrDefault(m => m.IsActive && m.IsDefault && (!string.IsNullOrWhiteSpace(m.ApiKey) || string.Equals(m.ProviderType, "OLLAMA", StringComparison.OrdinalIgnoreCase)))
                          ?? Models.FirstOrDefault(m => m.IsActive && (!string.IsNullOrWhiteSpace(m.ApiKey) || string.Equals(m.ProviderType, "OLLAMA", StringComparison.OrdinalIgnoreCase)));
        // When no model qualifies, the router's online model is not reconfigured; only its mode
        // was updated above.
        if (onlineModel != null)
        {
            _aiRouter.ConfigureOnlineModel(onlineModel.ProviderType, onlineModel.ModelName, onlineModel.EndpointUrl, onlineModel.ApiKey);
        }
    }
}
