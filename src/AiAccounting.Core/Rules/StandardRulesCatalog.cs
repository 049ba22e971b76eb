/*
 * Builds a fixed starter set of eighteen accounting rules for one client, each mapping
 * comma-separated keywords to a debit account, credit account, tax rate override and tax class.
 * CreateStandardRules lists the per-rule values, and NewRule fills in the defaults and the fields
 * that every rule shares.
 */
using AiAccounting.Core.Domain;

namespace AiAccounting.Core.Rules;

public static class StandardRulesCatalog
{
    /// <summary>
    /// A new list is built on each call, so a caller can change it without affecting later calls;
    /// every rule gets the passed clientId.
    /// </summary>
    public static List<AccountingRule> CreateStandardRules(Guid clientId)
    {
        return new List<AccountingRule>
        {
            NewRule(clientId, "通信費", "R01", "NTT,ドコモ,au,ソフトバンク,楽天モバイル,通信費", "通信費", "10%", "課対仕入込10%適格"),
            NewRule(clientId, "水道光熱費", "R02", "東京電力,関西電力,都市ガス,水道料金,電気料金", "水道光熱費", "10%", "課対仕入込10%適格"),
            NewRule(clientId, "旅費交通費", "R03", "JR,新幹線,タクシー,乗車券,交通費,電車,バス,地下鉄", "旅費交通費", "対象外", "対象外"),
            NewRule(clientId, "消耗品費", "R04", "文具,事務用品,Amazon,ヨドバシ,消耗品", "消耗品費", "10%", "課対仕入込10%適格"),
            NewRule(clientId, "地代家賃", "R05", "家賃,賃料,不動産管理,共益費", "地代家賃", "対象外", "対象外", "普通預金"),
            NewRule(clientId, "接待交際費", "R06", "飲食,居酒屋,会食,接待", "接待交際費", "10%", "課対仕入込10%適格"),
            NewRule(clientId, "会議費", "R07", "会議室,セミナー参加費,ミーティング,打ち合わせ", "会議費", "10%", "課対仕入込10%適格"),
            NewRule(clientId, "新聞図書費", "R08", "新聞,書籍,定期購読,雑誌,図書", "新聞図書費", "8%軽", "課対仕入込軽減8%適格"),
            NewRule(clientId, "支払手数料", "R09", "振込手数料,銀行手数料", "支払手数料", "対象外", "対象外", "普通預金"),
            NewRule(clientId, "保険料", "R10", "損害保険,火災保険,生命保険", "保険料", "対象外", "対象外"),
            NewRule(clientId, "広告宣伝費", "R11", "広告,チラシ,印刷", "広告宣伝費", "10%", "課対仕入込10%適格"),
            NewRule(clientId, "租税公課", "R12", "収入印紙,固定資産税", "租税公課", "対象外", "対象外"),
            NewRule(clientId, "売上（請求書）", "R13", "請求書", "売掛金", string.Empty, "課対売上込10%", "売上高", 10, "CATEGORY"),
            NewRule(clientId, "消耗品（領収書）", "R14", "領収書", "消耗品費", string.Empty, "課対仕入込10%適格", "現金", 5, "CATEGORY"),
            NewRule(clientId, "仕入（請求書）", "R15", "請求書", "仕入高", string.Empty, "課対仕入込10%適格", "買掛金", 10, "CATEGORY"),
            NewRule(clientId, "入金回収（銀行明細）", "R16", "銀行明細", "普通預金", "対象外", "対象外", "売掛金", 10, "CATEGORY"),
            NewRule(clientId, "出金支払（銀行明細）", "R17", "銀行明細", "買掛金", "対象外", "対象外", "普通預金", 10, "CATEGORY"),
            NewRule(clientId, "立替経費（経費精算書）", "R18", "経費精算書", "消耗品費", string.Empty, "課対仕入込10%適格", "現金", 10, "CATEGORY")
        };
    }

    /// <summary>
    /// Trailing parameters are optional, so R01 ends up with credit 現金, priority 10 and match field
    /// ANY.
    /// </summary>
    private static AccountingRule NewRule(
        Guid clientId,
        string name,
        string ruleKey,
        string keywords,
        string debit,
        string taxRate,
        string taxClass,
        string creditAccount = "現金",
        int priority = 10,
        string matchField = "ANY")
    {
        // Keywords are stored as the single comma-joined string, not split; ScopeType GLOBAL and
        // the summary template are the same for every rule.
        return new AccountingRule
        {
            ClientId = clientId,
            Name = name,
            RuleKey = ruleKey,
            ScopeType = "GLOBAL",
            MatchField = matchField,
            KeywordPattern = keywords,
            DebitAccount = debit,
            CreditAccount = creditAccount,
            TaxRateOverride = taxRate,
            TaxClass = taxClass,
            Priority = priority,
            SummaryTemplate = "{Vendor} {Keyword}"
        };
    }
}
