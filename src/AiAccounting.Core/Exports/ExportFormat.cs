/*
 * Three CSV export formats; each short alias shares its long name's value.
 */
namespace AiAccounting.Core.Exports;

/// <summary>
/// 会計ソフト向け CSV 形式。短い名前は同じ形式の別名。
/// </summary>
public enum ExportFormat
{
    YayoiShiftJis = 0,
    FreeeUtf8Bom = 1,
    MoneyForwardUtf8Bom = 2,

    Yayoi = YayoiShiftJis,
    Freee = FreeeUtf8Bom,
    Mf = MoneyForwardUtf8Bom
}
