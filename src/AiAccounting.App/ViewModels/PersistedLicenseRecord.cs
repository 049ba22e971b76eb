namespace AiAccounting.App.ViewModels;

/// <summary>
/// license.dat に暗号化保存される認証記録。Mode は "SERIAL" / "LIC_FILE"。
/// </summary>
public sealed class PersistedLicenseRecord
{
    public string Mode { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTime SavedAtUtc { get; set; }
}
