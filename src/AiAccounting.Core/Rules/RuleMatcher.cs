/*
 * Chooses debit and credit accounts, a tax class and a summary line for one transaction by testing
 * it against a ranked rule list. Match filters and sorts the caller's rules, or the built-in list
 * when none are given, then finds the first keyword or vendor rule and the first category rule
 * that fit. It settles the debit from the keyword rule or a suggested account, picks a rule whose
 * amount range fits as the template, and falls back to the category rule or plain defaults
 * otherwise. BuildMatchedResult turns a chosen rule into a result and raises its hit count, and
 * every pattern test goes through IsPatternMatch.
 */
using System.Text.RegularExpressions;
using AiAccounting.Core.Domain;

namespace AiAccounting.Core.Rules;

/// <summary>
/// IsMatched is true for keyword, suggested-debit and category outcomes; only the final default
/// path returns false. MatchSource holds "FORCED_KEYWORD", "AI_RECOMMENDED", "CATEGORY_FALLBACK" or
/// "FALLBACK".
/// </summary>
public record RuleMatchResult(
    bool IsMatched,
    AccountingRule? MatchedRule,
    string DebitAccount,
    string DebitSubAccount,
    string CreditAccount,
    string CreditSubAccount,
    string TaxClass,
    string GeneratedSummary,
    string MatchSource = "FALLBACK"
);

public class RuleMatcher
{
    /// <summary>
    /// Used only when the caller passes no custom rules or an empty list. The instances are static
    /// and shared, so the HitCount increments in BuildMatchedResult accumulate across all calls.
    /// </summary>
    private static readonly IReadOnlyList<AccountingRule> BuiltInFallbackRules =
    [
        new() { Name = "交通機関・タクシー・JR・Suica", Priority = 10, KeywordPattern = "JR|タクシー|Suica|PASMO|乗車券|新幹線|ETC|高速", DebitAccount = "旅費交通費", CreditAccount = "現金", TaxClass = "課対仕入込10%適格" },
        new() { Name = "通信・インターネット・切手", Priority = 20, KeywordPattern = "NTT|KDDI|SoftBank|AWS|Google|切手|宅急便|ヤマト|佐川", DebitAccount = "通信費", CreditAccount = "未払金", TaxClass = "課対仕入込10%適格" },
        new() { Name = "カフェ・会議・飲食", Priority = 30, KeywordPattern = "スターバックス|ドトール|カフェ|コーヒー|会議|弁当", DebitAccount = "会議費", CreditAccount = "現金", TaxClass = "課対仕入込10%適格" },
        new() { Name = "文房具・オフィス消耗品・Amazon", Priority = 40, KeywordPattern = "Amazon|アスクル|ヨドバシ|ビックカメラ|文具|コピー用紙|トナー", DebitAccount = "消耗品費", CreditAccount = "未払金", TaxClass = "課対仕入込10%適格" }
    ];

