/*
 * Drives the clients, settings and licensing view models of a freshly started TestAppHost through
 * the steps a user would click, then checks both the view-model state and what was persisted.
 * Persisted state is read back through ReceiptProcessingService,
 * DesktopAppSystemSettings.LoadOrDefault, DesktopUserStore, AuditLogStore and ExportJobStore.
 * Where an action is licence-gated, a test either replaces the gate delegate with one returning
 * true before acting, or asserts the refusal: tab 5 is selected and a status text is set. Steps
 * within a test depend on earlier ones, so a client must be created before it is edited and an
 * export job must exist before it is marked or re-exported.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AiAccounting.App.ViewModels;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;
using AiAccounting.SmartEngine;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AiAccounting.Tests;

/// <summary>
/// Jobs J33–J55 of the clients, settings and licensing screens, run through the view models as
/// MainWindowViewModel joins them. The licence stays unactivated: client creation and custom
/// export start behind the gate (the test swaps the gate delegates the view models expose), and
/// one test shows the real gate refusing.
/// </summary>
public class ClientSettingsLicensingJobsTests
{
    /// <summary>
    /// Reads the client back from a new DI scope instead of using the instance the view model
    /// holds, so the asserts see persisted values. Single throws if the id is missing or appears
    /// twice.
    /// </summary>
    private static async Task<ClientCompany> ReloadClientAsync(TestAppHost host, Guid id)
    {
        using var scope = host.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>().GetClientsAsync()).Single(c => c.Id == id);
    }

    /// <summary>
    /// Returns the variable or throws with a setup hint, so the PostgreSQL test fails with a clear
    /// message rather than passing null on when the connection variables are absent.
    /// </summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: start the local PostgreSQL cluster as .ci/run does.");

    [AvaloniaFact]
    public async Task J33_ClientListSearchesAndOpensAClientInEachPlace()
    {
        var host = await TestAppHost.StartAsync();
        var (main, cs) = (host.Main, host.Main.ClientSettings);
        // The started host holds exactly one client. It is kept as sample to drive the per-client
        // commands below.
        var sample = Assert.Single(cs.FilteredClients);
        // A keyword the sample client matches keeps it in the list and one matching nothing
        // empties it. The empty keyword restores the full list before the tab steps.
        cs.ClientListSearchKeyword = "サンプル";
        Assert.Single(cs.FilteredClients);
        cs.ClientListSearchKeyword = "該当なし";
        Assert.Empty(cs.FilteredClients);
        cs.ClientListSearchKeyword = "";

        // The sub-tab arrives as a string command parameter and ends up as index 2.
        cs.SwitchClientSubTabCommand.Execute("2");
        Assert.Equal(2, cs.SelectedClientSubTabIndex);
        // Editing selects sub-tab 1 and loads the client's name into the form. Opening exports
        // moves back to sub-tab 2.
        cs.EditClientDetailCommand.Execute(sample);
        Assert.Equal((1, sample.Name), (cs.SelectedClientSubTabIndex, cs.CompanyName));
        cs.OpenClientExportsCommand.Execute(sample);
        Assert.Equal(2, cs.SelectedClientSubTabIndex);
        // From the client list, opening the client in the workspace switches the main window to
        // tab 0 and makes this same instance, not a copy, the selected client.
        main.NavigateTo("CLIENT_LIST");
        cs.OpenClientInWorkspaceCommand.Execute(sample);
        Assert.Equal(0, main.SelectedTabIndex);
        Assert.Same(sample, main.SelectedClient);
    }

    [AvaloniaFact]
    public async Task UnactivatedLicenceGateRefusesClientCreationAndCustomExport()
    {
        // No gate delegate is replaced here, so the real licence check runs.
        var host = await TestAppHost.StartAsync();
        var (main, cs) = (host.Main, host.Main.ClientSettings);
        cs.NewClientName = "株式会社テスト";
        // Creation is refused. The client count stays at one, the main window jumps to tab 5 and
        // the licensing status names the refused action.
        await cs.CreateNewClientCommand.ExecuteAsync(null);
        Assert.Single(main.Clients);
        Assert.Equal(5, main.SelectedTabIndex);
        Assert.Contains("新規顧問先の作成", main.Licensing.ValidationStatusText);

        // Custom export is refused the same way. Its message goes to the workspace status and no
        // export job is recorded.
        main.NavigateTo("CLIENT_EXPORTS");
        await cs.ExecuteCustomExportCommand.ExecuteAsync(null);
        Assert.Equal(5, main.SelectedTabIndex);
        Assert.Contains("CSV 出力", main.Workspace.StatusMessage);
        Assert.Empty(cs.ExportJobs);
    }

    [AvaloniaFact]
    public async Task J34_J35_J36_CreateEditAndSuspendAClient()
    {
        var host = await TestAppHost.StartAsync();
        var (main, cs) = (host.Main, host.Main.ClientSettings);
        cs.CanCreateNewClient = () => true; // behind the licence gate
        // A whitespace-only name is rejected before anything is saved, and the save status names
        // the missing field.
        cs.NewClientName = " ";
        await cs.CreateNewClientCommand.ExecuteAsync(null);
        Assert.Contains("会社名", cs.SaveStatusMessage);

        (cs.NewClientCode, cs.NewClientName) = ("B100", " 株式会社テスト/東京 ");
        // The name is trimmed, so " 株式会社テスト/東京 " becomes "株式会社テスト/東京". The new client becomes
        // SelectedClient, and the full and filtered lists both grow from 1 to 2.
        await cs.CreateNewClientCommand.ExecuteAsync(null);
        var created = main.SelectedClient!;
        Assert.Equal(("B100", "株式会社テスト/東京", 2, 2), (created.CompanyCode, created.Name, main.Clients.Count, cs.FilteredClients.Count));
        Assert.Contains("現在 2 社", main.Licensing.ClientQuotaSummaryText);
        // Creation also makes a hot-folder subfolder with Processed inside. The slash in the name
        // becomes an underscore, so 株式会社テスト/東京 maps to 株式会社テスト_東京.
        Assert.True(Directory.Exists(Path.Combine(main.SystemSettings.HotFolderScannerPath, "株式会社テスト_東京", "Processed")));
        // The new client already has accounts after creation, read through a fresh scope.
        using (var scope = host.Services.CreateScope())
            Assert.NotEmpty(await scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>().GetAccountsAsync(created.Id));

        // J35: master, tax and Yayoi export policy of the new client.
        cs.EditClientDetailCommand.Execute(created);
        // Option 1 of each list maps to the stored codes checked after the save: tax system option
        // 1 is stored as SIMPLIFIED and edition option 1 as YAYOI_NEXT.
        cs.CorporateNumber = "1234567890123";
        cs.TaxSystemType = cs.TaxSystemOptions[1];
        cs.TaxInputMethod = cs.TaxInputOptions[1];
        cs.YayoiTargetEdition = cs.YayoiEditionOptions[1];
        Assert.Equal("YAYOI_NEXT", created.YayoiTargetEdition); // written to the client at once
        // Choosing the edition also moves the export format choice to option 1 and changes the
        // main window's export menu header.
        Assert.Equal(cs.ExportFormatOptions[1], cs.ExportFormatChoice);
        Assert.Contains("27列", main.YayoiExportMenuHeader);
        // Surrounding spaces are trimmed when saved.
        cs.ExportDebitDepartment = " 営業部 ";
        await cs.SaveClientSettingsCommand.ExecuteAsync(null);
        var saved = await ReloadClientAsync(host, created.Id);
        Assert.Equal(("1234567890123", "SIMPLIFIED", "簡易課税（税抜）", "営業部", "YAYOI_NEXT"),
            (saved.CorporateNumber, saved.TaxSystemType, saved.TaxSystem, saved.ExportDebitDepartment, saved.YayoiTargetEdition));
        Assert.Contains("簡易課税（税抜）", main.ActiveClientPeriodBadge);
        // Entry 0 of LoadAll is the update just saved. It is keyed by the client code B100, not
        // the Guid.
        Assert.Equal(("CLIENT_UPDATED", "B100"), (AuditLogStore.LoadAll()[0].Action, AuditLogStore.LoadAll()[0].EntityId));

        // J36: suspend and resume.
        await cs.ToggleClientStatusCommand.ExecuteAsync(created);
        // Each toggle flips the status, ACTIVE to SUSPENDED and back. The form's status option and
        // the period badge follow the persisted value.
        Assert.Equal("SUSPENDED", (await ReloadClientAsync(host, created.Id)).Status);
        Assert.Equal(cs.ClientStatusOptions[1], cs.ClientStatusOption);
        Assert.Contains("停止中", main.ActiveClientPeriodBadge);
        await cs.ToggleClientStatusCommand.ExecuteAsync(created);
        Assert.Equal("ACTIVE", (await ReloadClientAsync(host, created.Id)).Status);
    }

    [AvaloniaFact]
    public async Task J37_J38_J39_J40_CustomExportImportResultAndReExport()
    {
        var host = await TestAppHost.StartAsync();
        var (main, cs) = (host.Main, host.Main.ClientSettings);
        var client = main.SelectedClient!;
        // Seeds one upload batch for the client before the workspace loads, so the export batch
        // options include it at index 1.
        UploadBatchStore.SaveAll([new UploadBatchRecord { ClientId = client.Id, BatchNo = "B-20990101-001", Memo = "郵送分" }]);
        await main.Workspace.LoadClientWorkspaceAsync(client);
        main.Workspace.CheckLicenseGate = _ => true; // behind the licence gate
        // Output goes under the host's data folder. The picker delegate returns a path there with
        // the suggested file name.
        var outDir = Directory.CreateDirectory(Path.Combine(host.DataFolder, "out")).FullName;
        main.Workspace.PromptSaveCsvFilePathAsync = (name, _) => Task.FromResult(Path.Combine(outDir, name)); // the save picker

        cs.OpenClientExportsCommand.Execute(client);
        // Option 1 of each list picks the seeded batch, the edition format and UTF-8. The single
        // resulting job records these with version 1.
        cs.ExportBatchChoice = cs.ExportBatchOptions[1];
        cs.ExportFormatChoice = cs.ExportFormatOptions[1];
        cs.ExportEncodingChoice = cs.ExportEncodingOptions[1];
        await cs.ExecuteCustomExportCommand.ExecuteAsync(null);
        var job = Assert.Single(cs.ExportJobs);
        Assert.Equal(("B-20990101-001", "YAYOI_NEXT", "UTF-8", 1), (job.BatchNo, job.Format, job.Encoding, job.Version));
        Assert.True(File.Exists(job.FilePath));
        Assert.Contains("出力ジョブ完了", cs.SaveStatusMessage);

        // J38: the import result, failed with its note, then imported.
        cs.ImportErrorNoteInput = " 科目コード不一致 ";
        cs.MarkExportImportFailedCommand.Execute(job);
        Assert.Equal("⚠ 失敗: 科目コード不一致", ExportJobStore.LoadForClient(client.Id).Single().ImportStatusBadgeText);
        cs.MarkExportImportedOkCommand.Execute(cs.ExportJobs[0]);
        // The status is read from ExportJobStore for the client rather than from the view-model
        // list.
        var ok = ExportJobStore.LoadForClient(client.Id).Single();
        Assert.Equal(("IMPORTED_OK", ""), (ok.ImportStatus, ok.ImportErrorNote));

        // J39: re-export as version 2 with the same batch, format and encoding.
        await cs.ReExportJobCommand.ExecuteAsync(cs.ExportJobs[0]);
        // Re-export adds a second job instead of replacing the first. It copies batch, format and
        // encoding and raises the version to 2.
        Assert.Equal(2, cs.ExportJobs.Count);
        Assert.Contains(cs.ExportJobs, j => (j.Version, j.BatchNo, j.Format, j.Encoding) == (2, "B-20990101-001", "YAYOI_NEXT", "UTF-8"));

        // J40: the shell reveal is a no-op on Linux and must not throw.
        cs.OpenExportJobFileCommand.Execute(cs.ExportJobs[0]);
    }

    [AvaloniaFact]
    public async Task J41_J42_J43_ModelListPingAndEngineRouting()
    {
        var host = await TestAppHost.StartAsync();
        var ss = host.Main.SystemSettings;
        (ss.EditModelAlias, ss.EditProviderType, ss.EditApiKey) = ("Gemini", "GEMINI", "");
        // With an empty API key the model is not added, and the banner asks for the key.
        ss.SaveOrAddModelCommand.Execute(null);
        Assert.Empty(ss.Models);
        Assert.Contains("API Key", ss.StatusBanner);
        ss.EditApiKey = "key-1";
        ss.SaveOrAddModelCommand.Execute(null);
        // A local HTTP server that accepts only key-1 answers the pings below. The using disposes
        // it when the test ends.
        using var standIn = new GeminiStandIn.GeminiStandInServer(acceptedKey: "key-1");
        (ss.EditModelAlias, ss.EditProviderType, ss.EditModelName) = ("Gemini (OpenAI互換)", "OPENAI_COMPATIBLE", "gemini-2.5-flash");
        (ss.EditEndpointUrl, ss.EditIsDefault) = (standIn.BaseUrl + "/v1beta/openai/", false);
        // EditIsDefault false leaves the first saved model as the default.
        ss.SaveOrAddModelCommand.Execute(null);
        var (gemini, compatible) = (ss.Models[0], ss.Models[1]);
        Assert.Equal((true, false), (gemini.IsDefault, compatible.IsDefault));
        // The default model is pushed into the online extractor, so its provider type and key
        // match the first form's values.
        var online = host.Services.GetRequiredService<GeminiReceiptExtractor>();
        Assert.Equal(("Gemini", "GEMINI", "key-1"), (ss.ExtractionModelAlias, online.ProviderType, online.ApiKey));

        // Setting a default clears the flag on every other model.
        ss.SetDefaultModelCommand.Execute(compatible);
        Assert.Equal([false, true], ss.Models.Select(m => m.IsDefault));
        gemini.IsDefault = true; // ticked in the grid
        // Toggling compatible's active flag saves the list, including the default flag ticked
        // directly on gemini. The file shows (true, true) for gemini and (false, false) for
        // compatible, now inactive and no longer default.
        ss.ToggleModelActiveCommand.Execute(compatible);
        Assert.Equal([(true, true), (false, false)], DesktopAppSystemSettings.LoadOrDefault().Models.Select(m => (m.IsDefault, m.IsActive)));

        // J42: the ping reaches the provider's models endpoint; a wrong key typed in the form fails.
        ss.SelectedModelItem = compatible;
        await ss.PingSelectedModelCommand.ExecuteAsync(null);
        Assert.StartsWith("Success", compatible.LastPingStatus);
        Assert.StartsWith("✓", ss.StatusBanner);
        // The key typed in the form replaces the saved one for the ping, so the server rejects it
        // with 400. That failure is persisted on model index 1.
        ss.EditApiKey = "wrong";
        await ss.PingSelectedModelCommand.ExecuteAsync(null);
        Assert.Equal("HTTP Error 400", DesktopAppSystemSettings.LoadOrDefault().Models[1].LastPingStatus);
        Assert.StartsWith("⚠", ss.StatusBanner);

        // J43: without a licence the cloud route is forced back to local ONNX; the rest is stored.
        ss.EngineRouteModeIndex = 1;
        ss.ExecutionMode = ss.ExecutionModeOptions[1];
        ss.AgentMaxIterations = 7;
        ss.VectorStoreProvider = ss.VectorStoreOptions[1];
        ss.GcpProjectId = " proj ";
        ss.SaveAllSettingsCommand.Execute(null);
        Assert.Equal(0, ss.EngineRouteModeIndex);
        Assert.Contains("ローカル ONNX", ss.StatusBanner);
        var file = DesktopAppSystemSettings.LoadOrDefault();
        Assert.Equal((AiEngineMode.Local, "PIPELINE", 7, "PGVECTOR", "proj"), (file.EngineRouteMode, file.ExecutionMode, file.AgentMaxIterations, file.VectorStoreProvider, file.GcpProjectId));
        // The router resolved from DI and the main window badge both show Local after the save.
        Assert.Equal(AiEngineMode.Local, host.Services.GetRequiredService<IAiEngineRouter>().CurrentMode);
        Assert.Equal("● Local", host.Main.EngineStatusShortBadge);

        // The first delete succeeds. The second, on the last remaining model, is refused, leaving
        // Gemini in the file, and the banner reports why.
        ss.DeleteModelCommand.Execute(compatible);
        ss.DeleteModelCommand.Execute(gemini);
        Assert.Equal(["Gemini"], DesktopAppSystemSettings.LoadOrDefault().Models.Select(m => m.ModelAlias));
        Assert.Contains("最低 1 つ", ss.StatusBanner);
    }

    [AvaloniaFact]
    public async Task J44_AccountingPolicyPresetsAreSaved()
    {
        var host = await TestAppHost.StartAsync();
        var ss = host.Main.SystemSettings;
        // The preview fills the {vendor} and {items} placeholders with fixed sample values.
        const string template = "{vendor} {items}";
        ss.ApplyPolicyTemplatePresetCommand.Execute(template);
        Assert.Equal("プレビュー出力例: 「セブン-イレブン コピー用紙・文具」", ss.PolicyTemplatePreviewText);
        // The numeric preset sets the maximum summary length to 32. The non-numeric preset that
        // follows leaves it at 32, as the saved file shows.
        ss.ApplySummaryLengthPresetCommand.Execute("32");
        ss.ApplySummaryLengthPresetCommand.Execute("長い");
        (ss.TaxRoundingOption, ss.PointHandlingMode, ss.DefaultFallbackCategory) = (ss.TaxRoundingOptions[2], ss.PointHandlingOptions[1], " 雑費 ");
        // Tax rounding option 2 is stored as CEIL and point handling option 1 as GROSS_AMOUNT. The
        // fallback category is trimmed.
        ss.SaveAllSettingsCommand.Execute(null);
        var file = DesktopAppSystemSettings.LoadOrDefault();
        Assert.Equal((template, 32, TaxRoundingMode.CEIL, "GROSS_AMOUNT", "雑費"),
            (file.DescriptionTemplate, file.MaxSummaryLength, file.TaxRounding, file.PointHandlingMode, file.DefaultFallbackCategory));
    }

    [AvaloniaFact]
    public async Task SavingSettingsKeepsTheThemeChosenInTheTopBar()
    {
        var host = await TestAppHost.StartAsync();
        // The theme set on the main view model must survive a save from the settings screen, which
        // rewrites the settings file.
        host.Main.SetThemeModeCommand.Execute("DARK");
        host.Main.SystemSettings.SaveAllSettingsCommand.Execute(null);
        Assert.Equal("DARK", DesktopAppSystemSettings.LoadOrDefault().UiThemeMode);
    }

    [AvaloniaFact]
    public async Task J45_J47_StorageSettingsLicencePolicyAndWriteTest()
    {
        var host = await TestAppHost.StartAsync();
        var ss = host.Main.SystemSettings;
        // Database mode 1 needs a firm licence. Saving resets it to 0 and stores the SQLite mode,
        // and the banner mentions the one-seat limit.
        ss.DatabaseModeIndex = 1;
        ss.LocalSqlitePath = Path.Combine(host.DataFolder, "db", "ai_accounting_encrypted.db"); // as the browse button sets it
        (ss.PostgresHost, ss.PostgresPort, ss.PostgresPassword) = (" db.local ", 6543.4m, "s3cret");
        ss.SaveAllSettingsCommand.Execute(null);
        Assert.Equal(0, ss.DatabaseModeIndex); // PostgreSQL mode needs a firm licence
        Assert.Contains("1 シート", ss.StatusBanner);
        var file = DesktopAppSystemSettings.LoadOrDefault();
        // The host is trimmed, the decimal port 6543.4 is stored as 6543, and the password
        // decrypts back. The file on disk does not hold the password in plain text.
        Assert.Equal((StorageMode.SQLITE_CUSTOMER_LOCAL, ss.LocalSqlitePath, "db.local", 6543, "s3cret"),
            (file.DatabaseMode, file.LocalSqlitePath, file.PostgresHost, file.PostgresPort, file.GetDecryptedPostgresPassword()));
        Assert.DoesNotContain("s3cret", File.ReadAllText(DesktopAppSystemSettings.GetDefaultSettingsFilePath()));

        // Reset puts both paths under an AiAccounting folder inside the host's data folder.
        ss.ResetDefaultStoragePathsCommand.Execute(null);
        Assert.Equal(Path.Combine(host.DataFolder, "AiAccounting", "Attachments"), ss.AttachmentStoragePath);
        Assert.Equal(Path.Combine(host.DataFolder, "AiAccounting", "Database", "ai_accounting_encrypted.db"), ss.LocalSqlitePath);

        // J47: write probe in the attachment folder; a folder under a plain file cannot be made.
        ss.TestStorageConnectionCommand.Execute(null);
        // The write probe leaves no file behind in the attachment folder.
        Assert.StartsWith("OK", ss.StorageTestResult);
        Assert.Empty(Directory.GetFiles(ss.AttachmentStoragePath));
        // A path beneath the settings file, which is a plain file, cannot be created as a
        // directory, so the test reports NG.
        ss.AttachmentStoragePath = Path.Combine(DesktopAppSystemSettings.GetDefaultSettingsFilePath(), "sub");
        ss.TestStorageConnectionCommand.Execute(null);
        Assert.StartsWith("NG", ss.StorageTestResult);
    }

    [AvaloniaFact]
    public async Task J45_SavedStorageLocationsAreUsedAfterARestart()
    {
        // The first host saves new database and attachment locations. The second host starts on
        // the same data folder and must read them.
        var first = await TestAppHost.StartAsync();
        var ss = first.Main.SystemSettings;
        var (dbFile, files) = (Path.Combine(first.DataFolder, "moved", "books.db"), Path.Combine(first.DataFolder, "moved", "files"));
        (ss.LocalSqlitePath, ss.AttachmentStoragePath) = (dbFile, files);
        ss.SaveAllSettingsCommand.Execute(null);

        var host = await TestAppHost.StartAsync(first.DataFolder);
        // The gate is opened so the import runs. The text receipt must land in the moved database,
        // with its file under the moved folder.
        host.Main.Workspace.CheckLicenseGate = _ => true;
        await host.Main.Workspace.ImportReceiptBatchAsync([WorkspaceJobsTests.Text("later.txt", "文具店\n2025/06/02\n合計 ¥550")]);

        Assert.True(File.Exists(dbFile));
        var receipt = Assert.Single(await host.Services.GetRequiredService<ReceiptProcessingService>().GetReceiptsAsync(host.Main.SelectedClient!.Id));
        Assert.StartsWith(files, receipt.FilePath);
        Assert.True(File.Exists(receipt.FilePath));
    }

    [AvaloniaFact]
    public async Task J46_PostgresConnectionTestSucceedsAndRefusesAWrongPassword()
    {
        var host = await TestAppHost.StartAsync();
        var ss = host.Main.SystemSettings;
        (ss.PostgresHost, ss.PostgresPort, ss.PostgresUsername, ss.PostgresDatabase) =
            (Env("AIACCOUNTING_TEST_PG_HOST"), decimal.Parse(Env("AIACCOUNTING_TEST_PG_PORT")), Env("AIACCOUNTING_TEST_PG_USER"), "");
        ss.PostgresPassword = Env("AIACCOUNTING_TEST_PG_PASSWORD");
        // The database name is left empty and the connection still succeeds, as the OK prefix
        // shows.
        await ss.TestPostgresConnectionCommand.ExecuteAsync(null);
        Assert.StartsWith("✓ OK", ss.PostgresTestResult);

        // A wrong password fails with SQLSTATE 28P01, PostgreSQL's invalid-password code. The
        // button text is back at its idle label after the command ends.
        ss.PostgresPassword = "wrong";
        await ss.TestPostgresConnectionCommand.ExecuteAsync(null);
        Assert.StartsWith("✗ NG", ss.PostgresTestResult);
        Assert.Contains("28P01", ss.PostgresTestResult);
        Assert.Equal("PostgreSQL 接続テストを実行", ss.PostgresTestButtonText);
    }

    [AvaloniaFact]
    public async Task J48_HotFolderMonitoringScanAndFolders()
    {
        var host = await TestAppHost.StartAsync();
        var ss = host.Main.SystemSettings;
        var hot = Path.Combine(host.DataFolder, "scan");
        ss.HotFolderScannerPath = hot; // as the browse button sets it
        // Turning monitoring on is written to the settings file at once, without SaveAllSettings.
        // It also creates a folder with Processed inside for the sample client.
        ss.EnableHotFolderMonitoring = true;
        var file = DesktopAppSystemSettings.LoadOrDefault();
        Assert.Equal((true, hot), (file.EnableHotFolderMonitoring, file.HotFolderScannerPath));
        Assert.Equal("● 自動監視中 (稼働)", ss.HotFolderMonitorBadgeText);
        Assert.True(Directory.Exists(Path.Combine(hot, "株式会社サンプル商事 (標準帳簿)", "Processed")));

        // A manual scan finds the file; the import itself is gated (J5), so the file stays.
        File.WriteAllText(Path.Combine(hot, "r1.txt"), "領収書");
        // The scan leaves a pending status and switches to tab 5 because the gated import is
        // refused.
        await ss.ScanHotFolderNowCommand.ExecuteAsync(null);
        Assert.Contains("保留", ss.HotFolderLastActionText);
        Assert.True(File.Exists(Path.Combine(hot, "r1.txt")));
        Assert.Equal(5, host.Main.SelectedTabIndex);

        // Opening the processed folder recreates it when it is missing.
        Directory.Delete(Path.Combine(hot, "Processed"));
        ss.OpenProcessedHotFolderCommand.Execute(null);
        Assert.True(Directory.Exists(Path.Combine(hot, "Processed")));
        // Turning monitoring off is likewise written to the file immediately.
        ss.EnableHotFolderMonitoring = false;
        Assert.Equal(("○ 監視停止中", false), (ss.HotFolderMonitorBadgeText, DesktopAppSystemSettings.LoadOrDefault().EnableHotFolderMonitoring));
    }

    [AvaloniaFact]
    public async Task J49_J50_OfficeUsersAndTheAuditLog()
    {
        var host = await TestAppHost.StartAsync();
        var ss = host.Main.SystemSettings;
        // The starting user count is captured so the asserts do not depend on seeded users. An
        // empty display name blocks creation.
        var before = ss.Users.Count;
        (ss.NewUsername, ss.NewUserDisplayName) = ("tanaka", "");
        ss.CreateUserCommand.Execute(null);
        Assert.Equal(before, ss.Users.Count);
        (ss.NewUserDisplayName, ss.NewUserPassword, ss.NewUserRole) = ("田中", "pw-123", ss.UserRoleOptions[1]);
        // Role option 1 is stored as ADMIN. Only a hash is stored, and VerifyPassword checks it
        // against the plain password.
        ss.CreateUserCommand.Execute(null);
        var stored = DesktopUserStore.LoadAll().Single(u => u.Username == "tanaka");
        Assert.Equal("ADMIN", stored.Role);
        Assert.True(DesktopUserStore.VerifyPassword("pw-123", stored.PasswordHash));
        (ss.NewUsername, ss.NewUserDisplayName) = (" TANAKA ", "重複");
        // " TANAKA " counts as a duplicate of tanaka, so names are compared trimmed and without
        // case.
        ss.CreateUserCommand.Execute(null);
        Assert.Contains("既に登録", ss.StatusBanner);

        var tanaka = ss.Users.Single(u => u.Username == "tanaka");
        // Toggling and deleting are written to DesktopUserStore at once.
        ss.ToggleUserActiveCommand.Execute(tanaka);
        Assert.False(DesktopUserStore.LoadAll().Single(u => u.Username == "tanaka").IsActive);
        ss.DeleteUserCommand.Execute(tanaka);
        Assert.DoesNotContain(DesktopUserStore.LoadAll(), u => u.Username == "tanaka");
        (ss.NewUsername, ss.NewUserDisplayName) = ("admin", "管理者");
        ss.CreateUserCommand.Execute(null);
        // The user named admin is refused deletion and is still in the store afterwards.
        ss.DeleteUserCommand.Execute(ss.Users.Single(u => u.Username == "admin"));
        Assert.Contains(DesktopUserStore.LoadAll(), u => u.Username == "admin");

        // J49: filter, search and open an entry.
        host.Main.NavigateTo("SYS_AUDIT");
        // The lower-case filter matches four entries from the user steps above. Adding the keyword
        // DELETED leaves only tanaka's deletion.
        ss.SetAuditActionFilterCommand.Execute("user_updated");
        Assert.Equal(4, ss.FilteredAuditLogs.Count);
        ss.AuditSearchKeyword = "DELETED";
        Assert.Equal("tanaka", Assert.Single(ss.FilteredAuditLogs).EntityId);
        (ss.AuditSearchKeyword, ss.AuditActionFilter) = ("", "ALL");
        AuditLogStore.Append("BATCH_UPLOAD", "batch", "B-20990101-009", "{}");
        // An entry appended straight to the store shows up only after the refresh.
        ss.RefreshAuditLogsCommand.Execute(null);
        var batchEntry = ss.FilteredAuditLogs.First(a => a.EntityType == "batch");
        Assert.True(batchEntry.CanJumpToEntity);
        ss.OpenAuditEntityCommand.Execute(batchEntry);
        Assert.Equal(6, host.Main.SelectedTabIndex); // a batch not in the workspace opens the dashboard
    }

    [AvaloniaFact]
    public async Task J51_to_J55_MachineCodeRefusedActivationDeactivationAndStoreFolder()
    {
        var host = await TestAppHost.StartAsync();
        var (main, lic) = (host.Main, host.Main.Licensing);
        // The licence store is Config/license.dat under the host's data folder. Each refusal below
        // must leave it absent.
        var configDir = Path.Combine(host.DataFolder, "AiAccounting", "Config");
        var store = Path.Combine(configDir, "license.dat");

        // J51: the machine code (copied to the clipboard) and the activation request file.
        Assert.False(string.IsNullOrWhiteSpace(lic.CurrentMachineCode));
        // The request JSON carries the same machine code plus a hardware object.
        using (var req = JsonDocument.Parse(lic.ExportMachineActivationRequestJson()))
        {
            Assert.Equal(lic.CurrentMachineCode, req.RootElement.GetProperty("machineCode").GetString());
            Assert.Equal(JsonValueKind.Object, req.RootElement.GetProperty("hardware").ValueKind);
        }

        // J52: a wrong serial is refused and nothing is stored.
        lic.SerialKeyInput = "XAAA-2345-6789-ABCD-EFGH";
        lic.VerifySerialKeyCommand.Execute(null);
        Assert.False(lic.IsActivated);
        Assert.StartsWith("✗ シリアルキー認証失敗: ", lic.ValidationStatusText);
        Assert.Equal(lic.ValidationStatusText, main.Workspace.StatusMessage);
        Assert.False(File.Exists(store));

        // J53: a licence file with a forged signature is refused.
        var forged = JsonSerializer.Serialize(new
        {
            payload = new { customer = "X", edition = "FIRM_NETWORK", maxSeats = 5, expiryDate = DateTime.UtcNow.AddYears(1) },
            signature = Convert.ToBase64String(new byte[512])
        });
        // A well-formed payload with a signature not made from it fails verification. The status
        // carries the verifier's mismatch text, and firm-network licensing stays off.
        Assert.False(lic.VerifyLicenseFileContent(forged).IsValid);
        Assert.StartsWith("✗ オフライン証明書検証失敗: ", lic.ValidationStatusText);
        Assert.Contains("签名不匹配", lic.ValidationStatusText);
        Assert.False(File.Exists(store));
        Assert.False(main.SystemSettings.IsFirmNetworkLicensed);

        // J54: a stored licence that does not verify is dropped at start-up; deactivating deletes it.
        File.WriteAllBytes(store, RandomNumberGenerator.GetBytes(64));
        // Random bytes in the store make a new LicenseViewModel flag the stored licence at
        // construction. Deactivating then deletes the file.
        Assert.StartsWith("⚠ 保存済みライセンス情報", new LicenseViewModel().ValidationStatusText);
        lic.DeactivateLicenseCommand.Execute(null);
        Assert.False(File.Exists(store));
        Assert.Contains("認証を解除", lic.ValidationStatusText);

        // J55: opening the store folder makes it first.
        Directory.Delete(configDir, recursive: true);
        // With the Config folder removed, opening the store folder recreates it.
        lic.OpenLicenseStoreFolderCommand.Execute(null);
        Assert.True(Directory.Exists(configDir));
    }
}
