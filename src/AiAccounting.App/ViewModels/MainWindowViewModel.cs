/*
 * Runs the main window: it keeps the client list and the selected client, connects events between
 * the workspace, client settings, system settings, licensing, rules and chart-of-accounts view
 * models, maps navigation keys to tab indexes and titles, and drives hot-folder ingestion. The
 * constructor subscribes every handler and restores the saved theme; InitializeAsync must then
 * load the clients, select the first one and start or stop monitoring. File-detection events and
 * manual scans both go through one semaphore-guarded pass that groups pending files by client,
 * imports each group through the workspace and archives each file by its own result. Changing the
 * selected client reloads the workspace, accounts, rules and client settings for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Threading;
using AiAccounting.App.Services;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;

namespace AiAccounting.App.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly ReceiptProcessingService _processingService;
        private readonly IAiEngineRouter _aiRouter;
        /// <summary>
        /// Owned by this view model. It is started and stopped only in
        /// ApplyHotFolderMonitoringState, and its ReceiptFileDetected event feeds
        /// OnHotFolderFileDetected.
        /// </summary>
        private readonly HotFolderMonitorService _hotFolderMonitor = new HotFolderMonitorService();
        /// <summary>
        /// Holds a single slot so only one hot-folder pass runs at a time.
        /// ProcessPendingHotFolderFilesAsync takes it with a zero timeout, so a trigger that
        /// arrives while a pass is running returns at once instead of waiting in a queue.
        /// </summary>
        private readonly SemaphoreSlim _hotFolderIngestLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Tab index used by NavigateTo: 0 workspace, 1 accounts, 2 rules, 3 clients, 4 system
        /// settings, 5 licensing, 6 dashboard. Each change runs OnSelectedTabIndexChanged.
        /// </summary>
        [ObservableProperty]
        private int _selectedTabIndex;

        /// <summary>
        /// Sub-tab of system settings (tab 4), from 0 for models to 4 for users. Changes re-run
        /// UpdateCurrentViewTitle.
        /// </summary>
        [ObservableProperty]
        private int _selectedSettingsSubTabIndex;

        [ObservableProperty]
        private string _currentViewTitle = "仕訳ワークステーション";

        /// <summary>
        /// Holds the upper-cased mode last passed to ApplyThemeVariant, so ToggleTheme can compare
        /// it with "DARK".
        /// </summary>
        [ObservableProperty]
        private string _currentThemeMode = "LIGHT";

        [ObservableProperty]
        private string _currentThemeButtonLabel = "ライト";

        public ObservableCollection<ClientCompany> Clients { get; } = new ObservableCollection<ClientCompany>();

        [ObservableProperty]
        private ClientCompany? _selectedClient;

        /// <summary>
        /// Set through the field in the constructor, so no change notification fires during
        /// construction. Later updates go through the property in SyncLicenseCapabilitiesToRuntime.
        /// </summary>
        [ObservableProperty]
        private string _engineStatusLabel;

        [ObservableProperty]
        private string _engineStatusShortBadge = "● Cloud";

        [ObservableProperty]
        private string _engineStatusTooltip = string.Empty;

        /// <summary>
        /// Placeholder built from the current year when the view model is created.
        /// RefreshActiveClientBadges replaces it once a client is selected.
        /// </summary>
        [ObservableProperty]
        private string _activeClientPeriodBadge = $"会計期間: {DateTime.Now.Year:D4}-04 ~";

        [ObservableProperty]
        private string _yayoiExportMenuHeader = "弥生会計 CSV 出力 (Shift-JIS 25列)";

        [ObservableProperty]
        private bool _isClientSwitcherOpen;

        [ObservableProperty]
        private string _clientSwitcherSearchQuery = string.Empty;

        /// <summary>
        /// Rebuilt from Clients by ApplyClientSwitcherFilter on startup, on client creation, when
        /// the switcher opens and on every query change.
        /// </summary>
        public ObservableCollection<ClientCompany> FilteredSwitcherClients { get; } = new ObservableCollection<ClientCompany>();

        // Sub-ViewModels
        public WorkspaceViewModel Workspace { get; }
        public ChartOfAccountsViewModel ChartOfAccounts { get; }
        public RulesViewModel Rules { get; }
        public ClientSettingsViewModel ClientSettings { get; }
        public SystemSettingsViewModel SystemSettings { get; }
        public LicenseViewModel Licensing { get; }

        public MainWindowViewModel(
            ReceiptProcessingService processingService,
            IAiEngineRouter aiRouter,
            WorkspaceViewModel workspace,
            ChartOfAccountsViewModel coa,
            RulesViewModel rules,
            ClientSettingsViewModel clientSettings,
            SystemSettingsViewModel systemSettings,
            LicenseViewModel licensing)
        {
            _processingService = processingService;
            _aiRouter = aiRouter;
            Workspace = workspace;
            ChartOfAccounts = coa;
            Rules = rules;
            ClientSettings = clientSettings;
            SystemSettings = systemSettings;
            Licensing = licensing;

            _engineStatusLabel = _aiRouter.EngineName;
            RefreshEngineBadge();

            // The order matters here. The list, settings copy, filter and licence count are
            // brought up to date before SelectedClient is set, and setting it starts the
            // workspace, accounts and rules loads for the new client. The hot-folder subfolders
            // are then recreated for every client name.
            ClientSettings.ClientCreated += c =>
            {
                Clients.Add(c);
                ClientSettings.SyncClientList(Clients);
                ApplyClientSwitcherFilter();
                Licensing.UpdateRegisteredClientCount(Clients.Count);
                SelectedClient = c;
                HotFolderMonitorService.EnsureClientSubfolders(SystemSettings.HotFolderScannerPath.Trim(), Clients.Select(x => x.Name));
            };
            ClientSettings.RequestSelectClient += c => SelectedClient = c;
            // Compares by Id rather than by reference, so an updated copy of the selected client
            // still refreshes the header badges. Updates to other clients change nothing here.
            ClientSettings.ClientUpdated += c =>
            {
                if (SelectedClient?.Id == c.Id)
                {
                    RefreshActiveClientBadges(c);
                }
            };
            ClientSettings.RequestOpenClientWorkspace += c =>
            {
                SelectedClient = c;
                NavigateTo("WORKSPACE");
            };

            // Resolves the batch number to a workspace batch by case-insensitive match, so "b-001"
            // finds "B-001". A blank or unknown number passes a null batch to the workspace
            // export.
            ClientSettings.ExecuteExportCallbackAsync = async (exportType, batchNo, useUtf8, overrideEdition, version) =>
            {
                BatchStatRowViewModel? targetBatch = null;
                if (!string.IsNullOrWhiteSpace(batchNo))
                {
                    targetBatch = Workspace.Batches.FirstOrDefault(b => string.Equals(b.BatchNo, batchNo, StringComparison.OrdinalIgnoreCase));
                }
                return await Workspace.ExportCustomOptionsAsync(exportType, targetBatch, useUtf8, overrideEdition, version);
            };

            // After each recorded export, reloads the selected client's export batches and history
            // and refreshes the audit log, so both tabs show the new job.
            Workspace.ExportJobRecorded += _ =>
            {
                if (SelectedClient is not null)
                {
                    ClientSettings.RefreshExportBatchesAndHistory(SelectedClient.Id);
                }
                SystemSettings.RefreshAuditLogs();
            };

            // A receipt record opens only when its EntityId parses as a Guid. A batch record opens
            // that batch, or falls back to the dashboard when no batch matches. Any other record
            // type does nothing.
            SystemSettings.RequestOpenAuditEntity += record =>
            {
                if (record.EntityType == "receipt" && Guid.TryParse(record.EntityId, out Guid receiptId))
                {
                    Workspace.SelectReceiptById(receiptId);
                }
                else if (record.EntityType == "batch")
                {
                    var batch = Workspace.Batches.FirstOrDefault(b => string.Equals(b.BatchNo, record.EntityId, StringComparison.OrdinalIgnoreCase));
                    if (batch is not null)
                    {
                        Workspace.OpenBatchInWorkspace(batch);
                    }
                    else
                    {
                        NavigateTo("DASHBOARD");
                    }
                }
            };

            // Checks activation first, and that check itself switches to the licensing tab when it
            // fails. A MaxClientCompanies of zero or less means no cap. With a cap of 5, four
            // existing clients allow a new one and five block it.
            ClientSettings.CanCreateNewClient = () =>
            {
                if (!EnsureLicenseActivated("新規顧問先の作成"))
                {
                    return false;
                }
                if (Licensing.MaxClientCompanies > 0 && Clients.Count >= Licensing.MaxClientCompanies)
                {
                    string blockMsg = $"⚠ 現在のライセンス上限（最大 {Licensing.MaxClientCompanies} 社）に達しているため、新規顧問先を追加できません。";
                    ClientSettings.SaveStatusMessage = blockMsg;
                    Workspace.StatusMessage = blockMsg;
                    return false;
                }
                return true;
            };

            // The workspace calls this with a feature name and stops when it returns false. It
            // gets the same message and licensing-tab navigation as the client-creation gate.
            Workspace.CheckLicenseGate = EnsureLicenseActivated;

            // Runs once before the subscriptions so the router and database policy match the
            // licence at startup. It runs again whenever the licence state or the engine settings
            // change.
            SyncLicenseCapabilitiesToRuntime();
            Licensing.LicenseStateChanged += () =>
            {
                SyncLicenseCapabilitiesToRuntime();
                Workspace.StatusMessage = Licensing.ValidationStatusText;
            };
            SystemSettings.EngineSettingsUpdated += SyncLicenseCapabilitiesToRuntime;

            _hotFolderMonitor.ReceiptFileDetected += OnHotFolderFileDetected;
            SystemSettings.HotFolderSettingsChanged += ApplyHotFolderMonitoringState;
            // Manual scans pass isManualTrigger true, which skips the 650 ms delay and reports an
            // empty folder instead of staying silent.
            SystemSettings.RequestManualHotFolderScan += () => ProcessPendingHotFolderFilesAsync(isManualTrigger: true);
            Workspace.RequestNavigateToWorkspace += () => NavigateTo("WORKSPACE");

            // 保存済みのテーマ・モード設定を復元
            var savedSettings = DesktopAppSystemSettings.LoadOrDefault();
            // Uses persist false so restoring the theme at startup neither writes settings back
            // nor posts a status message. A blank saved mode falls back to LIGHT.
            ApplyThemeVariant(string.IsNullOrWhiteSpace(savedSettings.UiThemeMode) ? "LIGHT" : savedSettings.UiThemeMode, persist: false);
        }

        /// <summary>
        /// Returns true without side effects when the licence is active. Otherwise it shows the
        /// message, switches to the licensing tab and returns false. The workspace status is set
        /// after NavigateTo because navigating writes a default status line, which this message
        /// must replace.
        /// </summary>
        public bool EnsureLicenseActivated(string featureName)
        {
            if (Licensing.IsActivated)
            {
                return true;
            }
            string msg = $"⚠ ライセンス未認証のため「{featureName}」は制限されています（現在：閲覧専用モード）。下記よりシリアルキーまたは .lic 証明書でアクティベーションを行ってください。";
            Licensing.ValidationStatusText = msg;
            NavigateTo("LICENSING");
            Workspace.StatusMessage = msg;
            return false;
        }

        [RelayCommand]
        public void SetThemeMode(string mode)
        {
            ApplyThemeVariant(mode, persist: true);
        }

        [RelayCommand]
        public void ToggleTheme()
        {
            // Any mode other than DARK, including SYSTEM, toggles to DARK.
            var next = CurrentThemeMode == "DARK" ? "LIGHT" : "DARK";
            ApplyThemeVariant(next, persist: true);
        }

        private void SyncLicenseCapabilitiesToRuntime()
        {
            // Cloud recognition is allowed only when the licence is activated and also enables it.
            // The same flag goes to the router and to the database policy.
            var allowGemini = Licensing.IsActivated && Licensing.EnableGeminiCloud;
            _aiRouter.AllowOnlineGemini = allowGemini;
            SystemSettings.ApplyLicenseDatabasePolicy(Licensing.IsActivated, Licensing.IsFirmNetworkEdition, Licensing.MaxSeats, allowGemini);
            EngineStatusLabel = _aiRouter.EngineName;
            RefreshEngineBadge();
        }

        private void RefreshEngineBadge()
        {
            // While cloud use is off, the badge always reads Local, whatever the router's
            // CurrentMode is.
            if (!_aiRouter.AllowOnlineGemini)
            {
                EngineStatusShortBadge = "● Local";
                EngineStatusTooltip = $"認識エンジン状態: {_aiRouter.EngineName} (ライセンスによりローカル ONNX 専用)";
                return;
            }

            switch (_aiRouter.CurrentMode)
            {
                case AiEngineMode.Local:
                    EngineStatusShortBadge = "● Local";
                    break;
                case AiEngineMode.Online:
                    EngineStatusShortBadge = "● Cloud";
                    break;
                // Any mode other than Local or Online shows the router's live IsOnline state.
                default:
                    EngineStatusShortBadge = _aiRouter.IsOnline ? "● Cloud" : "● Local";
                    break;
            }
            EngineStatusTooltip = $"認識エンジン状態: {_aiRouter.EngineName} (クリックしてエンジン設定を開く)";
        }

        private void ApplyThemeVariant(string mode, bool persist)
        {
            // Normalises case: "system" becomes SYSTEM, with the label 自動 and
            // ThemeVariant.Default. An unrecognised mode is still stored as upper case, but it
            // gets the light label and the Light variant.
            string normalized = mode.ToUpperInvariant();
            CurrentThemeMode = normalized;
            CurrentThemeButtonLabel = normalized switch
            {
                "DARK" => "ダーク",
                "SYSTEM" => "自動",
                _ => "ライト"
            };

            // Without a running Avalonia application, only the view-model properties change.
            if (Application.Current is not null)
            {
                Application.Current.RequestedThemeVariant = normalized switch
                {
                    "DARK" => Avalonia.Styling.ThemeVariant.Dark,
                    "SYSTEM" => Avalonia.Styling.ThemeVariant.Default,
                    _ => Avalonia.Styling.ThemeVariant.Light
                };
            }

            if (persist)
            {
                // Reloads the settings before saving, so only UiThemeMode changes and the other
                // stored settings are written back as loaded.
                var settings = DesktopAppSystemSettings.LoadOrDefault();
                settings.UiThemeMode = normalized;
                settings.Save();
                Workspace.StatusMessage = $"✓ 外観テーマを [{CurrentThemeButtonLabel}] に切り替えました。";
            }
        }

        /// <summary>
        /// Clearing first keeps a repeated call from duplicating clients. Selecting the first
        /// client starts its loads. With no clients the selection is null and
        /// OnSelectedClientChanged does nothing. Monitoring is applied last so subfolders are
        /// created for the loaded client names.
        /// </summary>
        public async Task InitializeAsync()
        {
            Clients.Clear();
            var loadedClients = await _processingService.GetClientsAsync();
            foreach (var client in loadedClients)
            {
                Clients.Add(client);
            }

            ClientSettings.SyncClientList(Clients);
            ApplyClientSwitcherFilter();
            Licensing.UpdateRegisteredClientCount(Clients.Count);
            SelectedClient = Clients.FirstOrDefault();

            ApplyHotFolderMonitoringState();
        }

        /// <summary>
        /// A blank query keeps every client. Otherwise a client stays when its name or company code
        /// contains the trimmed query, ignoring case, so "abc" keeps a client named "ABC商事".
        /// </summary>
        private void ApplyClientSwitcherFilter()
        {
            FilteredSwitcherClients.Clear();
            string query = ClientSwitcherSearchQuery?.Trim() ?? string.Empty;
            foreach (var client in Clients)
            {
                if (string.IsNullOrWhiteSpace(query) ||
                    client.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    client.CompanyCode.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    FilteredSwitcherClients.Add(client);
                }
            }
        }

        [RelayCommand]
        public void ToggleClientSwitcher()
        {
            IsClientSwitcherOpen = !IsClientSwitcherOpen;
            if (IsClientSwitcherOpen)
            {
                // Resetting the query raises OnClientSwitcherSearchQueryChanged only when the
                // query actually changes. The explicit filter call covers the case where it was
                // already empty, because the list may be stale.
                ClientSwitcherSearchQuery = string.Empty;
                ApplyClientSwitcherFilter();
            }
        }

        [RelayCommand]
        public void CloseClientSwitcher()
        {
            IsClientSwitcherOpen = false;
        }

        [RelayCommand]
        public void SelectClientFromSwitcher(ClientCompany client)
        {
            // A null argument only closes the switcher and leaves the selection as it is.
            if (client is not null)
            {
                SelectedClient = client;
                Workspace.StatusMessage = $"✓ 顧問先を [{client.CompanyCode} {client.Name}] に切り替えました。";
            }
            IsClientSwitcherOpen = false;
        }

        private void ApplyHotFolderMonitoringState()
        {
            string targetFolder = SystemSettings.HotFolderScannerPath.Trim();
            // Subfolders are created whenever a path is set, even with monitoring off, so manual
            // scans can still route files by client.
            if (!string.IsNullOrWhiteSpace(targetFolder))
            {
                HotFolderMonitorService.EnsureClientSubfolders(targetFolder, Clients.Select(c => c.Name));
            }

            if (SystemSettings.EnableHotFolderMonitoring && !string.IsNullOrWhiteSpace(targetFolder))
            {
                try
                {
                    // After monitoring starts, a pass runs at once to pick up files that were
                    // already in the folder. If starting throws, monitoring is stopped again and
                    // the error appears in the status text.
                    _hotFolderMonitor.StartMonitoring(targetFolder);
                    SystemSettings.RefreshHotFolderStats(true);
                    SystemSettings.HotFolderLastActionText = $"● 自動監視稼働中 ({DateTime.Now:HH:mm:ss}) — 顧問先別サブフォルダまたは直下のファイルを自動取込し、当日未完了バッチへ統合します。";
                    // Errors inside the pass are written to the status text by
                    // ProcessPendingHotFolderFilesAsync, so the task is not awaited here.
                    _ = ProcessPendingHotFolderFilesAsync(isManualTrigger: false);
                }
                catch (Exception ex)
                {
                    _hotFolderMonitor.StopMonitoring();
                    SystemSettings.RefreshHotFolderStats(false);
                    SystemSettings.HotFolderLastActionText = $"✗ Hot Folder 監視開始エラー: {ex.Message}";
                }
            }
            else
            {
                _hotFolderMonitor.StopMonitoring();
                SystemSettings.RefreshHotFolderStats(false);
                SystemSettings.HotFolderLastActionText = "○ 自動監視は停止中です（チェックを入れるか「今すぐ未処理ファイルを取込」で実行できます）。";
            }
        }

        private void OnHotFolderFileDetected(string fullPath)
        {
            // Each detection triggers a scan of the whole pending folder rather than an import of
            // just this path. The semaphore collapses bursts of detections into one running pass.
            _ = ProcessPendingHotFolderFilesAsync(isManualTrigger: false);
        }

        /// <summary>
        /// Hot Folder のサブフォルダ名と顧問先名を照合し、振り分け先の顧問先（会社）を特定します。
        /// 見つからない場合は現在選択中の顧問先（なければ先頭の顧問先）を返します。
        /// </summary>
        private ClientCompany? ResolveTargetClientForSubfolder(string clientSubfolderName)
        {
            // Matching runs in steps: an exact match on the sanitised or raw client name, then
            // containment in either direction, with the first client in list order winning. A
            // subfolder "山田" would partly match "山田商事". A blank name, meaning a file in the root
            // folder, goes straight to the fallback, which is null only when there are no clients.
            if (!string.IsNullOrWhiteSpace(clientSubfolderName))
            {
                var matchByFolder = Clients.FirstOrDefault(c =>
                    string.Equals(HotFolderMonitorService.SanitizeClientFolderName(c.Name), clientSubfolderName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Name, clientSubfolderName, StringComparison.OrdinalIgnoreCase));
                if (matchByFolder is not null)
                {
                    return matchByFolder;
                }
                var matchByPartial = Clients.FirstOrDefault(c => c.Name.Contains(clientSubfolderName, StringComparison.OrdinalIgnoreCase) ||
                                                                 clientSubfolderName.Contains(c.Name, StringComparison.OrdinalIgnoreCase));
                if (matchByPartial is not null)
                {
                    return matchByPartial;
                }
            }
            return SelectedClient ?? Clients.FirstOrDefault();
        }

        private async Task ProcessPendingHotFolderFilesAsync(bool isManualTrigger)
        {
            if (!isManualTrigger)
            {
                // Only automatic triggers wait 650 ms before trying the lock.
                await Task.Delay(650);
            }

            // Returns before the try block, so the finally Release runs only when this call
            // actually holds the semaphore.
            if (!await _hotFolderIngestLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                var folderPath = SystemSettings.HotFolderScannerPath.Trim();
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    return;
                }

                HotFolderMonitorService.EnsureClientSubfolders(folderPath, Clients.Select(c => c.Name));
                var routedPendingFiles = HotFolderMonitorService.GetPendingFilesWithClientRoute(folderPath);

                // Property updates bound to the view are made through Dispatcher.UIThread.
                await Dispatcher.UIThread.InvokeAsync(() => SystemSettings.RefreshHotFolderStats(_hotFolderMonitor.IsMonitoring));

                // With nothing pending, a manual scan says so, while an automatic trigger returns
                // silently.
                if (routedPendingFiles.Count == 0)
                {
                    if (isManualTrigger)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            SystemSettings.HotFolderLastActionText = $"✓ [{DateTime.Now:HH:mm:ss}] Hot Folder（および各顧問先サブフォルダ）に未処理ファイルはありません。";
                            SystemSettings.StatusBanner = SystemSettings.HotFolderLastActionText;
                        });
                    }
                    return;
                }

                // Runs on the UI thread because it reads and may set SelectedClient. Without a
                // licence, the files are left where they are and only the message is shown. A
                // manual scan also switches to the licensing tab. The guard also fails when no
                // clients exist.
                var guardPassed = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!Licensing.IsActivated)
                    {
                        string blockMsg = $"⚠ ライセンス未認証のため Hot Folder からの自動取込（未処理 {routedPendingFiles.Count} 件）を保留しました。";
                        SystemSettings.HotFolderLastActionText = blockMsg;
                        Workspace.StatusMessage = blockMsg;
                        if (isManualTrigger)
                        {
                            EnsureLicenseActivated("Hot Folder スキャナ自動取込");
                        }
                        return false;
                    }
                    if (SelectedClient is null)
                    {
                        SelectedClient = Clients.FirstOrDefault();
                    }
                    return Clients.Count > 0;
                });

                if (!guardPassed)
                {
                    return;
                }

                // Written only by the per-file callbacks and read once for the closing summary.
                int archivedOk = 0;
                int archivedErr = 0;
                int archiveFailed = 0;
                var touchedClientNames = new List<string>();

                // The whole import runs inside one UI-thread callback, so archivedOk, archivedErr,
                // archiveFailed and touchedClientNames are only written from the per-file callbacks
                // and read in the summary after every group has been awaited.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    SystemSettings.HotFolderLastActionText = $"⏳ [{DateTime.Now:HH:mm:ss}] Hot Folder から未処理ファイル {routedPendingFiles.Count} 件を顧問先別に取込・当日バッチへ統合中...";

                    // Files whose client resolves to null are dropped, and files are grouped by
                    // client Id. Files in "A/x.pdf" and "a/y.pdf" resolve to the same client A, so
                    // they form one group of two.
                    var groupedByClient = routedPendingFiles
                        .Select(item => new { item.FilePath, TargetClient = ResolveTargetClientForSubfolder(item.ClientName) })
                        .Where(x => x.TargetClient != null)
                        .GroupBy(x => x.TargetClient!.Id)
                        .ToList();

                    foreach (var group in groupedByClient)
                    {
                        var targetClient = group.First().TargetClient!;
                        touchedClientNames.Add(targetClient.Name);
                        var clientFiles = group.Select(x => x.FilePath).ToList();

                        // Each payload carries a factory, not an open stream, so a file is read
                        // only when the import asks for it. It is paired with the file name.
                        var importPayloads = clientFiles
                            .Select(filePath => ((Func<Task<System.IO.Stream>>)(() => OpenStableFileStreamAsync(filePath)), System.IO.Path.GetFileName(filePath)))
                            .ToList();

                        // The callback's idx indexes clientFiles, which has the same order as
                        // importPayloads. A successful file goes to the processed archive and a
                        // failed one to the error archive. If archiving throws, only archiveFailed
                        // is incremented and the file stays in the hot folder.
                        await Workspace.ImportHotFolderBatchForClientAsync(targetClient, importPayloads, (idx, succeeded) =>
                        {
                            var filePath = clientFiles[idx];
                            try
                            {
                                if (succeeded)
                                {
                                    HotFolderMonitorService.ArchiveProcessedFile(filePath, folderPath);
                                    archivedOk++;
                                }
                                else
                                {
                                    HotFolderMonitorService.ArchiveErrorFile(filePath, folderPath);
                                    archivedErr++;
                                }
                            }
                            catch
                            {
                                archiveFailed++;
                            }
                            SystemSettings.RefreshHotFolderStats(_hotFolderMonitor.IsMonitoring);
                        });
                    }

                    SystemSettings.RefreshHotFolderStats(_hotFolderMonitor.IsMonitoring);

                    // Each group adds one name. Distinct collapses separate clients that share the
                    // same name.
                    string clientNames = string.Join("・", touchedClientNames.Distinct());
                    string actionMsg = $"✓ [{DateTime.Now:HH:mm:ss}] Hot Folder 取込完了 ({clientNames}): 成功 {archivedOk} 件を当日未完了バッチへ統合し、Processed/{DateTime.Now:yyyy-MM-dd}/ へ移動しました" +
                                        (archivedErr > 0 ? $"（エラー {archivedErr} 件は Error/ へ移動）" : "。") +
                                        (archiveFailed > 0 ? $" ⚠ {archiveFailed} 件は移動できず Hot Folder に残っています（再取込を防ぐため手動で移動してください）。" : string.Empty);
                    SystemSettings.HotFolderLastActionText = actionMsg;
                    SystemSettings.StatusBanner = actionMsg;
                });
            }
            catch (Exception ex)
            {
                // Any exception in the pass, including one from an import, ends in this status
                // message. The finally block still releases the lock.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SystemSettings.HotFolderLastActionText = $"✗ [{DateTime.Now:HH:mm:ss}] Hot Folder 取込エラー: {ex.Message}";
                    SystemSettings.StatusBanner = SystemSettings.HotFolderLastActionText;
                });
            }
            finally
            {
                _hotFolderIngestLock.Release();
            }
        }

        /// <summary>
        /// Retries while the scanner may still hold the file open or has not written any bytes yet.
        /// An IOException on attempts 0 to 4 waits 300 ms and retries; on attempt 5 the filter
        /// fails, so the exception propagates to the caller. An empty read also waits 300 ms before
        /// the next try.
        /// </summary>
        private static async Task<System.IO.Stream> OpenStableFileStreamAsync(string filePath)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    var bytes = await System.IO.File.ReadAllBytesAsync(filePath);
                    if (bytes.Length > 0)
                    {
                        return new System.IO.MemoryStream(bytes);
                    }
                    await Task.Delay(300);
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    await Task.Delay(300);
                }
            }
            // After six empty reads, roughly 1.8 s of 300 ms waits, a seventh read is returned as
            // it is, even if it is still empty.
            var finalBytes = await System.IO.File.ReadAllBytesAsync(filePath);
            return new System.IO.MemoryStream(finalBytes);
        }

        /// <summary>
        /// An unknown target leaves the tab unchanged but still refreshes the title. The explicit
        /// UpdateCurrentViewTitle call is needed because setting the same tab index, or changing
        /// only ClientSettings' sub-tab, does not raise OnSelectedTabIndexChanged.
        /// </summary>
        [RelayCommand]
        public void NavigateTo(string target)
        {
            switch (target)
            {
                case "WORKSPACE":
                    SelectedTabIndex = 0;
                    break;
                case "COA":
                    SelectedTabIndex = 1;
                    break;
                case "RULES":
                    SelectedTabIndex = 2;
                    break;
                case "CLIENT_LIST":
                    SelectedTabIndex = 3;
                    ClientSettings.SelectedClientSubTabIndex = 0;
                    break;
                case "CLIENT_YAYOI":
                    SelectedTabIndex = 3;
                    ClientSettings.SelectedClientSubTabIndex = 1;
                    break;
                case "CLIENT_EXPORTS":
                    SelectedTabIndex = 3;
                    ClientSettings.SelectedClientSubTabIndex = 2;
                    break;
                case "SYS_MODELS":
                    SelectedTabIndex = 4;
                    SelectedSettingsSubTabIndex = 0;
                    break;
                case "SYS_POLICY":
                    SelectedTabIndex = 4;
                    SelectedSettingsSubTabIndex = 1;
                    break;
                case "SYS_STORAGE":
                    SelectedTabIndex = 4;
                    SelectedSettingsSubTabIndex = 2;
                    break;
                case "SYS_AUDIT":
                    SelectedTabIndex = 4;
                    SelectedSettingsSubTabIndex = 3;
                    // The audit log is reloaded each time this sub-tab is opened.
                    SystemSettings.RefreshAuditLogs();
                    break;
                case "SYS_USERS":
                    SelectedTabIndex = 4;
                    SelectedSettingsSubTabIndex = 4;
                    break;
                case "LICENSING":
                    SelectedTabIndex = 5;
                    break;
                case "DASHBOARD":
                    SelectedTabIndex = 6;
                    break;
            }
            UpdateCurrentViewTitle();
        }

        private void UpdateCurrentViewTitle()
        {
            // Sub-tab values without their own case fall to a default: client sub-tab 1 shows the
            // detail and Yayoi settings title, and settings sub-tab 0 shows the AI model title.
            CurrentViewTitle = SelectedTabIndex switch
            {
                0 => "仕訳ワークステーション",
                1 => "勘定科目マスタ",
                2 => "自動仕訳ルール",
                3 => ClientSettings.SelectedClientSubTabIndex switch
                {
                    0 => "顧問先管理 ▸ 顧問先一覧 (/clients)",
                    2 => "顧問先管理 ▸ 弥生CSV出力・出力履歴 (/exports)",
                    _ => "顧問先管理 ▸ 顧問先詳細・弥生出力設定"
                },
                4 => SelectedSettingsSubTabIndex switch
                {
                    1 => "システム設定 ▸ 事務所共通・会計ポリシー",
                    2 => "システム設定 ▸ データベース・ストレージ",
                    3 => "システム設定 ▸ 電子帳簿保存法・監査ログ (/audit)",
                    4 => "システム設定 ▸ ユーザー・担当者管理 (/users)",
                    _ => "システム設定 ▸ AIモデル・APIキー設定"
                },
                5 => "ライセンス・セキュリティ認証",
                6 => "ダッシュボード・バッチ管理",
                _ => "仕訳ワークステーション"
            };

            // The status line is replaced only while no batch is running, so progress text from a
            // running batch stays visible.
            if (!Workspace.IsBatchRunning)
            {
                if (SelectedTabIndex == 6)
                {
                    // Totals are recalculated before the dashboard status line below reads them.
                    Workspace.RecalculateDashboardTotals();
                }

                // An index without a case keeps the current status message.
                Workspace.StatusMessage = SelectedTabIndex switch
                {
                    0 => Workspace.IsFilteredByBatch
                        ? $"{Workspace.ActiveBatchFilterBanner} | 「◀ 前へ / 次へ ▶」で証憑を切替  [Ctrl/Cmd+S] 仕訳を確定・保存"
                        : $"仕訳ワークステーション | 全 {Workspace.Receipts.Count} 件表示中 | ショートカット: [PageUp/PageDown] 前/次の証憑  [Ctrl/Cmd+S] 仕訳を確定・保存",
                    1 => "勘定科目マスタ (COA) | 標準勘定科目・検索・停止/再開・CSVインポート管理",
                    2 => "自動仕訳ルールエンジン | 3階層 (CLIENT > INDUSTRY > GLOBAL) 推論ルールの管理",
                    3 => "顧問先管理・弥生出力履歴 | 顧問先一覧・税制・インボイス制度・弥生CSV出力履歴管理",
                    4 => SelectedSettingsSubTabIndex switch
                    {
                        1 => "システム設定 ▸ 事務所共通・会計ポリシー設定",
                        2 => "システム設定 ▸ データベース・暗号化証憑ストレージ設定",
                        3 => "システム設定 ▸ 電子帳簿保存法・監査ログ一覧",
                        4 => "システム設定 ▸ 事務所ユーザー・担当者アカウント管理",
                        _ => "システム設定 ▸ AI認識エンジン・APIキー設定"
                    },
                    5 => "ライセンス・セキュリティ認証 | ハードウェア指紋確認およびオフライン認証管理",
                    6 => $"ダッシュボード・バッチ管理 | 全 {Workspace.DashboardTotalBatches} バッチ (総ファイル: {Workspace.DashboardTotalFiles} 件 / 要確認: {Workspace.DashboardNeedsReviewFiles} 件 / 確認済: {Workspace.DashboardConfirmedFiles} 件)",
                    _ => Workspace.StatusMessage
                };
            }
        }

        partial void OnSelectedTabIndexChanged(int value)
        {
            // Explicitly load rules and reflect header when shifting to Rules tab (index 2)
            if (value == 2 && SelectedClient is not null && !Rules.IsFormOpen)
            {
                // Skipped while the rules form is open, so a rule being edited is not reloaded.
                Rules.LoadRulesAsync(SelectedClient.Id);
            }
            UpdateCurrentViewTitle();
        }

        partial void OnSelectedSettingsSubTabIndexChanged(int value)
        {
            UpdateCurrentViewTitle();
        }

        private void RefreshActiveClientBadges(ClientCompany client)
        {
            // SUSPENDED is matched ignoring case. Any other status shows as active.
            string status = string.Equals(client.Status, "SUSPENDED", StringComparison.OrdinalIgnoreCase) ? "⏸ 停止中" : "● 有効";
            ActiveClientPeriodBadge = $"期首: {client.AccountingPeriodStart} | {client.TaxSystem} | {status}";
            
            // YAYOI_NEXT, matched ignoring case, selects the 27-column header. Every other edition
            // shows the 25-column header.
            bool isYayoiNext = string.Equals(client.YayoiTargetEdition, "YAYOI_NEXT", StringComparison.OrdinalIgnoreCase);
            YayoiExportMenuHeader = isYayoiNext ? "弥生会計 CSV 出力 (Shift-JIS 27列・弥生Next)" : "弥生会計 CSV 出力 (Shift-JIS 25列)";
        }

        partial void OnSelectedClientChanged(ClientCompany? value)
        {
            // Clearing the selection leaves the workspace and the other tabs showing the previous
            // client.
            if (value is null) return;
            
            RefreshActiveClientBadges(value);

            // Switch Workspace to selected client.
            Workspace.LoadClientWorkspaceAsync(value);

            // Switch other tabs
            ChartOfAccounts.LoadAccountsAsync(value.Id);
            // Each dependent view model is loaded from the new client's Id, so all tabs move to
            // the same client together.
            Rules.LoadRulesAsync(value.Id);
            ClientSettings.LoadFromClient(value);
        }

        partial void OnClientSwitcherSearchQueryChanged(string value)
        {
            // Re-filters on every change to the query, including the reset when the switcher
            // opens.
            ApplyClientSwitcherFilter();
        }
    }
}
