/*
 * Drives the chart-of-accounts and rules tabs through their view model commands on a freshly
 * started test host with the seeded sample client. Each outcome is checked against the view
 * model's own counts and lists, against rows re-read from the database, and against the audit log.
 * Every test starts its own host and waits for the standard data to load first. The last test
 * renders MainWindow headlessly and presses buttons through their bindings.
 */
using System.Text;
using AiAccounting.App.Views;
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AiAccounting.Tests;

/// <summary>
/// Jobs J24–J32 of the chart-of-accounts tab (ChartOfAccountsViewModel) and the rules tab
/// (RulesViewModel) as MainWindowViewModel joins them, on the seeded sample client. What was saved
/// is read back through a fresh scope, i.e. a new database context.
/// </summary>
public class ChartAndRulesJobsTests
{
    private static async Task<TestAppHost> StartAsync()
    {
        var host = await TestAppHost.StartAsync();
        // Loading runs asynchronously after start. Polling until there are 21 accounts (the
        // standard catalog) and 18 rules (R01–R18) keeps tests from reading half-filled lists.
        await TestAppHost.WaitUntilAsync(() => host.Main.ChartOfAccounts.TotalAccountsCount == 21 && host.Main.Rules.TotalRulesCount == 18);
        return host;
    }

    /// <summary>
    /// A new scope gives a new context, so this sees only what was committed, not objects still
    /// cached by the view model's context.
    /// </summary>
    private static async Task<IReadOnlyList<ClientChartOfAccount>> SavedAccountsAsync(TestAppHost host)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>().GetAccountsAsync(host.Main.SelectedClient!.Id);
    }

    private static async Task<IReadOnlyList<AccountingRule>> SavedRulesAsync(TestAppHost host)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>().GetRulesAsync(host.Main.SelectedClient!.Id);
    }

    [Fact]
    public async Task J24_AccountsAreSearchedAndFilteredByStatus()
    {
        var coa = (await StartAsync()).Main.ChartOfAccounts;

        // The keyword is trimmed before matching and is matched against the category as well as
        // the name: 流動負債 finds 買掛金 and 未払金 by their category.
        coa.SearchKeyword = " 交通 ";
        Assert.Equal("旅費交通費", Assert.Single(coa.Accounts).Name);
        coa.SearchKeyword = "流動負債";
        Assert.Equal(new[] { "300", "310" }, coa.Accounts.Select(a => a.Code));
        coa.SearchKeyword = string.Empty;
        // All seeded accounts start active, so the inactive filter shows none and the ACTIVE
        // filter shows all 21.
        coa.SetStatusFilterCommand.Execute("inactive");
        Assert.Empty(coa.Accounts);
        coa.SetStatusFilterCommand.Execute("ACTIVE");
        Assert.Equal(21, coa.Accounts.Count);
    }

    [Fact]
    public async Task J25_AccountIsAddedThenEditedAndAudited()
    {
        var host = await StartAsync();
        var coa = host.Main.ChartOfAccounts;

        // The code given with spaces is saved as 650, so input is trimmed. The same add command
        // saves an edit instead while IsEditingAccount is set.
        coa.NewAccountCode = " 650 ";
        coa.NewAccountName = "研修費";
        await coa.AddAccountCommand.ExecuteAsync(null);
        var added = coa.Accounts.Single(a => a.Code == "650");
        Assert.Equal(22, coa.TotalAccountsCount);

        coa.StartEditAccountCommand.Execute(coa.Accounts.Single(a => a.Code == "100"));
        // Cancel leaves edit mode and saves nothing for account 100.
        coa.CancelEditAccountCommand.Execute(null);
        Assert.False(coa.IsEditingAccount);
        coa.StartEditAccountCommand.Execute(added);
        // The type picker shows labels such as EXPENSE (費用); only the code part is stored, as the
        // ASSET check below shows.
        Assert.Equal(("研修費", "EXPENSE (費用)"), (coa.NewAccountName, coa.NewAccountType));
        coa.NewAccountName = "教育研修費";
        coa.NewAccountType = "ASSET (資産)";
        coa.NewAccountDefaultTaxRate = "8%軽";
        await coa.AddAccountCommand.ExecuteAsync(null);
        Assert.False(coa.IsEditingAccount);

        var saved = (await SavedAccountsAsync(host)).Single(a => a.Code == "650");
        Assert.Equal(("教育研修費", "ASSET", "8%軽", 22), (saved.Name, saved.AccountType, saved.DefaultTaxRate, (await SavedAccountsAsync(host)).Count));
        // Both the add and the edit write a COA_UPDATED audit entry keyed by the account code.
        Assert.Equal(2, AuditLogStore.LoadAll().Count(l => l.Action == "COA_UPDATED" && l.EntityId == "650"));

        coa.NewAccountCode = "651";
        // A blank name is refused with a ⚠ status message and nothing is saved, so the count stays
        // at 22.
        coa.NewAccountName = " ";
        await coa.AddAccountCommand.ExecuteAsync(null);
        Assert.StartsWith("⚠", coa.CoaStatusMessage);
        Assert.Equal(22, (await SavedAccountsAsync(host)).Count);
    }

    [Fact]
    public async Task J26_AccountIsSuspendedAndResumed()
    {
        var host = await StartAsync();
        var coa = host.Main.ChartOfAccounts;

        // Toggling saves IsActive at once and logs an isActive diff; the INACTIVE filter then
        // lists only 622, with 20 accounts active and 1 inactive.
        await coa.ToggleAccountActiveCommand.ExecuteAsync(coa.Accounts.Single(a => a.Code == "622"));
        coa.SetStatusFilterCommand.Execute("INACTIVE");

        Assert.Equal("622", Assert.Single(coa.Accounts).Code);
        Assert.Equal((20, 1), (coa.ActiveAccountsCount, coa.InactiveAccountsCount));
        Assert.False((await SavedAccountsAsync(host)).Single(a => a.Code == "622").IsActive);
        Assert.Contains(AuditLogStore.LoadAll(), l => l.Action == "COA_UPDATED" && l.EntityId == "622" && l.DiffSummary.Contains("\"isActive\":false"));

        // Resuming the only suspended account empties the INACTIVE list, because the filter is
        // reapplied after the toggle.
        await coa.ToggleAccountActiveCommand.ExecuteAsync(coa.Accounts.Single());
        Assert.Empty(coa.Accounts);
        Assert.True((await SavedAccountsAsync(host)).Single(a => a.Code == "622").IsActive);
    }

    [Fact]
    public async Task J27_CsvImportAddsNewUpdatesExistingAndSkipsBadRows()
    {
        var host = await StartAsync();
        // After the header row come four rows. 651 has full data and is added. 613 has only a code
        // and name and updates the existing account. 999 has no name and the last row has no code,
        // so both are skipped. The returned count of 2 covers the add and the update.
        var csv = "コード,科目名,区分,弥生税区分\r\n651,研修費,販売費及び一般管理費,課対仕入込10%適格\r\n613,事務用消耗品費\r\n999\r\n,名称のみ\r\n";

        var count = await host.Main.ChartOfAccounts.ImportAccountsFromCsvStreamAsync(new MemoryStream(Encoding.UTF8.GetBytes(csv)));

        Assert.Equal(2, count);
        var saved = await SavedAccountsAsync(host);
        Assert.Equal(22, saved.Count);
        Assert.Equal(("研修費", "課対仕入込10%適格"), saved.Where(a => a.Code == "651").Select(a => (a.Name, a.YayoiTaxClass)).Single());
        // After the import, 613 is expected to carry the 課対仕入内10%適格 class in both the Yayoi and
        // freee columns, not the 込 class it was seeded with.
        Assert.Equal(("事務用消耗品費", "課対仕入内10%適格", "課対仕入内10%適格"), saved.Where(a => a.Code == "613").Select(a => (a.Name, a.YayoiTaxClass, a.FreeeTaxCode)).Single());
        Assert.DoesNotContain(saved, a => a.Code == "999" || a.Name == "名称のみ");
        Assert.Equal(22, host.Main.ChartOfAccounts.Accounts.Count);
    }

    [Fact]
    public async Task J28_RulesAreSearchedAndFilteredByScope()
    {
        var rules = (await StartAsync()).Main.Rules;

        // All 18 seeded rules are global, so the industry and client counts start at zero.
        Assert.Equal((18, 0, 0), (rules.GlobalRulesCount, rules.IndustryRulesCount, rules.ClientRulesCount));
        rules.SearchQuery = "乗車券";
        Assert.Equal("R03", Assert.Single(rules.FilteredRules).RuleKey);
        rules.SearchQuery = string.Empty;
        rules.SetScopeFilterCommand.Execute("CLIENT");
        Assert.Empty(rules.FilteredRules);
        rules.SetScopeFilterCommand.Execute("GLOBAL");
        Assert.Equal(18, rules.FilteredRules.Count);
    }

    [Fact]
    public async Task J29_RuleIsCreatedWithPickersAndPresetsThenEdited()
    {
        var host = await StartAsync();
        var rules = host.Main.Rules;

        rules.OpenCreateRuleCommand.Execute(null);
        rules.FormName = "研修";
        rules.FormKeyword = "セミナー,研修";
        // Choosing an industry preset also switches the form to industry scope.
        rules.SelectIndustryPresetCommand.Execute("IT_SOFTWARE");
        Assert.True(rules.IsFormIndustryScope);
        rules.ToggleDebitPickerCommand.Execute(null);
        rules.DebitPickerSearchText = "福利";
        rules.PickDebitAccountCommand.Execute(Assert.Single(rules.FilteredDebitAccounts));
        rules.SelectCreditPresetCommand.Execute("未払金");
        rules.SelectedTaxRateOption = rules.TaxRateOptionItems.Single(o => o.Value == "非課税");
        // A minimum above the maximum is refused: the form stays open with an error. Clearing the
        // maximum lets the same rule save.
        rules.FormMinAmountText = "5000";
        rules.FormMaxAmountText = "1000";
        await rules.SaveFormRuleCommand.ExecuteAsync(null);
        Assert.True(rules.IsFormOpen);
        Assert.NotEmpty(rules.FormErrorMessage);

        rules.FormMaxAmountText = string.Empty;
        await rules.SaveFormRuleCommand.ExecuteAsync(null);
        Assert.False(rules.IsFormOpen);
        Assert.Equal((19, 1), (rules.TotalRulesCount, rules.IndustryRulesCount));
        var saved = (await SavedRulesAsync(host)).Single(r => r.Name == "研修");
        // The chosen tax rate option is stored as a tax class. 非課税 becomes 非課税仕入, and the later
        // choices of 8% and 5% become the matching 課対仕入込…%適格 classes.
        Assert.Equal(("INDUSTRY", "IT_SOFTWARE", "福利厚生費", "未払金", 5000m, "非課税仕入"),
            (saved.ScopeType, saved.IndustryType, saved.DebitAccount, saved.CreditAccount, saved.MinAmount, saved.TaxClass));

        rules.OpenEditRuleCommand.Execute(rules.Rules.Single(r => r.Id == saved.Id));
        Assert.Equal(("5000", "福利厚生費", "変更を保存"), (rules.FormMinAmountText, rules.FormDebitDisplayLabel, rules.FormSubmitButtonText));
        // Switching to client scope stores IndustryType as an empty string, and clearing the
        // credit account also stores an empty string.
        rules.SelectedScopeOption = rules.ScopeOptionItems.Single(o => o.Value == "CLIENT");
        rules.ClearCreditAccountCommand.Execute(null);
        rules.SelectedTaxRateOption = rules.TaxRateOptionItems.Single(o => o.Value == "8%");
        await rules.SaveFormRuleCommand.ExecuteAsync(null);
        saved = (await SavedRulesAsync(host)).Single(r => r.Id == saved.Id);
        Assert.Equal(("CLIENT", "", "", "課対仕入込8%適格"), (saved.ScopeType, saved.IndustryType, saved.CreditAccount, saved.TaxClass));

        rules.OpenEditRuleCommand.Execute(rules.Rules.Single(r => r.Id == saved.Id));
        rules.SelectedTaxRateOption = rules.TaxRateOptionItems.Single(o => o.Value == "5%");
        await rules.SaveFormRuleCommand.ExecuteAsync(null);
        Assert.Equal("課対仕入込5%適格", (await SavedRulesAsync(host)).Single(r => r.Id == saved.Id).TaxClass);

        // Opening an edit and then cancelling closes the form without saving.
        rules.OpenEditRuleCommand.Execute(rules.Rules[0]);
        rules.CancelFormCommand.Execute(null);
        Assert.False(rules.IsFormOpen);
    }

    [Fact]
    public async Task J30_RuleIsDisabledAndDeleted()
    {
        var host = await StartAsync();
        var rules = host.Main.Rules;

        await rules.ToggleRuleEnabledCommand.ExecuteAsync(rules.Rules.Single(r => r.RuleKey == "R03"));
        Assert.False((await SavedRulesAsync(host)).Single(r => r.RuleKey == "R03").IsEnabled);

        // Deleting removes the rule from the database and sets a status message, which the dismiss
        // command clears.
        await rules.DeleteRuleCommand.ExecuteAsync(rules.Rules.Single(r => r.RuleKey == "R01"));
        Assert.Equal(17, rules.TotalRulesCount);
        Assert.DoesNotContain(await SavedRulesAsync(host), r => r.RuleKey == "R01");
        Assert.NotEmpty(rules.FormStatusMessage);
        rules.DismissStatusMessageCommand.Execute(null);
        Assert.Empty(rules.FormStatusMessage);
    }

    [Fact]
    public async Task J31_StandardRulesAreRestored()
    {
        var host = await StartAsync();
        var rules = host.Main.Rules;
        await rules.DeleteRuleCommand.ExecuteAsync(rules.Rules[0]);
        // This changes a rule that is still standard, through the service directly. Restore must
        // therefore reset changed rules, not only re-add the deleted one.
        rules.Rules[0].DebitAccount = "雑費";
        await host.Services.GetRequiredService<ReceiptProcessingService>().UpdateRuleAsync(rules.Rules[0]);

        await rules.RestoreDefaultRulesCommand.ExecuteAsync(null);

        var saved = await SavedRulesAsync(host);
        // Sorted keys must be exactly R01 to R18, each once, and the tab shows all 18 again.
        Assert.Equal(Enumerable.Range(1, 18).Select(i => $"R{i:D2}"), saved.Select(r => r.RuleKey).Order());
        Assert.DoesNotContain(saved, r => r.DebitAccount == "雑費");
        Assert.Equal(18, rules.FilteredRules.Count);
    }

    [Fact]
    public async Task J32_RuleTestShowsKeywordCategoryAndFallbackResults()
    {
        var rules = (await StartAsync()).Main.Rules;

        // The first run uses the form's initial test inputs, which must match a rule that has
        // 旅費交通費 as its debit account.
        rules.RunRuleTestCommand.Execute(null);
        Assert.StartsWith("✅", rules.TestResultPreview);
        Assert.Contains("借方: 旅費交通費", rules.TestResultPreview);

        // This vendor and summary are answered by the receipt-type rule R14. Once the category is
        // also emptied, the result reports that no custom rule matched.
        rules.TestVendor = "山田商店";
        rules.TestSummary = "備品";
        rules.RunRuleTestCommand.Execute(null);
        Assert.Contains("証憑種別ルール適用", rules.TestResultPreview);
        Assert.Contains("R14", rules.TestResultPreview);

        rules.TestCategory = string.Empty;
        rules.RunRuleTestCommand.Execute(null);
        Assert.Contains("カスタムルール不一致", rules.TestResultPreview);
    }

    /// <summary>
    /// The row and overlay buttons of both tabs reach the view models through the window's bindings,
    /// and a toggled row shows its new state.
    /// </summary>
    [AvaloniaFact]
    public async Task RowAndOverlayButtonsOfBothTabsRunTheirCommands()
    {
        var host = await StartAsync();
        var window = new MainWindow { DataContext = host.Main };
        window.Show();
        // The first visible ListBox is the list of the tab currently shown.
        ListBox VisibleList() => window.GetVisualDescendants().OfType<ListBox>().First(l => l.IsEffectivelyVisible);
        int Shown(string text) => VisibleList().GetVisualDescendants().OfType<TextBlock>().Count(t => t.IsEffectivelyVisible && t.Text == text);
        async Task ClickAsync(Control scope, string content)
        {
            // The button's bound command is run directly with its parameter. The test then waits
            // until the command can run again, which for an async command means its previous run
            // has finished, and re-lays out the window so new row states are drawn.
            var b = scope.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && Equals(b.Content, content));
            b.Command!.Execute(b.CommandParameter);
            await TestAppHost.WaitUntilAsync(() => b.Command.CanExecute(b.CommandParameter));
            window.UpdateLayout();
        }

        host.Main.NavigateTo("COA");
        window.UpdateLayout();
        await ClickAsync(VisibleList(), "停止/再開");
        // The first row's toggle suspends one account, and exactly one 停止中 label becomes visible
        // in the list.
        Assert.Equal((1, 1), (host.Main.ChartOfAccounts.InactiveAccountsCount, Shown("停止中")));

        host.Main.NavigateTo("RULES");
        await TestAppHost.WaitUntilAsync(() => host.Main.Rules.FilteredRules.Count == 18);
        window.UpdateLayout();
        await ClickAsync(VisibleList(), "有効/無効");
        Assert.Equal(1, Shown("無効"));
        await ClickAsync(VisibleList(), "編集");
        Assert.True(host.Main.Rules.IsFormOpen);
        // With the edit form open, a button labelled 旅費交通費 anywhere in the window picks that debit
        // account.
        await ClickAsync(window, "旅費交通費");
        Assert.Equal("旅費交通費", host.Main.Rules.FormDebitAccount);
        window.Close();
    }
}