    /// <summary>
    /// Exactly one result is returned, chosen in this order: a settled debit account (keyword rule,
    /// then suggestion), then a category rule, then defaults.
    /// </summary>
    public RuleMatchResult Match(string vendorName, string summary, decimal totalAmount, DateTime transactionDate, bool isQualifiedInvoice, bool hasReducedTaxRate, IEnumerable<AccountingRule>? customRules = null, string category = "", string? fallbackDebitAccount = null, string? fallbackCreditAccount = null, string? taxInputMethod = null, string? taxSystemType = null, string? defaultDescriptionTemplate = null, string itemNames = "", string? clientIndustry = null, string? suggestedDebitAccount = null, string? suggestedCreditAccount = null)
    {
        bool isExempt = string.Equals(taxSystemType, "EXEMPT", StringComparison.OrdinalIgnoreCase);
        bool isTaxExcluded = string.Equals(taxInputMethod, "TAX_EXCLUDED", StringComparison.OrdinalIgnoreCase);
        // "内" when input is tax-excluded, otherwise "込"; it is spliced into every generated tax
        // class string.
        string taxMethodMid = isTaxExcluded ? "内" : "込";

        // Materialised once so the Count check and the sort read the same sequence.
        var baseRules = customRules?.ToList();
        // An INDUSTRY rule is dropped only when both its industry and the client industry are set
        // and differ after trimming; if either is blank, it stays. The sort puts CLIENT before
        // INDUSTRY before everything else, then higher Priority first, so among the built-ins the
        // Priority 40 rule is tried before 10. Ties go to rules with an amount range, then to
        // non-wildcard patterns.
        var rules = (baseRules is { Count: > 0 } ? baseRules : BuiltInFallbackRules)
            .Where(r => r.IsEnabled)
            .Where(r => !string.Equals(r.ScopeType, "INDUSTRY", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(r.IndustryType) || string.IsNullOrWhiteSpace(clientIndustry) || string.Equals(r.IndustryType.Trim(), clientIndustry.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.ScopeType?.ToUpperInvariant() switch { "CLIENT" => 3, "INDUSTRY" => 2, _ => 1 })
            .ThenByDescending(r => r.Priority)
            .ThenByDescending(r => r.MinAmount.HasValue || r.MaxAmount.HasValue ? 1 : 0)
            .ThenByDescending(r => !IsWildcardRule(r.KeywordPattern) ? 1 : 0)
            .ToList();

        // Default match text for rules whose MatchField is not VENDOR, SUMMARY or ITEM.
        string combinedText = $"{vendorName} {itemNames} {summary} {category}".Trim();
        string itemText = !string.IsNullOrWhiteSpace(itemNames) ? (itemNames + " " + summary).Trim() : summary;

        AccountingRule? matchedKeywordRule = null;
        // The first enabled non-category rule in sort order wins; the break below stops at it.
        foreach (var rule in rules.Where(r => !string.Equals(r.MatchField, "CATEGORY", StringComparison.OrdinalIgnoreCase)))
        {
            // The range is inclusive at both ends, so with Min 1000 an amount of exactly 1000
            // passes.
            if (rule.MinAmount.HasValue && totalAmount < rule.MinAmount.Value) continue;
            if (rule.MaxAmount.HasValue && totalAmount > rule.MaxAmount.Value) continue;

            string keywordPattern = rule.KeywordPattern?.Trim() ?? string.Empty;
            string vendorPattern = rule.VendorPattern?.Trim() ?? string.Empty;

            // Amount-only rules, with no keyword and no vendor pattern, can never be the keyword
            // match; they are only reached as templates further down.
            if (string.IsNullOrWhiteSpace(keywordPattern) && string.IsNullOrWhiteSpace(vendorPattern)) continue;

            bool isMatched = false;
            // A wildcard keyword matches any text once the amount range has passed.
            if (IsWildcardRule(keywordPattern))
            {
                isMatched = true;
            }
            else
            {
                var inputText = rule.MatchField?.ToUpperInvariant() switch
                {
                    "VENDOR" => vendorName,
                    "SUMMARY" => summary,
                    "ITEM" => itemText,
                    _ => combinedText,
                };
                bool keywordMatched = !string.IsNullOrWhiteSpace(keywordPattern) && IsPatternMatch(inputText, keywordPattern);
                // The vendor pattern is always tested against the vendor name, whatever MatchField
                // says, and either pattern matching is enough.
                bool vendorMatched = !string.IsNullOrWhiteSpace(vendorPattern) && IsPatternMatch(vendorName, vendorPattern);
                if (keywordMatched || vendorMatched) isMatched = true;
            }

            if (isMatched)
            {
                matchedKeywordRule = rule;
                break;
            }
        }

        // Category rules test only the category string, and need a keyword pattern and an amount
        // range that covers the total.
        var matchedCategoryRule = rules.Where(r => string.Equals(r.MatchField, "CATEGORY", StringComparison.OrdinalIgnoreCase)).FirstOrDefault(r =>
            (!r.MinAmount.HasValue || totalAmount >= r.MinAmount.Value) &&
            (!r.MaxAmount.HasValue || totalAmount <= r.MaxAmount.Value) &&
            !string.IsNullOrWhiteSpace(r.KeywordPattern) && (IsWildcardRule(r.KeywordPattern.Trim()) || IsPatternMatch(category, r.KeywordPattern.Trim())));

        string resolvedCredit = !string.IsNullOrWhiteSpace(matchedCategoryRule?.CreditAccount) ? matchedCategoryRule.CreditAccount.Trim() : !string.IsNullOrWhiteSpace(suggestedCreditAccount) ? suggestedCreditAccount.Trim() : fallbackCreditAccount!;
        // A matched rule with a blank DebitAccount yields to the suggested debit; null means
        // neither source exists.
        string? targetDebit = !string.IsNullOrWhiteSpace(matchedKeywordRule?.DebitAccount) ? matchedKeywordRule.DebitAccount.Trim() : (!string.IsNullOrWhiteSpace(suggestedDebitAccount) ? suggestedDebitAccount.Trim() : null);

        if (!string.IsNullOrWhiteSpace(targetDebit))
        {
            string matchSrc = !string.IsNullOrWhiteSpace(matchedKeywordRule?.DebitAccount) ? "FORCED_KEYWORD" : "AI_RECOMMENDED";

            // Every non-category rule booking to the same debit, in sort order, whether or not its
            // pattern matched this transaction.
            var ruleGroup = rules.Where(r => !string.Equals(r.MatchField, "CATEGORY", StringComparison.OrdinalIgnoreCase) && 
                                              string.Equals(r.DebitAccount?.Trim(), targetDebit, StringComparison.OrdinalIgnoreCase)).ToList();
            
            // Only the group's first rule is checked. Example: group[0] has Max 100000 and the
            // total is 150000, so needsFallback is true.
            bool needsFallback = ruleGroup.Count > 0 && (ruleGroup[0].MinAmount.HasValue || ruleGroup[0].MaxAmount.HasValue) &&
                                (
                                    (ruleGroup[0].MinAmount.HasValue && totalAmount < ruleGroup[0].MinAmount!.Value) ||
                                    (ruleGroup[0].MaxAmount.HasValue && totalAmount > ruleGroup[0].MaxAmount!.Value)
                                );
                                
            AccountingRule? fallbackBase = null;
            if (needsFallback)
            {
                // Looks for an amount-only rule whose range covers the total, and it may book to
                // any debit account, not only targetDebit.
                fallbackBase = rules.FirstOrDefault(r => !string.Equals(r.MatchField, "CATEGORY", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(r.KeywordPattern) && string.IsNullOrWhiteSpace(r.VendorPattern) && (r.MinAmount.HasValue || r.MaxAmount.HasValue) && (!r.MinAmount.HasValue || totalAmount >= r.MinAmount.Value) && (!r.MaxAmount.HasValue || totalAmount <= r.MaxAmount.Value));
            }

            fallbackBase ??= ruleGroup.FirstOrDefault(r => (r == matchedKeywordRule || (string.IsNullOrWhiteSpace(r.KeywordPattern) && string.IsNullOrWhiteSpace(r.VendorPattern))) && (!r.MinAmount.HasValue || totalAmount >= r.MinAmount.Value) && (!r.MaxAmount.HasValue || totalAmount <= r.MaxAmount.Value));
            // Last resort: any rule in the group whose range fits, even one whose pattern did not
            // match.
            fallbackBase ??= ruleGroup.FirstOrDefault(r => (!r.MinAmount.HasValue || totalAmount >= r.MinAmount.Value) && (!r.MaxAmount.HasValue || totalAmount <= r.MaxAmount.Value));

            if (fallbackBase != null)
            {
                return BuildMatchedResult(fallbackBase, vendorName, summary, transactionDate, isQualifiedInvoice, hasReducedTaxRate, isExempt, isTaxExcluded, taxMethodMid, resolvedCredit, defaultDescriptionTemplate, matchSrc);
            }

            // No rule fits, so the result is built directly from targetDebit with no sub-accounts
            // and no rule attached.
            string fallbackCredit = !string.IsNullOrWhiteSpace(resolvedCredit) ? resolvedCredit.Trim() : "現金";
            // The reduced-rate flag picks 8% over 10%; an exempt tax system yields "対象外"
            // regardless.
            string baseTaxClass = isExempt ? "対象外" : hasReducedTaxRate ? $"課対仕入{taxMethodMid}軽減8%適格" : $"課対仕入{taxMethodMid}10%適格";
            string fallbackTaxClass = isExempt ? "対象外" : AiAccounting.Core.Accounting.TaxCalculator.ConvertTaxClassForQualification(baseTaxClass, isQualifiedInvoice, transactionDate);
            string fallbackSummary = BuildSummary(defaultDescriptionTemplate ?? string.Empty, vendorName, summary, targetDebit);
            return new RuleMatchResult(true, null, targetDebit, string.Empty, fallbackCredit, string.Empty, fallbackTaxClass, fallbackSummary, matchSrc);
        }

        if (matchedCategoryRule != null)
        {
            // Category rules reach this point only when no debit was settled. The caller's raw
            // fallback credit is passed here, not resolvedCredit.
            return BuildMatchedResult(matchedCategoryRule, vendorName, summary, transactionDate, isQualifiedInvoice, hasReducedTaxRate, isExempt, isTaxExcluded, taxMethodMid, fallbackCreditAccount, defaultDescriptionTemplate, "CATEGORY_FALLBACK");
        }

        // Final defaults: the caller's accounts, else fixed names, with IsMatched false.
        string fallbackDebit = !string.IsNullOrWhiteSpace(fallbackDebitAccount) ? fallbackDebitAccount.Trim() : "消耗品費";
        string fallbackCreditFinal = !string.IsNullOrWhiteSpace(fallbackCreditAccount) ? fallbackCreditAccount.Trim() : "現金";
        string baseTaxClassFinal = isExempt ? "対象外" : hasReducedTaxRate ? $"課対仕入{taxMethodMid}軽減8%適格" : $"課対仕入{taxMethodMid}10%適格";
        string fallbackTaxClassFinal = isExempt ? "対象外" : AiAccounting.Core.Accounting.TaxCalculator.ConvertTaxClassForQualification(baseTaxClassFinal, isQualifiedInvoice, transactionDate);
        string fallbackSummaryFinal = BuildSummary(defaultDescriptionTemplate ?? string.Empty, vendorName, summary, fallbackDebit);
        return new RuleMatchResult(false, null, fallbackDebit, string.Empty, fallbackCreditFinal, string.Empty, fallbackTaxClassFinal, fallbackSummaryFinal, "FALLBACK");
    }

    private static RuleMatchResult BuildMatchedResult(AccountingRule rule, string vendorName, string summary, DateTime transactionDate, bool isQualifiedInvoice, bool hasReducedTaxRate, bool isExempt, bool isTaxExcluded, string taxMethodMid, string? fallbackCreditAccount, string? defaultDescriptionTemplate, string matchSource)
    {
        // Mutates the rule object passed in, so the caller's rule instances and the shared
        // built-ins both accumulate counts.
        rule.HitCount++;

        // Tax class precedence: exempt system, then the rule's rate override, then the
        // reduced-rate flag, then the rule's TaxClass, then 10%.
        string baseTaxClass;
        if (isExempt)
        {
            baseTaxClass = "対象外";
        }
        else if (!string.IsNullOrWhiteSpace(rule.TaxRateOverride))
        {
            // An override value not listed falls to the 10% class rather than being rejected.
            baseTaxClass = rule.TaxRateOverride switch
            {
                "8%軽" => $"課対仕入{taxMethodMid}軽減8%適格",
                "8%" => $"課対仕入{taxMethodMid}8%適格",
                "5%" => $"課対仕入{taxMethodMid}5%適格",
                "非課税" => "非課税仕入",
                "対象外" => "対象外",
                _ => $"課対仕入{taxMethodMid}10%適格"
            };
        }
        else if (hasReducedTaxRate)
        {
            baseTaxClass = $"課対仕入{taxMethodMid}軽減8%適格";
        }
        else if (!string.IsNullOrWhiteSpace(rule.TaxClass))
        {
            // Rewrites only the "課対仕入込" prefix under tax-excluded input, and leaves other classes
            // as written in the rule.
            baseTaxClass = isTaxExcluded ? rule.TaxClass.Replace("課対仕入込", "課対仕入内", StringComparison.Ordinal) : rule.TaxClass;
        }
        else
        {
            baseTaxClass = $"課対仕入{taxMethodMid}10%適格";
        }

        string taxClass = isExempt ? "対象外" : AiAccounting.Core.Accounting.TaxCalculator.ConvertTaxClassForQualification(baseTaxClass, isQualifiedInvoice, transactionDate);
        // A rule template beats the caller default; with both blank, BuildSummary emits "vendor
        // summary".
        string effectiveTemplate = string.IsNullOrWhiteSpace(rule.SummaryTemplate) ? (defaultDescriptionTemplate ?? string.Empty) : rule.SummaryTemplate;
        string generatedSummary = BuildSummary(effectiveTemplate, vendorName, summary, rule.DebitAccount);
        // The rule's credit wins; when it is blank, the passed credit is used, then "現金".
        return new RuleMatchResult(true, rule, rule.DebitAccount, rule.DebitSubAccount, string.IsNullOrWhiteSpace(rule.CreditAccount) ? (!string.IsNullOrWhiteSpace(fallbackCreditAccount) ? fallbackCreditAccount : "現金") : rule.CreditAccount, rule.CreditSubAccount, taxClass, generatedSummary, matchSource);
    }

    /// <summary>
    /// True if any comma-separated part (ASCII comma or "、") is "*", full-width "＊", "ALL" or
    /// "all". "All" is not a wildcard, because the check is case-sensitive.
    /// </summary>
    public static bool IsWildcardRule(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return false;
        // "、" is turned into a comma first, so "A、*" splits into "A" and "*" and returns true.
        var parts = pattern.Replace("、", ",", StringComparison.Ordinal).Split([',', '、'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var p in parts)
            if (p == "*" || p == "＊" || p == "ALL" || p == "all") return true;
        return false;
    }

    private static bool IsPatternMatch(string input, string pattern)
    {
        // A wildcard pattern matches even empty input, so this test comes before the blank check.
        if (IsWildcardRule(pattern)) return true;
        if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(pattern)) return false;
        var parts = pattern.Replace("、", ",", StringComparison.Ordinal).Split([',', '、'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var p in parts)
        {
            if (p == "*" || p == "＊" || p == "ALL" || p == "all") return true;
            // A part containing "|", ".*", "^" or "$" is treated as a case-insensitive regex; for
            // example the built-in "JR|タクシー|…" is one part that matches by alternation.
            if (p.Contains('|') || p.Contains(".*", StringComparison.Ordinal) || p.Contains('^') || p.Contains('$'))
            {
                try
                {
                    // The 50 ms limit bounds the time each evaluation can take.
                    if (Regex.IsMatch(input, p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))) return true;
                }
                catch
                {
                    if (input.Contains(p, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            else if (input.Contains(p, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// keyword stands in for the summary and item placeholders, and category defaults to keyword
    /// when blank.
    /// </summary>
    public static string BuildSummary(string template, string vendor, string keyword, string category = "")
    {
        if (string.IsNullOrWhiteSpace(template)) return (vendor + " " + keyword).Trim();
        // Placeholders are replaced case-insensitively, and {store_name} is simply removed.
        // Example: "{Vendor} {store_name} {summary}" with vendor "X" and keyword "Y" gives "X  Y",
        // which the next step turns into "X Y".
        string summaryText = template
            .Replace("{Vendor}", vendor, StringComparison.OrdinalIgnoreCase)
            .Replace("{store_name}", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("{Keyword}", keyword, StringComparison.OrdinalIgnoreCase)
            .Replace("{summary}", keyword, StringComparison.OrdinalIgnoreCase)
            .Replace("{item}", keyword, StringComparison.OrdinalIgnoreCase)
            .Replace("{items}", keyword, StringComparison.OrdinalIgnoreCase)
            .Replace("{category}", string.IsNullOrWhiteSpace(category) ? keyword : category, StringComparison.OrdinalIgnoreCase);
        // Collapses runs of whitespace left by removed or empty placeholders and trims the ends.
        return Regex.Replace(summaryText, @"\s+", " ").Trim();
    }
}
