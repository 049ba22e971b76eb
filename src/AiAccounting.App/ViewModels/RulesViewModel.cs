/*
 * Backs an editor screen for one client's accounting rules. LoadRulesAsync fetches rules and
 * accounts through ReceiptProcessingService into Rules and _allAccounts, then ApplyFilter rebuilds
 * FilteredRules and the scope counts. OpenCreateRule and OpenEditRule fill the Form* properties of
 * a modal; SaveFormRuleAsync validates them and either updates the matching in-memory rule or
 * inserts a new one, then reapplies the filter. Two account pickers share _allAccounts, each
 * projecting it through its own search text. RunRuleTest passes the tester fields and the
 * in-memory Rules to a RuleMatcher and formats its result; new rules take _clientId, which is
 * Guid.Empty until LoadRulesAsync runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Rules;
using AiAccounting.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AiAccounting.App.ViewModels;

public partial class RulesViewModel : ViewModelBase
{
    /// <summary>
    /// Used for every read and write of rules and accounts; the view model keeps its own copies in
    /// Rules and _allAccounts and re-reads them only in LoadRulesAsync, which
    /// RestoreDefaultRulesAsync calls, not after save, delete or toggle.
    /// </summary>
    private readonly ReceiptProcessingService _service;
    /// <summary>
    /// Set only by LoadRulesAsync; until then it is Guid.Empty, which RestoreDefaultRulesAsync
    /// treats as no client loaded and which a rule created beforehand would carry as its ClientId.
    /// </summary>
    private Guid _clientId;

    // Overview Statistics
    [ObservableProperty] private int _totalRulesCount = 0;
    /// <summary>
    /// These counts are recomputed by ApplyFilter over all of Rules, ignoring search and scope
    /// filter; every rule lands in exactly one of them, so they sum to TotalRulesCount.
    /// </summary>
    [ObservableProperty] private int _globalRulesCount = 0;
    [ObservableProperty] private int _industryRulesCount = 0;
    [ObservableProperty] private int _clientRulesCount = 0;

    // Search Query & Filters
    [ObservableProperty] private string _searchQuery = string.Empty;
    /// <summary>
    /// "ALL" turns scope filtering off; any other value is compared ignoring case to each rule's
    /// scope.
    /// </summary>
    [ObservableProperty] private string _selectedScopeFilter = "ALL";

    /// <summary>
    /// Both filter inputs re-run ApplyFilter on every change, so typing in the search box rebuilds
    /// FilteredRules per keystroke.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => ApplyFilter();
    partial void OnSelectedScopeFilterChanged(string value) => ApplyFilter();

    // Modal Form States
    [ObservableProperty] private bool _isFormOpen = false;
    /// <summary>
    /// The two notifications make the modal title and submit text below refresh whenever this flag
    /// flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormModalTitle))]
    [NotifyPropertyChangedFor(nameof(FormSubmitButtonText))]
    private bool _isEditingExisting = false;
    /// <summary>
    /// Identifies which Rules entry SaveFormRuleAsync updates; null while creating.
    /// </summary>
    [ObservableProperty] private Guid? _editingRuleId = null;

    public string FormModalTitle => IsEditingExisting ? "ルールを編集" : "新規ルールを作成";
    public string FormSubmitButtonText => IsEditingExisting ? "変更を保存" : "ルールを作成";

    [ObservableProperty] private string _formName = string.Empty;
    [ObservableProperty] private string _formRuleKey = string.Empty;
    /// <summary>
    /// FormScopeType is the single source for scope; SelectedScopeOption and IsFormIndustryScope
    /// are derived from it, hence the two notifications.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormIndustryScope))]
    [NotifyPropertyChangedFor(nameof(SelectedScopeOption))]
    private string _formScopeType = "GLOBAL";
    
    /// <summary>
    /// Compared ignoring case here, while SaveFormRuleAsync keeps FormIndustryType only when
    /// FormScopeType equals the exact upper-case "INDUSTRY".
    /// </summary>
    public bool IsFormIndustryScope => string.Equals(FormScopeType, "INDUSTRY", StringComparison.OrdinalIgnoreCase);

    [ObservableProperty] private string _formIndustryType = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedMatchFieldOption))]
    private string _formMatchField = "ANY";
    [ObservableProperty] private string _formKeyword = string.Empty;
    /// <summary>
    /// Amounts stay as text so any input can be typed; SaveFormRuleAsync parses them, and blank
    /// means no bound.
    /// </summary>
    [ObservableProperty] private string _formMinAmountText = string.Empty;
    [ObservableProperty] private string _formMaxAmountText = string.Empty;
    
    /// <summary>
    /// Holds an account name, not a code; the picker and preset commands write names into it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormDebitDisplayLabel))]
    [NotifyPropertyChangedFor(nameof(HasSelectedDebitAccount))]
    private string _formDebitAccount = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormCreditDisplayLabel))]
    [NotifyPropertyChangedFor(nameof(HasSelectedCreditAccount))]
    private string _formCreditAccount = string.Empty;
    /// <summary>
    /// Empty means no override: it resolves to the first tax option and SaveFormRuleAsync maps it
    /// to the 10% tax class.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTaxRateOption))]
    private string _formTaxRateOverride = string.Empty;
    
    public bool HasSelectedDebitAccount => !string.IsNullOrWhiteSpace(FormDebitAccount);
    /// <summary>
    /// Shows the chosen account name, or a prompt when the field is blank or whitespace.
    /// </summary>
    public string FormDebitDisplayLabel => !string.IsNullOrWhiteSpace(FormDebitAccount) ? FormDebitAccount : "借方科目を選択・検索...";
    
    public bool HasSelectedCreditAccount => !string.IsNullOrWhiteSpace(FormCreditAccount);
    public string FormCreditDisplayLabel => !string.IsNullOrWhiteSpace(FormCreditAccount) ? FormCreditAccount : "貸方科目を選択・検索...";
    
    /// <summary>
    /// Default priority for new rules; when editing it is copied from the rule and it is not
    /// range-checked on save.
    /// </summary>
    [ObservableProperty] private int _formPriority = 10;
    [ObservableProperty] private bool _formIsEnabled = true;

    // Form Notifications
    [ObservableProperty] private string _formErrorMessage = string.Empty;
    /// <summary>
    /// Result banner that outlives the modal; set after save, delete and restore, cleared only by
    /// DismissStatusMessage.
    /// </summary>
    [ObservableProperty] private string _formStatusMessage = string.Empty;
    /// <summary>
    /// True when the keyword is a lone half-width or full-width asterisk; kept in sync by
    /// OnFormKeywordChanged and set directly in OpenEditRule.
    /// </summary>
    [ObservableProperty] private bool _hasWildcardNotice = false;

    // AI Rule Tester
    [ObservableProperty] private string _testVendor = "JR東日本";
    [ObservableProperty] private string _testSummary = "新幹線乗車券";
    [ObservableProperty] private string _testCategory = "領収書";
    [ObservableProperty] private decimal _testAmount = 5500m;
    [ObservableProperty] private bool _testIsQualified = true;
    /// <summary>
    /// Placeholder text shown until the first RunRuleTest replaces it.
    /// </summary>
    [ObservableProperty] private string _testResultPreview = "【ルールマッチング検証】をクリックすると、リアルタイム推論結果（借貸・税区分・優先度）が表示されます";

    // Dropdown Option Collections
    public string[] ScopeOptions { get; } = { "GLOBAL", "INDUSTRY", "CLIENT" };
    public string[] MatchFieldOptions { get; } = { "ANY", "VENDOR", "ITEM", "CATEGORY", "SUMMARY" };
    public string[] TaxRateOptions { get; } = { "", "10%", "8%軽", "8%", "5%", "非課税", "対象外" };
    /// <summary>
    /// Value/label pairs for the combo boxes; each Value must match the strings stored on rules,
    /// since the Selected*Option getters search by Value.
    /// </summary>
    public IReadOnlyList<RuleSelectOptionItem> ScopeOptionItems { get; } = new[] {
        new RuleSelectOptionItem("GLOBAL", "GLOBAL (事務所全体共通)"),
        new RuleSelectOptionItem("INDUSTRY", "INDUSTRY (業界共通)"),
        new RuleSelectOptionItem("CLIENT", "CLIENT (この顧客のみ)")
    };
    public IReadOnlyList<RuleSelectOptionItem> MatchFieldOptionItems { get; } = new[] {
        new RuleSelectOptionItem("ANY", "ANY (全文・総合)"),
        new RuleSelectOptionItem("VENDOR", "VENDOR (発行元・店舗名)"),
        new RuleSelectOptionItem("ITEM", "ITEM (品名・明細)"),
        new RuleSelectOptionItem("CATEGORY", "CATEGORY (票据種別)"),
        new RuleSelectOptionItem("SUMMARY", "SUMMARY (摘要)")
    };
    public IReadOnlyList<RuleSelectOptionItem> TaxRateOptionItems { get; } = new[] {
        new RuleSelectOptionItem("", "自動 (抽出税率を使用)"),
        new RuleSelectOptionItem("10%", "10%"),
        new RuleSelectOptionItem("8%軽", "8%軽"),
        new RuleSelectOptionItem("8%", "8%"),
        new RuleSelectOptionItem("5%", "5%"),
        new RuleSelectOptionItem("非課税", "非課税"),
        new RuleSelectOptionItem("対象外", "対象外")
    };
    /// <summary>
    /// Adapter between the combo box and FormScopeType: the getter finds the item whose Value
    /// equals the scope ignoring case and falls back to the first item for unknown values. Example:
    /// "client" shows the CLIENT item; "TEAM" shows GLOBAL while FormScopeType itself stays "TEAM".
    /// </summary>
    public RuleSelectOptionItem SelectedScopeOption {
        get => ScopeOptionItems.FirstOrDefault(x => string.Equals(x.Value, FormScopeType, StringComparison.OrdinalIgnoreCase)) ?? ScopeOptionItems[0];
        set {
            // Null is ignored, and the ordinal compare means picking CLIENT while the field holds
            // "client" rewrites it to "CLIENT".
            if (value != null && !string.Equals(FormScopeType, value.Value, StringComparison.Ordinal))
                FormScopeType = value.Value;
        }
    }

    public RuleSelectOptionItem SelectedMatchFieldOption {
        get => MatchFieldOptionItems.FirstOrDefault(x => string.Equals(x.Value, FormMatchField, StringComparison.OrdinalIgnoreCase)) ?? MatchFieldOptionItems[0];
        set {
            if (value != null && !string.Equals(FormMatchField, value.Value, StringComparison.Ordinal))
                FormMatchField = value.Value;
        }
    }

    public RuleSelectOptionItem SelectedTaxRateOption {
        // The ?? string.Empty lets a null override match the empty "auto" value.
        get => TaxRateOptionItems.FirstOrDefault(x => string.Equals(x.Value, FormTaxRateOverride ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? TaxRateOptionItems[0];
        set {
            if (value != null && !string.Equals(FormTaxRateOverride, value.Value, StringComparison.Ordinal))
                FormTaxRateOverride = value.Value;
        }
    }

    public string[] CommonAccountsList { get; } = new[] {
        "消耗品費", "旅費交通費", "通信費", "接待交際費", "会議費", "新聞図書費", "水道光熱費",
        "地代家賃", "支払手数料", "広告宣伝費", "諸経費", "仕入高", "売上高", "現金", "普通預金",
        "売掛金", "買掛金", "未払金", "租税公課", "保険料"
    };

    /// <summary>
    /// Built-in account choices: used alone before any client loads and when the account fetch
    /// fails, and otherwise appended after client accounts for names the client lacks.
    /// </summary>
    private static readonly IReadOnlyList<RuleAccountChoiceItem> FallbackStandardAccounts = new[] {
        new RuleAccountChoiceItem("6111", "消耗品費", "経費"),
        new RuleAccountChoiceItem("6110", "旅費交通費", "経費"),
        new RuleAccountChoiceItem("6112", "通信費", "経費"),
        new RuleAccountChoiceItem("6113", "接待交際費", "経費"),
        new RuleAccountChoiceItem("6125", "会議費", "経費"),
        new RuleAccountChoiceItem("6114", "福利厚生費", "経費"),
        new RuleAccountChoiceItem("6115", "水道光熱費", "経費"),
        new RuleAccountChoiceItem("6116", "地代家賃", "経費"),
        new RuleAccountChoiceItem("6117", "支払手数料", "経費"),
        new RuleAccountChoiceItem("6118", "広告宣伝費", "経費"),
        new RuleAccountChoiceItem("6120", "新聞図書費", "経費"),
        new RuleAccountChoiceItem("6121", "諸会費", "経費"),
        new RuleAccountChoiceItem("6122", "修繕費", "経費"),
        new RuleAccountChoiceItem("6123", "外注費", "経費"),
        new RuleAccountChoiceItem("6124", "支払報酬料", "経費"),
        new RuleAccountChoiceItem("6119", "租税公課", "経費"),
        new RuleAccountChoiceItem("6126", "保険料", "経費"),
        new RuleAccountChoiceItem("6199", "雑費", "経費"),
        new RuleAccountChoiceItem("6999", "諸経費", "経費"),
        new RuleAccountChoiceItem("5110", "仕入高", "経費"),
        new RuleAccountChoiceItem("4110", "売上高", "収益"),
        new RuleAccountChoiceItem("1110", "現金", "資産"),
        new RuleAccountChoiceItem("1120", "普通預金", "資産"),
        new RuleAccountChoiceItem("1121", "当座預金", "資産"),
        new RuleAccountChoiceItem("1130", "売掛金", "資産"),
        new RuleAccountChoiceItem("1140", "立替金", "資産"),
        new RuleAccountChoiceItem("1150", "仮払金", "資産"),
        new RuleAccountChoiceItem("2110", "買掛金", "負債"),
        new RuleAccountChoiceItem("2120", "未払金", "負債"),
        new RuleAccountChoiceItem("2121", "未払費用", "負債"),
        new RuleAccountChoiceItem("2130", "預り金", "負債")
    };

    /// <summary>
    /// Source for both pickers; LoadRulesAsync replaces it wholesale, then both filtered
    /// collections are rebuilt from it.
    /// </summary>
    private List<RuleAccountChoiceItem> _allAccounts = new();

    /// <summary>
    /// Two collections so each picker filters by its own search text.
    /// </summary>
    public ObservableCollection<RuleAccountChoiceItem> FilteredDebitAccounts { get; } = new();
    public ObservableCollection<RuleAccountChoiceItem> FilteredCreditAccounts { get; } = new();

    [ObservableProperty] private bool _isDebitPickerOpen = false;
    [ObservableProperty] private bool _isCreditPickerOpen = false;
    [ObservableProperty] private string _debitPickerSearchText = string.Empty;
    [ObservableProperty] private string _creditPickerSearchText = string.Empty;

    /// <summary>
    /// Either search box change refreshes both lists, because RefreshFilteredAccountChoices always
    /// rebuilds both.
    /// </summary>
    partial void OnDebitPickerSearchTextChanged(string value) => RefreshFilteredAccountChoices();
    partial void OnCreditPickerSearchTextChanged(string value) => RefreshFilteredAccountChoices();

    /// <summary>
    /// One matcher instance reused by every RunRuleTest call.
    /// </summary>
    private readonly RuleMatcher _matcher = new();

    /// <summary>
    /// Rules holds every loaded rule; FilteredRules is the visible subset, so any change to Rules
    /// shows only after ApplyFilter runs.
    /// </summary>
    public ObservableCollection<AccountingRule> Rules { get; } = new();
    public ObservableCollection<AccountingRule> FilteredRules { get; } = new();

    public RulesViewModel(ReceiptProcessingService service)
    {
        _service = service;
        
        // Gives the pickers choices before any client is loaded.
        _allAccounts = FallbackStandardAccounts.ToList();
        RefreshFilteredAccountChoices();
    }

    /// <summary>
    /// Order is rules, then accounts, then filter. Rules is cleared before the awaited fetch, so it
    /// is empty while pending; an exception from GetRulesAsync propagates to the caller, while one
    /// from GetAccountsAsync is caught and affects only the account list. ApplyFilter runs last so
    /// counts reflect the new rules.
    /// </summary>
    public async Task LoadRulesAsync(Guid clientId)
    {
        _clientId = clientId;
        Rules.Clear();

        var rules = await _service.GetRulesAsync(clientId);
        foreach (var r in rules)
        {
            Rules.Add(r);
        }

        try
        {
            var accounts = await _service.GetAccountsAsync(clientId);
            var mergedAccounts = new List<RuleAccountChoiceItem>();
            // Names deduplicate ignoring case across both sources. Client accounts come first, so
            // the first of duplicate client names wins and a client account named like a fallback
            // hides it; e.g. an active client "通信費" means fallback 6112 is skipped.
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Inactive client accounts are dropped, so a fallback entry with the same name takes
            // their place.
            var userAccounts = accounts.Where(a => a.IsActive);
            foreach (var acc in userAccounts)
            {
                if (seenNames.Add(acc.Name))
                {
                    // Known AccountType codes map to Japanese group labels; any other type uses
                    // the account's own Category, or the expense label when that is blank.
                    var categoryLabel = acc.AccountType switch
                    {
                        "EXPENSE" => "経費",
                        "ASSET" => "資産",
                        "LIABILITY" => "負債",
                        "REVENUE" => "収益",
                        "EQUITY" => "純資産",
                        _ => string.IsNullOrWhiteSpace(acc.Category) ? "経費" : acc.Category
                    };
                    mergedAccounts.Add(new RuleAccountChoiceItem(acc.Code, acc.Name, categoryLabel));
                }
            }

            foreach (var fallback in FallbackStandardAccounts)
            {
                if (seenNames.Add(fallback.Name))
                {
                    mergedAccounts.Add(fallback);
                }
            }

            _allAccounts = mergedAccounts;
            RefreshFilteredAccountChoices();
        }
        catch
        {
            // Any failure fetching or merging accounts is swallowed and the pickers get the
            // built-in list alone, so they are never left empty by a load error.
            _allAccounts = FallbackStandardAccounts.ToList();
            RefreshFilteredAccountChoices();
        }

        ApplyFilter();
    }

    /// <summary>
    /// Rebuilds both picker lists from _allAccounts. A trimmed empty query keeps every account;
    /// otherwise an account stays when its name, code or group label contains the query ignoring
    /// case. Example: "611" keeps fallback codes 6110 through 6119; "負債" keeps every liability
    /// account.
    /// </summary>
    private void RefreshFilteredAccountChoices()
    {
        FilteredDebitAccounts.Clear();
        var debitQuery = (DebitPickerSearchText ?? string.Empty).Trim();
        foreach (var acc in _allAccounts)
        {
            if (string.IsNullOrEmpty(debitQuery) ||
                acc.Name.Contains(debitQuery, StringComparison.OrdinalIgnoreCase) ||
                acc.Code.Contains(debitQuery, StringComparison.OrdinalIgnoreCase) ||
                acc.CategoryLabel.Contains(debitQuery, StringComparison.OrdinalIgnoreCase))
            {
                FilteredDebitAccounts.Add(acc);
            }
        }

        FilteredCreditAccounts.Clear();
        var creditQuery = (CreditPickerSearchText ?? string.Empty).Trim();
        foreach (var acc in _allAccounts)
        {
            if (string.IsNullOrEmpty(creditQuery) ||
                acc.Name.Contains(creditQuery, StringComparison.OrdinalIgnoreCase) ||
                acc.Code.Contains(creditQuery, StringComparison.OrdinalIgnoreCase) ||
                acc.CategoryLabel.Contains(creditQuery, StringComparison.OrdinalIgnoreCase))
            {
                FilteredCreditAccounts.Add(acc);
            }
        }
    }

    /// <summary>
    /// Rebuilds FilteredRules in Rules order and recounts scopes. A null ScopeType is counted and
    /// filtered as GLOBAL, and any scope other than GLOBAL or INDUSTRY counts as client. Counting
    /// runs before the filters so the stats cover every rule.
    /// </summary>
    public void ApplyFilter()
    {
        FilteredRules.Clear();
        // Lower-cased once with the invariant culture; each field is lower-cased the same way,
        // making the Contains test case-insensitive.
        var query = (SearchQuery ?? string.Empty).Trim().ToLowerInvariant();

        int global = 0;
        int industry = 0;
        int client = 0;

        foreach (var r in Rules)
        {
            var scope = r.ScopeType ?? "GLOBAL";
            if (scope.Equals("GLOBAL", StringComparison.OrdinalIgnoreCase)) global++;
            else if (scope.Equals("INDUSTRY", StringComparison.OrdinalIgnoreCase)) industry++;
            else client++;

            // "ALL" is checked ordinally, so only that exact spelling disables the scope filter.
            if (SelectedScopeFilter != "ALL" && !scope.Equals(SelectedScopeFilter, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!string.IsNullOrWhiteSpace(query))
            {
                // A rule passes when any of the six fields contains the query; null fields count
                // as no match. Example: "通信" finds rules whose debit or credit account is 通信費.
                bool matchesSearch = (r.Name?.ToLowerInvariant().Contains(query) ?? false) ||
                                     (r.KeywordPattern?.ToLowerInvariant().Contains(query) ?? false) ||
                                     (r.RuleKey?.ToLowerInvariant().Contains(query) ?? false) ||
                                     (r.DebitAccount?.ToLowerInvariant().Contains(query) ?? false) ||
                                     (r.CreditAccount?.ToLowerInvariant().Contains(query) ?? false) ||
                                     (r.IndustryType?.ToLowerInvariant().Contains(query) ?? false);
                if (!matchesSearch) continue;
            }

            FilteredRules.Add(r);
        }

        TotalRulesCount = Rules.Count;
        GlobalRulesCount = global;
        IndustryRulesCount = industry;
        ClientRulesCount = client;
    }

    /// <summary>
    /// Filtering reruns through the OnSelectedScopeFilterChanged hook; passing the current value
    /// again does nothing, as the generated setter skips equal values.
    /// </summary>
    [RelayCommand]
    public void SetScopeFilter(string scope)
    {
        SelectedScopeFilter = scope;
    }

    /// <summary>
    /// Resets every form field to new-rule defaults; FormStatusMessage is left alone. The explicit
    /// refresh is needed because clearing already-empty search texts does not fire their change
    /// hooks.
    /// </summary>
    [RelayCommand]
    public void OpenCreateRule()
    {
        IsEditingExisting = false;
        EditingRuleId = null;
        FormName = string.Empty;
        FormRuleKey = string.Empty;
        FormScopeType = "GLOBAL";
        FormIndustryType = string.Empty;
        FormMatchField = "ANY";
        FormKeyword = string.Empty;
        FormMinAmountText = string.Empty;
        FormMaxAmountText = string.Empty;
        FormDebitAccount = string.Empty;
        FormCreditAccount = string.Empty;
        FormTaxRateOverride = string.Empty;
        FormPriority = 10;
        FormIsEnabled = true;
        FormErrorMessage = string.Empty;
        HasWildcardNotice = false;

        IsDebitPickerOpen = false;
        IsCreditPickerOpen = false;
        DebitPickerSearchText = string.Empty;
        CreditPickerSearchText = string.Empty;
        RefreshFilteredAccountChoices();

        IsFormOpen = true;
    }

    /// <summary>
    /// Copies the rule into the form, with the same defaults as a new rule for null fields. Amounts
    /// use "0.##" in the current culture, so 1500.00 shows as "1500" and 99.999 as "100", and
    /// saving unchanged writes back the rounded value.
    /// </summary>
    [RelayCommand]
    public void OpenEditRule(AccountingRule rule)
    {
        if (rule == null) return;

        IsEditingExisting = true;
        EditingRuleId = rule.Id;
        FormName = rule.Name ?? string.Empty;
        FormRuleKey = rule.RuleKey ?? string.Empty;
        FormScopeType = rule.ScopeType ?? "GLOBAL";
        FormIndustryType = rule.IndustryType ?? string.Empty;
        FormMatchField = rule.MatchField ?? "ANY";
        FormKeyword = rule.KeywordPattern ?? string.Empty;
        FormMinAmountText = rule.MinAmount?.ToString("0.##") ?? string.Empty;
        FormMaxAmountText = rule.MaxAmount?.ToString("0.##") ?? string.Empty;
        FormDebitAccount = rule.DebitAccount ?? string.Empty;
        FormCreditAccount = rule.CreditAccount ?? string.Empty;
        FormTaxRateOverride = rule.TaxRateOverride ?? string.Empty;
        FormPriority = rule.Priority;
        FormIsEnabled = rule.IsEnabled;
        FormErrorMessage = string.Empty;
        // Set directly because OnFormKeywordChanged runs only when FormKeyword actually changes,
        // and reopening with the same keyword would not trigger it.
        HasWildcardNotice = FormKeyword.Trim() == "*" || FormKeyword.Trim() == "＊";

        IsDebitPickerOpen = false;
        IsCreditPickerOpen = false;
        DebitPickerSearchText = string.Empty;
        CreditPickerSearchText = string.Empty;
        RefreshFilteredAccountChoices();

        IsFormOpen = true;
    }

    /// <summary>
    /// Closes the form without resetting field values; the next open command overwrites them.
    /// </summary>
    [RelayCommand]
    public void CancelForm()
    {
        IsDebitPickerOpen = false;
        IsCreditPickerOpen = false;
        IsFormOpen = false;
        FormErrorMessage = string.Empty;
    }

    /// <summary>
    /// Opening one picker closes the other and clears its own search; closing keeps the search
    /// text.
    /// </summary>
    [RelayCommand]
    public void ToggleDebitPicker()
    {
        IsDebitPickerOpen = !IsDebitPickerOpen;
        if (IsDebitPickerOpen)
        {
            IsCreditPickerOpen = false;
            DebitPickerSearchText = string.Empty;
            RefreshFilteredAccountChoices();
        }
    }

    [RelayCommand]
    public void ToggleCreditPicker()
    {
        IsCreditPickerOpen = !IsCreditPickerOpen;
        if (IsCreditPickerOpen)
        {
            IsDebitPickerOpen = false;
            CreditPickerSearchText = string.Empty;
            RefreshFilteredAccountChoices();
        }
    }

    /// <summary>
    /// A null item keeps the current account but still closes the picker.
    /// </summary>
    [RelayCommand]
    public void PickDebitAccount(RuleAccountChoiceItem item)
    {
        if (item != null) FormDebitAccount = item.Name;
        IsDebitPickerOpen = false;
    }

    [RelayCommand]
    public void PickCreditAccount(RuleAccountChoiceItem item)
    {
        if (item != null) FormCreditAccount = item.Name;
        IsCreditPickerOpen = false;
    }

    /// <summary>
    /// Switches scope to INDUSTRY together with the industry name, so IsFormIndustryScope turns
    /// true.
    /// </summary>
    [RelayCommand]
    public void SelectIndustryPreset(string industry)
    {
        FormScopeType = "INDUSTRY";
        FormIndustryType = industry;
    }

    [RelayCommand]
    public void SelectDebitPreset(string account)
    {
        FormDebitAccount = account;
        IsDebitPickerOpen = false;
    }

    [RelayCommand]
    public void SelectCreditPreset(string account) {
        FormCreditAccount = account;
        IsCreditPickerOpen = false;
    }

    [RelayCommand]
    public void ClearCreditAccount() {
        FormCreditAccount = string.Empty;
        IsCreditPickerOpen = false;
    }

    /// <summary>
    /// Checks run in order: debit account required, each amount must parse, then min must not
    /// exceed max; the first failure sets FormErrorMessage and returns with the form open. The
    /// credit account may be blank. Example: min "5000", max "1000" fails; min "1000", max blank
    /// saves with no upper bound.
    /// </summary>
    [RelayCommand]
    public async Task SaveFormRuleAsync()
    {
        FormErrorMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(FormDebitAccount))
        {
            FormErrorMessage = "借方科目を指定してください";
            return;
        }

        decimal? minAmt = null;
        if (!string.IsNullOrWhiteSpace(FormMinAmountText))
        {
            // decimal.TryParse uses the current culture, so with comma group separators "1,000"
            // parses as 1000.
            if (decimal.TryParse(FormMinAmountText.Trim(), out var parsed))
                minAmt = parsed;
            else
            {
                FormErrorMessage = "下限金額には有効な数値を入力してください";
                return;
            }
        }

        decimal? maxAmt = null;
        if (!string.IsNullOrWhiteSpace(FormMaxAmountText))
        {
            if (decimal.TryParse(FormMaxAmountText.Trim(), out var parsed))
                maxAmt = parsed;
            else
            {
                FormErrorMessage = "上限金額には有効な数値を入力してください";
                return;
            }
        }

        if (minAmt.HasValue && maxAmt.HasValue && minAmt.Value > maxAmt.Value)
        {
            FormErrorMessage = "適用金額の下限は上限以下である必要があります";
            return;
        }

        // Each listed override maps to its tax class; empty "auto" or any other value yields the
        // 10% class. Example: "8%軽" gives the reduced 8% class, "" gives the 10% class.
        var taxClass = FormTaxRateOverride switch
        {
            "8%軽" => "課対仕入込軽減8%適格",
            "8%" => "課対仕入込8%適格",
            "5%" => "課対仕入込5%適格",
            "非課税" => "非課税仕入",
            "対象外" => "対象外",
            _ => "課対仕入込10%適格"
        };

        // The edit path changes the object already in Rules; if no rule has that id, nothing is
        // saved and no message is set, yet the form still closes below.
        if (IsEditingExisting && EditingRuleId.HasValue)
        {
            var existing = Rules.FirstOrDefault(r => r.Id == EditingRuleId.Value);
            if (existing != null)
            {
                existing.Name = FormName?.Trim() ?? string.Empty;
                existing.RuleKey = FormRuleKey?.Trim() ?? string.Empty;
                existing.ScopeType = FormScopeType ?? "GLOBAL";
                // Industry is kept only for scope exactly "INDUSTRY"; any other scope stores
                // empty, dropping a typed industry.
                existing.IndustryType = FormScopeType == "INDUSTRY" ? (FormIndustryType?.Trim() ?? string.Empty) : string.Empty;
                existing.MatchField = FormMatchField ?? "ANY";
                existing.KeywordPattern = FormKeyword?.Trim() ?? string.Empty;
                existing.MinAmount = minAmt;
                existing.MaxAmount = maxAmt;
                existing.DebitAccount = FormDebitAccount.Trim();
                existing.CreditAccount = FormCreditAccount?.Trim() ?? string.Empty;
                existing.TaxRateOverride = FormTaxRateOverride?.Trim() ?? string.Empty;
                existing.TaxClass = taxClass;
                existing.Priority = FormPriority;
                existing.IsEnabled = FormIsEnabled;

                // The in-memory rule is already changed when this awaits; if it throws, those
                // changes stay and the form remains open.
                await _service.UpdateRuleAsync(existing);

                // Removing and reinserting at the same index makes the collection raise change
                // events so views bound to Rules redraw the edited entry.
                var idx = Rules.IndexOf(existing);
                if (idx >= 0) 
                {
                    Rules.RemoveAt(idx);
                    Rules.Insert(idx, existing);
                }
                FormStatusMessage = $"ルール「{existing.DisplayName}」を更新しました";
            }
        }
        else
        {
            // The new rule is tied to the client last loaded through _clientId.
            var newRule = new AccountingRule
            {
                ClientId = _clientId,
                Name = FormName?.Trim() ?? string.Empty,
                RuleKey = FormRuleKey?.Trim() ?? string.Empty,
                ScopeType = FormScopeType ?? "GLOBAL",
                IndustryType = FormScopeType == "INDUSTRY" ? (FormIndustryType?.Trim() ?? string.Empty) : string.Empty,
                MatchField = FormMatchField ?? "ANY",
                KeywordPattern = FormKeyword?.Trim() ?? string.Empty,
                MinAmount = minAmt,
                MaxAmount = maxAmt,
                DebitAccount = FormDebitAccount.Trim(),
                CreditAccount = FormCreditAccount?.Trim() ?? string.Empty,
                TaxRateOverride = FormTaxRateOverride?.Trim() ?? string.Empty,
                TaxClass = taxClass,
                Priority = FormPriority,
                IsEnabled = FormIsEnabled
            };

            await _service.AddRuleAsync(newRule);
            // Inserted at the front, so it is listed first after ApplyFilter whatever its
            // priority.
            Rules.Insert(0, newRule);
            FormStatusMessage = $"ルール「{newRule.DisplayName}」を作成しました";
        }

        IsDebitPickerOpen = false;
        IsCreditPickerOpen = false;
        IsFormOpen = false;
        // Reapplied so the saved rule shows or hides per the current search and scope, and counts
        // update.
        ApplyFilter();
    }

    [RelayCommand]
    public async Task DeleteRuleAsync(AccountingRule rule)
    {
        if (rule == null) return;
        // The local list changes only after the service delete completes.
        await _service.DeleteRuleAsync(rule.Id);
        Rules.Remove(rule);
        ApplyFilter();
        // Uses the raw Name, where the save messages use DisplayName.
        FormStatusMessage = $"ルール「{rule.Name}」を削除しました";
    }

    [RelayCommand]
    public async Task ToggleRuleEnabledAsync(AccountingRule rule)
    {
        if (rule == null) return;
        // The flag is flipped in memory before saving and stays flipped if the update throws.
        rule.IsEnabled = !rule.IsEnabled;
        await _service.UpdateRuleAsync(rule);
        ApplyFilter();
    }

    [RelayCommand]
    public async Task RestoreDefaultRulesAsync()
    {
        // Does nothing until a client has been loaded.
        if (_clientId == Guid.Empty) return;
        await _service.RestoreDefaultRulesAsync(_clientId);
        // Full reload replaces Rules and the account list with what the service now returns.
        await LoadRulesAsync(_clientId);
        FormStatusMessage = "Web 端互換の標準共通ルール (R01~R18 & 業界モデル) を復元しました";
    }

    [RelayCommand]
    public void DismissStatusMessage()
    {
        FormStatusMessage = string.Empty;
    }

    /// <summary>
    /// The result is read in a fixed order: forced keyword, then recommendation, then any other
    /// matched rule, else the fallback journal entry.
    /// </summary>
    [RelayCommand]
    public void RunRuleTest()
    {
        // The tester runs against the in-memory Rules, so unsaved edits are not seen but saved
        // ones are, without a reload. It always uses today's date and no reduced tax rate.
        var result = _matcher.Match(
            vendorName: TestVendor,
            summary: TestSummary,
            totalAmount: TestAmount,
            transactionDate: DateTime.Today,
            isQualifiedInvoice: TestIsQualified,
            hasReducedTaxRate: false,
            customRules: Rules,
            category: TestCategory
        );

        // A forced-keyword result without a MatchedRule falls through to the later branches, since
        // scope and key cannot be shown.
        if (result.MatchSource == "FORCED_KEYWORD" && result.MatchedRule != null)
        {
            var r = result.MatchedRule;
            var scopeLabel = $"[{r.ScopeType}]" + (string.IsNullOrWhiteSpace(r.IndustryType) ? "" : $"({r.IndustryType})");
            TestResultPreview = $"✅ 強制キーワード命中: {scopeLabel} {r.DisplayName} (キー:{r.DisplayRuleKey} / 優先度:{r.Priority}) ➔ 借方: {result.DebitAccount} | 貸方: {result.CreditAccount} | 税区分: {result.TaxClass} | 生成摘要: 「{result.GeneratedSummary}」";
        }
        else if (result.MatchSource == "AI_RECOMMENDED")
        {
            // The linked rule is optional here and appended only when the matcher returned one.
            var refRule = result.MatchedRule != null ? $" (連携ルール: {result.MatchedRule.DisplayRuleKey} {result.MatchedRule.DisplayName})" : "";
            TestResultPreview = $"✨ キーワード未命中 ➔ 推薦科目により自動判定{refRule}: 借方: {result.DebitAccount} | 貸方: {result.CreditAccount} | 税区分: {result.TaxClass} | 生成摘要: 「{result.GeneratedSummary}」";
        }
        else if (result.IsMatched && result.MatchedRule != null)
        {
            var r = result.MatchedRule;
            var scopeLabel = $"[{r.ScopeType}]" + (string.IsNullOrWhiteSpace(r.IndustryType) ? "" : $"({r.IndustryType})");
            TestResultPreview = $"ℹ️ 証憑種別ルール適用: {scopeLabel} {r.DisplayName} (キー:{r.DisplayRuleKey}) ➔ 借方: {result.DebitAccount} | 貸方: {result.CreditAccount} | 税区分: {result.TaxClass}";
        }
        else
        {
            // Reached when nothing matched; the matcher's default accounts and tax class are still
            // shown.
            TestResultPreview = $"ℹ️ カスタムルール不一致 ➔ 既定フォールバック仕訳: 借方: {result.DebitAccount} | 貸方: {result.CreditAccount} | 税区分: {result.TaxClass}";
        }
    }

    /// <summary>
    /// Both the half-width and the full-width asterisk count after trimming; a null value gives
    /// false.
    /// </summary>
    partial void OnFormKeywordChanged(string value)
    {
        HasWildcardNotice = value?.Trim() == "*" || value?.Trim() == "＊";
    }
}
