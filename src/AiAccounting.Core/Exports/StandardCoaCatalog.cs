/*
 * Builds the starter chart of accounts for one client from a fixed table of 21 rows: five
 * balance-sheet accounts, one revenue account and fifteen expense accounts, each with a default
 * tax rate label and a tax class. Each call returns new ClientChartOfAccount objects tied to the
 * given client id and does not save them.
 */
using AiAccounting.Core.Domain;

namespace AiAccounting.Core.Exports;

/// <summary>
/// 新規顧問先に配る標準勘定科目表。科目名は弥生会計の標準科目、標準ルール (R01〜R18) の借方・貸方を含む。
/// </summary>
public static class StandardCoaCatalog
{
    public static List<ClientChartOfAccount> CreateDefaultAccounts(Guid clientId)
    {
        // Tuple fields are positional. TaxRate is the short label, for example 8%軽 for 新聞図書費.
        // TaxClass is the full Yayoi class: 非課仕入 for rent and insurance, and 対象外 for the
        // balance-sheet accounts and 租税公課.
        var rows = new (string Code, string Name, string Type, string Category, string TaxRate, string TaxClass)[]
        {
            ("100", "現金", "ASSET", "流動資産", "対象外", "対象外"),
            ("110", "普通預金", "ASSET", "流動資産", "対象外", "対象外"),
            ("130", "売掛金", "ASSET", "流動資産", "対象外", "対象外"),
            ("300", "買掛金", "LIABILITY", "流動負債", "対象外", "対象外"),
            ("310", "未払金", "LIABILITY", "流動負債", "対象外", "対象外"),
            ("400", "売上高", "REVENUE", "売上高", "10%", "課税売上込10%"),
            ("500", "仕入高", "EXPENSE", "売上原価", "10%", "課対仕入込10%適格"),
            ("610", "旅費交通費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("611", "通信費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("612", "水道光熱費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("613", "消耗品費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("614", "地代家賃", "EXPENSE", "販売費及び一般管理費", "非課税", "非課仕入"),
            ("615", "接待交際費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("616", "会議費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("617", "新聞図書費", "EXPENSE", "販売費及び一般管理費", "8%軽", "課対仕入込軽減8%適格"),
            ("618", "支払手数料", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("619", "保険料", "EXPENSE", "販売費及び一般管理費", "非課税", "非課仕入"),
            ("620", "広告宣伝費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("621", "租税公課", "EXPENSE", "販売費及び一般管理費", "対象外", "対象外"),
            ("622", "福利厚生費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
            ("623", "雑費", "EXPENSE", "販売費及び一般管理費", "10%", "課対仕入込10%適格"),
        };

        // SortOrder follows table position from 1, so 100 gets 1 and 623 gets 21. FreeeTaxCode is
        // filled with the same Yayoi class string, so both tax columns start identical.
        return rows.Select((r, i) => new ClientChartOfAccount
        {
            ClientId = clientId,
            Code = r.Code,
            Name = r.Name,
            AccountType = r.Type,
            Category = r.Category,
            DefaultTaxRate = r.TaxRate,
            YayoiTaxClass = r.TaxClass,
            FreeeTaxCode = r.TaxClass,
            SortOrder = i + 1
        }).ToList();
    }
}
