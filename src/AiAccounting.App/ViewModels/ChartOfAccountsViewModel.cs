/*
 * Keeps one client's chart of accounts in memory and shows a filtered subset of it in a bindable
 * collection. LoadAccountsAsync must run first, because it stores the client id and fills the
 * master list that every later command reads and changes. Adding, editing, toggling and CSV import
 * each save through the service, change the master list in place and then call ApplyFilter, which
 * rebuilds the visible list and the three counters. Only the add, edit and toggle commands write
 * an audit entry. One set of form fields serves both creating and editing, and the editing flag
 * and id decide which one happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AiAccounting.App.ViewModels;

public partial class ChartOfAccountsViewModel : ViewModelBase
{
    private readonly ReceiptProcessingService _service;
    private Guid _clientId;
    /// <summary>
    /// Master list of every loaded account, whatever the filter. Changes go here, and ApplyFilter
    /// copies the matching accounts into Accounts.
    /// </summary>
    private List<ClientChartOfAccount> _allAccounts = new();

    [ObservableProperty]
    private string _searchKeyword = string.Empty;

    /// <summary>
    /// Only the exact values "ACTIVE" and "INACTIVE" hide anything; "ALL" or any other value shows
    /// every account.
    /// </summary>
    [ObservableProperty]
    private string _statusFilter = "ALL";

    [ObservableProperty]
    private int _totalAccountsCount;

    [ObservableProperty]
    private int _activeAccountsCount;

    [ObservableProperty]
    private int _inactiveAccountsCount;

    // 編集モード状態
    [ObservableProperty]
    private bool _isEditingAccount;

    /// <summary>
    /// AddAccountAsync updates instead of inserting only when this has a value and IsEditingAccount
    /// is true.
    /// </summary>
    [ObservableProperty]
    private Guid? _editingAccountId;

    /// <summary>
    /// Each option starts with the stored type code followed by a space. StartEditAccount matches
    /// by prefix, and AddAccountAsync keeps the text before the first space, so "ASSET (資産)" is
    /// saved as "ASSET".
    /// </summary>
    public IReadOnlyList<string> AccountTypeOptions { get; } = new[] { "EXPENSE (費用)", "ASSET (資産)", "LIABILITY (負債)", "EQUITY (純資産)", "REVENUE (収益)" };
    public IReadOnlyList<string> DefaultTaxRateOptions { get; } = new[] { "10%", "8%軽", "非課税", "対象外" };

    public ObservableCollection<ClientChartOfAccount> Accounts { get; } = new();

    [ObservableProperty]
    private string _newAccountCode = string.Empty;

    [ObservableProperty]
    private string _newAccountName = string.Empty;

    [ObservableProperty]
    private string _newAccountSubAccount = string.Empty;

    [ObservableProperty]
    private string _newAccountType = "EXPENSE (費用)";

    [ObservableProperty]
    private string _newAccountCategory = "販売費及び一般管理費";

    [ObservableProperty]
    private string _newAccountDefaultTaxRate = "10%";

    [ObservableProperty]
    private string _newAccountTaxClass = "課対仕入内10%適格";

    [ObservableProperty]
    private string _coaStatusMessage = "勘定科目マスタ就緒：検索・有効/停止絞込・編集・CSVインポートに対応しています";

    public ChartOfAccountsViewModel(ReceiptProcessingService service)
    {
        _service = service;
    }

    public async Task LoadAccountsAsync(Guid clientId)
    {
        // Stored for later commands; while it is Guid.Empty, AddAccountAsync only shows a warning
        // and the CSV import returns 0.
        _clientId = clientId;
        var accounts = await _service.GetAccountsAsync(clientId);
        _allAccounts = accounts.ToList();
        ApplyFilter();
    }

    public void ApplyFilter()
    {
        // The counters are taken from the full list, so the search and status filters never change
        // them.
        Accounts.Clear();
        TotalAccountsCount = _allAccounts.Count;
        ActiveAccountsCount = _allAccounts.Count(a => a.IsActive);
        InactiveAccountsCount = _allAccounts.Count(a => !a.IsActive);

        foreach (var acc in _allAccounts)
        {
            // 状態絞込
            if (StatusFilter == "ACTIVE" && !acc.IsActive) continue;
            if (StatusFilter == "INACTIVE" && acc.IsActive) continue;

            // キーワード絞込
            if (!string.IsNullOrWhiteSpace(SearchKeyword))
            {
                // The trimmed keyword is matched case-insensitively as a substring of the name,
                // code, sub-account or category, and one match is enough to keep the account. For
                // example, "旅費" keeps an account named "旅費交通費".
                var kw = SearchKeyword.Trim();
                if (!acc.Name.Contains(kw, StringComparison.OrdinalIgnoreCase)
                    && !acc.Code.Contains(kw, StringComparison.OrdinalIgnoreCase)
                    && !acc.SubAccountName.Contains(kw, StringComparison.OrdinalIgnoreCase)
                    && !acc.Category.Contains(kw, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }
            Accounts.Add(acc);
        }
    }

    /// <summary>
    /// A change to the keyword or the status filter reruns the filter at once, so each edit of the
    /// search text rebuilds the list.
    /// </summary>
    partial void OnSearchKeywordChanged(string value) => ApplyFilter();
    partial void OnStatusFilterChanged(string value) => ApplyFilter();

    [RelayCommand]
    public void SetStatusFilter(string filter)
    {
        // Blank input falls back to "ALL". Other input is uppercased, so "active" still meets the
        // exact "ACTIVE" check in ApplyFilter.
        StatusFilter = string.IsNullOrWhiteSpace(filter) ? "ALL" : filter.ToUpperInvariant();
    }

    [RelayCommand]
    public void StartEditAccount(ClientChartOfAccount account)
    {
        if (account == null) return;
        IsEditingAccount = true;
        EditingAccountId = account.Id;
        NewAccountCode = account.Code;
        NewAccountName = account.Name;
        NewAccountSubAccount = account.SubAccountName;
        // Uses the first option (EXPENSE) when the stored type is the prefix of no option.
        NewAccountType = AccountTypeOptions.FirstOrDefault(o => o.StartsWith(account.AccountType, StringComparison.OrdinalIgnoreCase)) ?? AccountTypeOptions[0];
        NewAccountCategory = account.Category;
        // A blank stored tax rate is shown as 対象外 so that it matches one of DefaultTaxRateOptions.
        NewAccountDefaultTaxRate = string.IsNullOrWhiteSpace(account.DefaultTaxRate) ? "対象外" : account.DefaultTaxRate;
        NewAccountTaxClass = account.YayoiTaxClass;
        CoaStatusMessage = $"✎ 科目 [{account.Code} {account.Name}] を編集モードに読み込みました。";
    }

    [RelayCommand]
    public void CancelEditAccount()
    {
        // Only code, name and sub-account are cleared. Type, category, tax rate and tax class keep
        // their last values as defaults for the next entry.
        IsEditingAccount = false;
        EditingAccountId = null;
        NewAccountCode = string.Empty;
        NewAccountName = string.Empty;
        NewAccountSubAccount = string.Empty;
        CoaStatusMessage = "編集をキャンセルしました。";
    }

    [RelayCommand]
    public async Task AddAccountAsync()
    {
        // Code and name are required, and so is a loaded client, because new accounts take their
        // ClientId from it.
        if (_clientId == Guid.Empty || string.IsNullOrWhiteSpace(NewAccountCode) || string.IsNullOrWhiteSpace(NewAccountName))
        {
            CoaStatusMessage = "⚠ 科目コードと勘定科目名を入力してください。";
            return;
        }

        var acctType = NewAccountType.Split(' ')[0];
        // If the edited id is no longer in the master list, nothing is saved, but edit mode still
        // ends below.
        if (IsEditingAccount && EditingAccountId.HasValue)
        {
            var existing = _allAccounts.FirstOrDefault(a => a.Id == EditingAccountId.Value);
            if (existing != null)
            {
                existing.Code = NewAccountCode.Trim();
                existing.Name = NewAccountName.Trim();
                existing.SubAccountName = NewAccountSubAccount.Trim();
                existing.AccountType = acctType;
                existing.Category = NewAccountCategory.Trim();
                existing.DefaultTaxRate = NewAccountDefaultTaxRate.Trim();
                existing.YayoiTaxClass = NewAccountTaxClass.Trim();
                // The single tax class field fills both the Yayoi tax class and FreeeTaxCode with
                // the same text.
                existing.FreeeTaxCode = NewAccountTaxClass.Trim();
                await _service.UpdateAccountAsync(existing);
                AuditLogStore.Append("COA_UPDATED", "coa", existing.Code, $"{{\"name\":\"{AuditLogStore.JsonText(existing.Name)}\",\"taxClass\":\"{AuditLogStore.JsonText(existing.YayoiTaxClass)}\"}}", clientId: _clientId, actorName: null);
                CoaStatusMessage = $"✓ 勘定科目 [{existing.Code} {existing.Name}] を更新しました。";
            }
            IsEditingAccount = false;
            EditingAccountId = null;
        }
        else
        {
            // SortOrder grows in steps of 10 by list size. With 3 accounts loaded, the new one
            // gets (3 + 1) * 10 = 40.
            var account = new ClientChartOfAccount
            {
                ClientId = _clientId,
                Code = NewAccountCode.Trim(),
                Name = NewAccountName.Trim(),
                SubAccountName = NewAccountSubAccount.Trim(),
                AccountType = acctType,
                Category = NewAccountCategory.Trim(),
                DefaultTaxRate = NewAccountDefaultTaxRate.Trim(),
                YayoiTaxClass = NewAccountTaxClass.Trim(),
                FreeeTaxCode = NewAccountTaxClass.Trim(),
                IsActive = true,
                SortOrder = (_allAccounts.Count + 1) * 10
            };
            await _service.AddAccountAsync(account);
            // The account is added to the master list only after the service call returns. If the
            // call throws, the list stays as it was.
            _allAccounts.Add(account);
            AuditLogStore.Append("COA_UPDATED", "coa", account.Code, $"{{\"action\":\"CREATED\",\"name\":\"{AuditLogStore.JsonText(account.Name)}\"}}", clientId: _clientId, actorName: null);
            CoaStatusMessage = $"✓ 新規勘定科目 [{account.Code} {account.Name}] を追加しました。";
        }

        NewAccountCode = string.Empty;
        NewAccountName = string.Empty;
        NewAccountSubAccount = string.Empty;
        // This runs on both the update and create paths, so the new or changed account shows up or
        // drops out under the current filter.
        ApplyFilter();
    }

    [RelayCommand]
    public async Task ToggleAccountActiveAsync(ClientChartOfAccount account)
    {
        if (account == null) return;
        // The flag is flipped on the shared object before saving, and the same object sits in both
        // the master list and Accounts.
        account.IsActive = !account.IsActive;
        await _service.UpdateAccountAsync(account);
        ApplyFilter();
        // Lowercasing bool.ToString turns "True" into "true", so isActive is written as a JSON
        // boolean literal.
        AuditLogStore.Append("COA_UPDATED", "coa", account.Code, $"{{\"name\":\"{AuditLogStore.JsonText(account.Name)}\",\"isActive\":{account.IsActive.ToString().ToLowerInvariant()}}}", clientId: _clientId, actorName: null);
        CoaStatusMessage = account.IsActive
            ? $"▶ 勘定科目 [{account.Code} {account.Name}] を「有効」に再開しました。"
            : $"⏸ 勘定科目 [{account.Code} {account.Name}] を「停止中」に変更しました。";
    }

    public async Task<int> ImportAccountsFromCsvStreamAsync(Stream csvStream)
    {
        if (_clientId == Guid.Empty) return 0;
        using var reader = new StreamReader(csvStream, Encoding.UTF8, true);
        var content = await reader.ReadToEndAsync();

        // Splitting on both CR and LF with empty entries removed handles CRLF and LF endings and
        // skips blank lines.
        var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        int imported = 0;
        foreach (var line in lines)
        {
            var fields = line.Split(',').Select(c => c.Trim().Trim('"')).ToArray();
            if (fields.Length < 2) continue;
            // A row is taken as a header and skipped when its first column is コード, Code or 科目コード.
            if (fields[0].Equals("コード", StringComparison.OrdinalIgnoreCase) || fields[0].Equals("Code", StringComparison.OrdinalIgnoreCase) || fields[0].Equals("科目コード", StringComparison.OrdinalIgnoreCase)) continue;

            var code = fields[0];
            var name = fields[1];
            // Columns are read as code, name, optional category and optional tax class. A missing
            // or blank category or tax class takes the same default as the form.
            var category = fields.Length > 2 && !string.IsNullOrWhiteSpace(fields[2]) ? fields[2] : "販売費及び一般管理費";
            var yayoiTax = fields.Length > 3 && !string.IsNullOrWhiteSpace(fields[3]) ? fields[3] : "課対仕入内10%適格";

            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name)) continue;

            // Codes are matched case-insensitively. A match only gets its name, category and tax
            // class overwritten, and its type, sub-account, default tax rate and active state stay
            // as they were.
            var existing = _allAccounts.FirstOrDefault(a => string.Equals(a.Code, code, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Name = name;
                existing.Category = category;
                existing.YayoiTaxClass = yayoiTax;
                existing.FreeeTaxCode = yayoiTax;
                await _service.UpdateAccountAsync(existing);
            }
            else
            {
                // Rows for new codes set no AccountType, SubAccountName or DefaultTaxRate, so
                // these keep whatever ClientChartOfAccount gives them.
                var account = new ClientChartOfAccount
                {
                    ClientId = _clientId,
                    Code = code,
                    Name = name,
                    Category = category,
                    YayoiTaxClass = yayoiTax,
                    FreeeTaxCode = yayoiTax,
                    IsActive = true,
                    SortOrder = (_allAccounts.Count + 1) * 10
                };
                await _service.AddAccountAsync(account);
                // Once the account is in the master list, a later row with the same code updates
                // it instead of adding another, and the next SortOrder goes up by 10.
                _allAccounts.Add(account);
            }
            // Each row counts, whether it created an account or updated one.
            imported++;
        }

        ApplyFilter();
        CoaStatusMessage = $"📥 CSV インポート完了: {imported} 件の勘定科目を登録・更新しました。";
        return imported;
    }
}
