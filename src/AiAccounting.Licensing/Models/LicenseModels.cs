/*
 * Defines the JSON shapes of a license. They are a payload holding customer, limits, bound
 * hardware and validity dates; a wrapper pairing that payload with a signature string; a
 * validation result record; and an edition enum. The JsonPropertyName attributes fix the camelCase
 * names used in the serialized document.
 */
using System.Text.Json.Serialization;

namespace AiAccounting.Licensing.Models;

/// <summary>
/// 许可证 PAYLOAD 结构
/// </summary>
public class LicensePayload
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonPropertyName("serialNumber")]
    public string SerialNumber { get; set; } = string.Empty;

    [JsonPropertyName("customer")]
    public string Customer { get; set; } = string.Empty;

    [JsonPropertyName("boundMachineCode")]
    public string BoundMachineCode { get; set; } = string.Empty;

    /// <summary>
    /// This property has no initializer, so it stays null unless it is set or present in the JSON.
    /// </summary>
    [JsonPropertyName("boundHardware")]
    public HardwareFeatures BoundHardware { get; set; }

    [JsonPropertyName("edition")]
    public string Edition { get; set; } = "Standard";

    [JsonPropertyName("maxSeats")]
    public int MaxSeats { get; set; } = 1;

    [JsonPropertyName("maxClientCompanies")]
    public int MaxClientCompanies { get; set; } = 3;

    [JsonPropertyName("enableGeminiCloud")]
    public bool EnableGeminiCloud { get; set; } = true;

    /// <summary>
    /// Both dates default to the UTC time of construction, with the expiry one year later;
    /// deserialization overwrites them.
    /// </summary>
    [JsonPropertyName("issueDate")]
    public DateTime IssueDate { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("expiryDate")]
    public DateTime ExpiryDate { get; set; } = DateTime.UtcNow.AddYears(1);

    /// <summary>
    /// Each instance gets a new GUID string, so two payloads with otherwise equal fields still
    /// serialize differently.
    /// </summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; set; } = Guid.NewGuid().ToString();
}

/// <summary>
/// 完整证书包装（载荷与签名）
/// </summary>
public class SignedLicenseDocument
{
    [JsonPropertyName("payload")]
    public LicensePayload Payload { get; set; } = new();

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = string.Empty;
}

/// <summary>
/// 验签及本地硬件校验结果报告
/// </summary>
public record LicenseValidationReport(
    bool IsValid,
    string Reason,
    double HardwareMatchScore,
    bool IsTimeRollbackDetected = false,
    LicensePayload? Payload = null);

/// <summary>
/// シリアルキーが示すエディション (ステータスバイトの最下位ビット)
/// </summary>
public enum LicenseEdition
{
    /// <summary>
    /// The implicit values 0 and 1 fit the single low bit described in the summary.
    /// </summary>
    SingleCompany,
    FirmNetwork
}
