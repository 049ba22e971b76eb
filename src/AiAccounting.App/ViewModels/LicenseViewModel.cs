/*
 * Manages this machine's license state for the UI. On construction it reads hardware identifiers
 * and derives a machine code. It then tries to restore an encrypted record saved on an earlier run
 * and re-validates it. Activation arrives through two paths, a serial key or a license JSON
 * document, and both run through the same validator checks. On success, ApplyActivatedState fills
 * every bound label and the record is encrypted to a per-user file with a key derived from the
 * machine code. On failure or deactivation, ApplyUnactivatedState resets the same labels to
 * read-only values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AiAccounting.Licensing.Hardware;
using AiAccounting.Licensing.Models;
using AiAccounting.Licensing.Validation;

namespace AiAccounting.App.ViewModels;

/// <summary>
/// ライセンス認証・ハードウェアフィンガープリント・アクティベーション MVVM ViewModel。
/// シリアルキー検証、暗号化アクティベーション永続化、事務所・協同版機能制約を管理。
/// </summary>
public partial class LicenseViewModel : ViewModelBase
{
    /// <summary>
    /// Validates license JSON against the hardware snapshot; it is used both for fresh license
    /// files and for a LIC_FILE record reloaded from disk.
    /// </summary>
    private readonly ClientLicenseValidator _validator = new();
    /// <summary>
    /// Hardware snapshot taken once in the constructor. The machine code, the previews, activation
    /// requests and license-file checks all come from this same snapshot.
    /// </summary>
    private readonly HardwareFeatures _currentHardware;

    // 本機の登録済み顧問先件数
    private int _registeredClientCount = 1;

    /// <summary>
    /// The generated CurrentMachineCode also feeds DeriveMachineAesKey, so a different value here
    /// makes an earlier saved license file undecryptable.
    /// </summary>
    [ObservableProperty]
    private string _currentMachineCode;

    [ObservableProperty]
    private string _hardwareWeightsSummary;

    [ObservableProperty]
    private string _hardwareUuidPreview = string.Empty;

    [ObservableProperty]
    private string _hardwareCpuPreview = string.Empty;

    [ObservableProperty]
    private string _hardwareDiskPreview = string.Empty;

    [ObservableProperty]
    private string _hardwareMacPreview = string.Empty;

    [ObservableProperty]
    private string _serialKeyInput = string.Empty;

    /// <summary>
    /// These initializers are the state shown when no saved license file exists, because the
    /// constructor then returns without calling ApplyUnactivatedState.
    /// </summary>
    [ObservableProperty]
    private string _validationStatusText = "未認証（閲覧専用モード）：「証憑アップロード」「CSV出力」「新規顧問先作成」を有効化するには、本機マシンコードまたは認証申請ファイル (.req) を管理者に送信してシリアルキー／証明書を取得してください。";

    [ObservableProperty]
    private string _topBarLicenseBadge = "● 未認証 (閲覧モード)";

    [ObservableProperty]
    private string _topBarLicenseTooltip = "現在ライセンス未認証（閲覧専用モード）です。クリックして認証画面を開きます。";

    // License Modal & Settings Binding Properties
    [ObservableProperty]
    private bool _isActivated;

    [ObservableProperty]
    private string _statusBadgeLabel = "● 未認証 (閲覧専用・機能制限モード)";

    [ObservableProperty]
    private string _statusShortLabel = "READ-ONLY (未認証)";

    [ObservableProperty]
    private string _activationMethodLabel = "未認証";

    [ObservableProperty]
    private string _serialNumberDisplay = "—";

    [ObservableProperty]
    private string _authorizedCustomer = "未登録";

    [ObservableProperty]
    private string _authorizedEditionLabel = "未認証 (閲覧のみ / アップロード・CSV出力制限)";

    /// <summary>
    /// Set only by ApplyActivatedState, from a case-insensitive "FIRM" match on the edition code.
    /// </summary>
    [ObservableProperty]
    private bool _isFirmNetworkEdition;

    [ObservableProperty]
    private int _maxSeats;

    [ObservableProperty]
    private int _maxClientCompanies;

    [ObservableProperty]
    private string _clientQuotaSummaryText = "新規追加不可 (閲覧専用)";

    [ObservableProperty]
    private string _maxSeatsText = "—";

    [ObservableProperty]
    private bool _enableGeminiCloud;

    [ObservableProperty]
    private string _cloudAiPermissionText = "制限中 (要ライセンス認証)";

    [ObservableProperty]
    private string _issueDateText = "—";

    [ObservableProperty]
    private string _expiryDateText = "—";

    [ObservableProperty]
    private string _remainingDaysText = "0 日";

    [ObservableProperty]
    private string _boundMachineCodeText = "未バインド";

    /// <summary>
    /// Shows the score as a percentage once activated, or a waiting or unverified label otherwise.
    /// </summary>
    [ObservableProperty]
    private string _hardwareMatchScoreText = "待機中";

    [ObservableProperty]
    private string _encryptedStorePathText = string.Empty;

    [ObservableProperty]
    private string _featureUploadStatusText = "制限中 (要認証)";

    [ObservableProperty]
    private string _featureExportStatusText = "制限中 (要認証)";

    [ObservableProperty]
    private string _featureCreateClientStatusText = "制限中 (要認証)";

    /// <summary>
    /// Raised after every serial, license-file or deactivation attempt, whether it succeeds or
    /// fails. It is not raised for the automatic restore in the constructor.
    /// </summary>
    public event Action? LicenseStateChanged;

    /// <summary>
    /// Order matters here: the machine code must exist before LoadAndVerifyPersistedLicense,
    /// because the decryption key and the serial check both use it.
    /// </summary>
    public LicenseViewModel()
    {
        // 1. Initialize hardware fingerprint
        _currentHardware = HardwareFingerprint.CollectCurrentHardware();
        // Backing fields are written directly in the constructor, so no change notifications fire;
        // nothing can be subscribed to this instance yet.
        _currentMachineCode = HardwareFingerprint.GenerateMachineCode(_currentHardware);

        // 2. Format hash previews for UI display
        _hardwareUuidPreview = FormatHashPreview(_currentHardware.MotherboardUuid);
        _hardwareCpuPreview = FormatHashPreview(_currentHardware.CpuId);
        _hardwareDiskPreview = FormatHashPreview(_currentHardware.DiskSerial);
        _hardwareMacPreview = FormatHashPreview(_currentHardware.MacAddress);

        // The percentages in this label are fixed text. No weighting is computed in this class.
        _hardwareWeightsSummary = $"主板UUID(40%): {_hardwareUuidPreview} | CPU(30%): {_hardwareCpuPreview} | 磁盘(20%): {_hardwareDiskPreview} | 网卡(10%): {_hardwareMacPreview}";

        _encryptedStorePathText = GetLicenseStoreFilePath();

        // 3. Load and verify saved encrypted activation
        LoadAndVerifyPersistedLicense();
    }

    /// <summary>
    /// Shortens a hardware hash for display. For example, "0123456789abcdefgh" (18 characters)
    /// becomes "0123456789ABCD...", while a value of 14 characters or fewer is only uppercased.
    /// </summary>
    private static string FormatHashPreview(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "N/A";
        if (raw.Length > 14)
        {
            return raw.Substring(0, 14).ToUpperInvariant() + "...";
        }
        return raw.ToUpperInvariant();
    }

    /// <summary>
    /// Only changes the quota text; no limit is enforced here. Negative counts are clamped to 0.
    /// </summary>
    public void UpdateRegisteredClientCount(int count)
    {
        _registeredClientCount = Math.Max(0, count);
        RefreshQuotaSummary();
    }

    private void RefreshQuotaSummary()
    {
        // Covers both the unactivated state and an activated license with no client allowance;
        // either way the text shows the count alone.
        if (!IsActivated || MaxClientCompanies <= 0)
        {
            ClientQuotaSummaryText = $"現在 {_registeredClientCount} 社 (新規追加制限中)";
            return;
        }

        ClientQuotaSummaryText = $"現在 {_registeredClientCount} 社 / 最大 {MaxClientCompanies} 社";
    }

    /// <summary>
    /// Builds the activation request from the hardware snapshot and the current time, without
    /// changing any state.
    /// </summary>
    public string ExportMachineActivationRequestJson()
    {
        MachineActivationRequest req = new()
        {
            MachineCode = CurrentMachineCode,
            Hardware = _currentHardware,
            GeneratedAtUtc = DateTime.UtcNow
        };
        return JsonSerializer.Serialize(req, new JsonSerializerOptions { WriteIndented = true });
    }

    [RelayCommand]
    public void VerifySerialKey()
    {
        // The serial is checked against the machine code; the returned tuple supplies edition,
        // expiry, seat and client limits, and the cloud AI flag.
        var (success, msg, edition, expiry, seats, clients, enableGemini) = ClientSerialKeyValidator.ValidateSerial(SerialKeyInput, CurrentMachineCode);

        if (success)
        {
            // The normalized dashed form is both displayed and saved, so a reload passes the same
            // text back through the validator.
            string normalized = NormalizeSerialDisplay(SerialKeyInput);
            // The enum is mapped to an edition string that contains "FIRM" for firm editions, so
            // ApplyActivatedState treats serials and license files the same way. Issue time is the
            // moment of verification.
            ApplyActivatedState(
                methodLabel: "HMAC-SHA256 20桁シリアルキー",
                serialNo: normalized,
                customer: "シリアルキー認証ユーザー",
                editionCode: edition == LicenseEdition.FirmNetwork ? "FIRM_NETWORK" : "SINGLE_COMPANY",
                maxSeats: seats,
                maxClients: clients,
                enableGeminiCloud: enableGemini,
                issueUtc: DateTime.UtcNow,
                expiryUtc: expiry,
                boundMachine: CurrentMachineCode,
                hardwareScore: 1.0);

            string aiInfo = enableGemini ? "Gemini有効" : "ローカルONNX専用";
            // Set after ApplyActivatedState so this success message stays; the state method does
            // not touch ValidationStatusText.
            ValidationStatusText = $"✓ シリアルキー認証成功！席位枠:{seats}台 | 最大顧問先:{clients}社 | AI:{aiInfo} | 有効期限:{expiry:yyyy-MM-dd}";

            // Only successful activations are saved. A failed attempt leaves any earlier saved
            // file on disk.
            SavePersistedLicense("SERIAL", normalized);
        }
        else
        {
            ApplyUnactivatedState("✗ シリアルキー認証失敗: " + msg);
        }

        LicenseStateChanged?.Invoke();
    }

    public LicenseValidationReport VerifyLicenseFileContent(string jsonContent)
    {
        // Validation uses the constructor's hardware snapshot and returns a match score that is
        // carried through to the display.
        LicenseValidationReport report = _validator.ValidateLicenseJson(jsonContent, _currentHardware);

        if (report.IsValid && report.Payload != null)
        {
            LicensePayload p = report.Payload;
            // Missing fields fall back: the serial becomes "LIC-" plus the first 8 nonce
            // characters uppercased, and seats and clients are raised to at least 1. The bound
            // machine falls back to the current code.
            ApplyActivatedState(
                methodLabel: "RSA-4096 オフライン電子証明書 (.lic)",
                serialNo: string.IsNullOrWhiteSpace(p.SerialNumber) ? "LIC-" + p.Nonce[..8].ToUpperInvariant() : p.SerialNumber,
                customer: string.IsNullOrWhiteSpace(p.Customer) ? "ライセンス契約顧客" : p.Customer,
                editionCode: p.Edition,
                maxSeats: Math.Max(1, p.MaxSeats),
                maxClients: Math.Max(1, p.MaxClientCompanies),
                enableGeminiCloud: p.EnableGeminiCloud,
                issueUtc: p.IssueDate,
                expiryUtc: p.ExpiryDate,
                boundMachine: string.IsNullOrWhiteSpace(p.BoundMachineCode) ? CurrentMachineCode : p.BoundMachineCode,
                hardwareScore: report.HardwareMatchScore
            );

            // AuthorizedCustomer and AuthorizedEditionLabel already hold the new values here,
            // because ApplyActivatedState has just run.
            ValidationStatusText = $"✓ オフライン証明書 (RSA-4096) 検証に成功しました！契約先: {AuthorizedCustomer} | エディション: {AuthorizedEditionLabel} | 有効期限: {p.ExpiryDate:yyyy-MM-dd}";

            // The whole JSON document is saved, so a later start re-runs full validation on it,
            // not just a stored result.
            SavePersistedLicense("LIC_FILE", jsonContent);
        }
        else
        {
            ApplyUnactivatedState("✗ オフライン証明書検証失敗: " + report.Reason);
        }

        LicenseStateChanged?.Invoke();
        // The report is returned even on failure so the caller can inspect Reason or the score.
        return report;
    }

    [RelayCommand]
    public void DeactivateLicense()
    {
        // The file is deleted before the labels are reset, so a later start cannot restore the old
        // license.
        DeletePersistedLicense();
        SerialKeyInput = string.Empty;
        ApplyUnactivatedState("✓ この端末のライセンス認証を解除（ログアウト）しました。暗号化ライセンス情報が削除され、現在［閲覧専用モード］に戻っています。");
        LicenseStateChanged?.Invoke();
    }

    [RelayCommand]
    public void OpenLicenseStoreFolder()
    {
        try
        {
            string filePath = GetLicenseStoreFilePath();
            string? dir = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(dir)) return;

            Directory.CreateDirectory(dir);
            // On macOS, "open -R" reveals the file itself when it exists; otherwise only the
            // folder opens. Windows uses explorer, and other systems use xdg-open.
            if (OperatingSystem.IsMacOS())
            {
                if (File.Exists(filePath))
                {
                    // Arguments go through the argument list without a shell, so a path containing
                    // spaces stays one argument.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open", new[] { "-R", filePath }) { UseShellExecute = false });
                }
                else
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open", new[] { dir }) { UseShellExecute = false });
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", new[] { dir }) { UseShellExecute = false });
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", new[] { dir }) { UseShellExecute = false });
            }
        }
        catch { }
    }

    private static string NormalizeSerialDisplay(string raw)
    {
        // Removes dashes and spaces before checking length; for example, "abcd-efgh
        // ijkl-mnop-qrst" becomes the 20 characters "ABCDEFGHIJKLMNOPQRST".
        string clean = raw.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        if (clean.Length == 20)
        {
            // Regroups 20 characters into five blocks of four: the example above becomes
            // "ABCD-EFGH-IJKL-MNOP-QRST".
            return $"{clean[..4]}-{clean.Substring(4, 4)}-{clean.Substring(8, 4)}-{clean.Substring(12, 4)}-{clean[16..]}";
        }
        // Any other length keeps its original dashes and is only trimmed and uppercased.
        return raw.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Sets every bound property for the activated state. Callers set ValidationStatusText
    /// afterwards.
    /// </summary>
    private void ApplyActivatedState(string methodLabel, string serialNo, string customer, string editionCode, int maxSeats, int maxClients, bool enableGeminiCloud, DateTime issueUtc, DateTime expiryUtc, string boundMachine, double hardwareScore)
    {
        IsActivated = true;
        ActivationMethodLabel = methodLabel;
        SerialNumberDisplay = serialNo;
        AuthorizedCustomer = customer;

        bool isFirm = editionCode.Contains("FIRM", StringComparison.OrdinalIgnoreCase);
        IsFirmNetworkEdition = isFirm;
        AuthorizedEditionLabel = isFirm ? $"FIRM_NETWORK (会計事務所・協同版 / 最大 {maxClients} 社)" : $"SINGLE_COMPANY (単一企業・標準版 / 最大 {maxClients} 社)";

        MaxSeats = maxSeats;
        MaxClientCompanies = maxClients;
        EnableGeminiCloud = enableGeminiCloud;

        MaxSeatsText = $"{maxSeats} 台 (同時利用・端末シート枠)";
        CloudAiPermissionText = enableGeminiCloud ? "✓ 許可 (Google Gemini Cloud / Hybrid 推論有効)" : "制限中 (ローカル ONNX オフライン推論のみ)";
        IssueDateText = $"{issueUtc.ToUniversalTime():yyyy-MM-dd HH:mm} UTC";

        // Rounds up partial days and clamps past dates to zero. An expiry 10.2 days away gives 11;
        // an expiry already passed gives 0.
        int remainingDays = Math.Max(0, (int)Math.Ceiling((expiryUtc.ToUniversalTime() - DateTime.UtcNow).TotalDays));
        RemainingDaysText = $"{remainingDays:N0} 日";
        ExpiryDateText = $"{expiryUtc.ToUniversalTime():yyyy-MM-dd} (残り {remainingDays:N0} 日)";

        BoundMachineCodeText = boundMachine + " (本機一致)";
        // The 70% text is a fixed label; only the score comes from validation. A score of 0.85
        // formats as roughly "85 %", depending on the current culture.
        HardwareMatchScoreText = $"{hardwareScore:P0} (適合・合格閾値 70%)";
        EncryptedStorePathText = GetLicenseStoreFilePath();

        FeatureUploadStatusText = "✓ 有効 (ロック解除済)";
        FeatureExportStatusText = "✓ 有効 (ロック解除済)";
        FeatureCreateClientStatusText = $"✓ 有効 (最大 {maxClients} 社)";

        // Must run after IsActivated and MaxClientCompanies are set, because RefreshQuotaSummary
        // reads both.
        RefreshQuotaSummary();

        // At 15 days or fewer left, the three labels switch to a countdown; for example, 11 days
        // gives "ACTIVE (残 11 日)".
        StatusShortLabel = remainingDays <= 15 ? $"ACTIVE (残 {remainingDays} 日)" : "ACTIVE (正規認証済)";
        StatusBadgeLabel = remainingDays <= 15 ? $"✓ 正規ライセンス認証済 (有効期限まで残り {remainingDays} 日)" : "✓ 正規ライセンス認証済 (フル機能有効)";
        TopBarLicenseBadge = remainingDays <= 15 ? $"✓ 認証済 (残{remainingDays}日)" : "✓ 認証済";
        // Built last, because it reads the customer, edition and expiry text set above.
        TopBarLicenseTooltip = $"ライセンス認証済: {AuthorizedCustomer} | {AuthorizedEditionLabel} | 有効期限: {ExpiryDateText}";
    }

    /// <summary>
    /// Puts every property set by ApplyActivatedState back to its read-only value. The caller's
    /// message becomes the status text.
    /// </summary>
    private void ApplyUnactivatedState(string message)
    {
        IsActivated = false;
        IsFirmNetworkEdition = false;
        ActivationMethodLabel = "未認証 (アクティベーション待機中)";
        SerialNumberDisplay = "—";
        AuthorizedCustomer = "未登録 (ゲスト閲覧)";
        AuthorizedEditionLabel = "未認証 (閲覧専用モード / 生産機能を制限中)";

        MaxSeats = 0;
        MaxClientCompanies = 0;
        EnableGeminiCloud = false;

        MaxSeatsText = "—";
        CloudAiPermissionText = "制限中 (要ライセンス認証)";
        IssueDateText = "—";
        ExpiryDateText = "—";
        RemainingDaysText = "0 日";
        BoundMachineCodeText = "未バインド (本機: " + CurrentMachineCode + ")";
        HardwareMatchScoreText = "未検証";
        EncryptedStorePathText = GetLicenseStoreFilePath();

        FeatureUploadStatusText = "制限中 (要認証)";
        FeatureExportStatusText = "制限中 (要認証)";
        FeatureCreateClientStatusText = "制限中 (要認証)";

        RefreshQuotaSummary();

        StatusShortLabel = "READ-ONLY (未認証)";
        StatusBadgeLabel = "● 未認証 (閲覧専用・機能制限モード)";
        TopBarLicenseBadge = "● 未認証 (閲覧のみ)";
        TopBarLicenseTooltip = "現在ライセンス未認証（閲覧専用モード）です。「証憑アップロード」「CSV出力」「新規顧問先作成」を行うにはクリックして認証してください。";

        // Set last, so the caller's message replaces any earlier status.
        ValidationStatusText = message;
    }

    /// <summary>
    /// Creates the Config folder under the user's local application data on every call, including
    /// from the constructor and both state methods.
    /// </summary>
    private static string GetLicenseStoreFilePath()
    {
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiAccounting", "Config");
        Directory.CreateDirectory(baseDir);
        return Path.Combine(baseDir, "license.dat");
    }

    /// <summary>
    /// Hashes a string containing the machine code with SHA-256 into a 32-byte key. The same
    /// machine code always gives the same key, and a different code gives a different one.
    /// </summary>
    private byte[] DeriveMachineAesKey()
    {
        string secretBase = $"AiAccounting-LicenseStore-{CurrentMachineCode}-v1";
        return SHA256.HashData(Encoding.UTF8.GetBytes(secretBase));
    }

    /// <summary>
    /// Stores the mode ("SERIAL" or "LIC_FILE"), the content and the save time. Any exception
    /// during serialization, encryption or writing is caught and ignored.
    /// </summary>
    private void SavePersistedLicense(string mode, string content)
    {
        try
        {
            PersistedLicenseRecord record = new()
            {
                Mode = mode,
                Content = content,
                SavedAtUtc = DateTime.UtcNow
            };
            byte[] plainBytes = JsonSerializer.SerializeToUtf8Bytes(record);

            using Aes aes = Aes.Create();
            aes.Key = DeriveMachineAesKey();
            // A new random IV is created for each save and stored in clear ahead of the
            // ciphertext.
            aes.GenerateIV();
            using ICryptoTransform encryptor = aes.CreateEncryptor();
            byte[] cipher = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // File layout: the IV (16 bytes for AES) followed by the ciphertext.
            // LoadAndVerifyPersistedLicense splits it at byte 16.
            byte[] finalBuf = new byte[aes.IV.Length + cipher.Length];
            Buffer.BlockCopy(aes.IV, 0, finalBuf, 0, aes.IV.Length);
            Buffer.BlockCopy(cipher, 0, finalBuf, aes.IV.Length, cipher.Length);

            string path = GetLicenseStoreFilePath();
            File.WriteAllBytes(path, finalBuf);
        }
        catch { }
    }

    /// <summary>
    /// Restores a saved license by decrypting the file and then re-running the check that matches
    /// its mode. If the file is missing, too short, or of an unknown mode, the initial state stays.
    /// </summary>
    private void LoadAndVerifyPersistedLicense()
    {
        string path = GetLicenseStoreFilePath();
        if (!File.Exists(path)) return;

        try
        {
            byte[] finalBuf = File.ReadAllBytes(path);
            // A file of 16 bytes or fewer cannot hold both an IV and ciphertext, so it is skipped
            // without changing state.
            if (finalBuf.Length <= 16) return;

            using Aes aes = Aes.Create();
            aes.Key = DeriveMachineAesKey();
            byte[] iv = finalBuf[..16];
            byte[] cipher = finalBuf[16..];
            aes.IV = iv;

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            // A decryption or JSON error from here, including one caused by a key from a different
            // machine code, goes to the catch below.
            PersistedLicenseRecord? record = JsonSerializer.Deserialize<PersistedLicenseRecord>(plain);

            if (record == null || string.IsNullOrWhiteSpace(record.Content)) return;

            // The serial is re-validated against the current machine code, not trusted from the
            // file.
            if (record.Mode == "SERIAL")
            {
                string normalized = NormalizeSerialDisplay(record.Content);
                // The restored serial is put back in the input box so the user sees what was used.
                SerialKeyInput = normalized;
                var (success, msg, edition, expiry, seats, clients, enableGemini) = ClientSerialKeyValidator.ValidateSerial(normalized, CurrentMachineCode);
                if (success)
                {
                    // The saved time stands in for the issue date, since a serial carries none.
                    ApplyActivatedState(
                        methodLabel: "HMAC-SHA256 20桁シリアルキー",
                        serialNo: normalized,
                        customer: "シリアルキー認証ユーザー",
                        editionCode: edition == LicenseEdition.FirmNetwork ? "FIRM_NETWORK" : "SINGLE_COMPANY",
                        maxSeats: seats,
                        maxClients: clients,
                        enableGeminiCloud: enableGemini,
                        issueUtc: record.SavedAtUtc,
                        expiryUtc: expiry,
                        boundMachine: CurrentMachineCode,
                        hardwareScore: 1.0);
                    string aiInfo = enableGemini ? "Gemini有効" : "ローカルONNX専用";
                    ValidationStatusText = $"✓ 保存済みシリアルキーを自動検証しました（席位:{seats}台 / 顧問先:{clients}社 / AI:{aiInfo} / 有効期限:{expiry:yyyy-MM-dd}）。";
                }
                else
                {
                    ApplyUnactivatedState("⚠ 保存済みシリアルキーが無効または期限切れです (" + msg + ")。再度アクティベーションを行ってください。");
                }
            }
            else if (record.Mode == "LIC_FILE")
            {
                // The stored JSON goes through full validation again, so expiry and hardware match
                // are checked at every start.
                LicenseValidationReport report = _validator.ValidateLicenseJson(record.Content, _currentHardware);
                if (report.IsValid && report.Payload != null)
                {
                    LicensePayload p = report.Payload;
                    ApplyActivatedState(
                        methodLabel: "RSA-4096 オフライン電子証明書 (.lic)",
                        serialNo: string.IsNullOrWhiteSpace(p.SerialNumber) ? "LIC-" + p.Nonce[..8].ToUpperInvariant() : p.SerialNumber,
                        customer: string.IsNullOrWhiteSpace(p.Customer) ? "ライセンス契約顧客" : p.Customer,
                        editionCode: p.Edition,
                        maxSeats: Math.Max(1, p.MaxSeats),
                        maxClients: Math.Max(1, p.MaxClientCompanies),
                        enableGeminiCloud: p.EnableGeminiCloud,
                        issueUtc: p.IssueDate,
                        expiryUtc: p.ExpiryDate,
                        boundMachine: string.IsNullOrWhiteSpace(p.BoundMachineCode) ? CurrentMachineCode : p.BoundMachineCode,
                        hardwareScore: report.HardwareMatchScore
                    );
                    ValidationStatusText = $"✓ 保存済みオフライン証明書を自動検証しました（契約先: {AuthorizedCustomer} / 有効期限: {p.ExpiryDate:yyyy-MM-dd}）。";
                }
                else
                {
                    ApplyUnactivatedState("⚠ 保存済み証明書が無効または期限切れです (" + report.Reason + ")。再度アクティベーションを行ってください。");
                }
            }
        }
        catch
        {
            // Every read, decrypt or parse failure ends here with the same hardware-mismatch
            // message.
            ApplyUnactivatedState("⚠ 保存済みライセンス情報が本機のハードウェアと一致しないため無効化されました。");
        }
    }

    /// <summary>
    /// Deleting a file that does not exist does nothing, and errors are caught and ignored.
    /// </summary>
    private static void DeletePersistedLicense()
    {
        try
        {
            string path = GetLicenseStoreFilePath();
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
