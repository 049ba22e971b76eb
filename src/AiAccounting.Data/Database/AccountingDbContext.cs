/*
 * An EF Core context over SQLite holds client companies, charts of accounts, rules, receipts,
 * journals and the invoice-number cache. Startup calls EnsureInitializedAndSeededAsync, which
 * creates the database if it is missing. It then probes for columns added later and, if any probe
 * fails, adds the missing columns one statement at a time. Next it creates the cache table if it
 * is absent. An empty company table gets a sample company with the standard accounts and rules;
 * otherwise stored preset rules are updated in place.
 */
using AiAccounting.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AiAccounting.Data.Database;

public class AccountingDbContext : DbContext
{
    static AccountingDbContext()
    {
        // Runs once per process, before the first context is built, so the SQLite native provider
        // is registered before any connection opens.
        SQLitePCL.Batteries_V2.Init();
    }

    public AccountingDbContext(DbContextOptions<AccountingDbContext> options) : base(options)
    {
    }


    public DbSet<ClientCompany> ClientCompanies => Set<ClientCompany>();
    public DbSet<ClientChartOfAccount> ChartOfAccounts => Set<ClientChartOfAccount>();
    public DbSet<AccountingRule> AccountingRules => Set<AccountingRule>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<ReceiptItem> ReceiptItems => Set<ReceiptItem>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();

    /// <summary>登録番号照会結果のキャッシュ。</summary>
    public DbSet<NtaInvoiceCacheEntry> NtaInvoiceCaches => Set<NtaInvoiceCacheEntry>();

    /// <summary>
    /// Each entity's mapping lives in its own configuration class. The cache table built by hand in
    /// EnsureInitializedAndSeededAsync has to match what NtaInvoiceCacheConfiguration maps.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.ClientCompanyConfiguration());
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.ClientChartOfAccountConfiguration());
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.AccountingRuleConfiguration());
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.ReceiptConfiguration());
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.ReceiptItemConfiguration());
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.JournalEntryConfiguration());
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.JournalLineConfiguration());
        modelBuilder.ApplyConfiguration(new AiAccounting.Data.Configurations.NtaInvoiceCacheConfiguration());
    }

    public async Task EnsureInitializedAndSeededAsync(CancellationToken cancellationToken = default)
    {
        // EnsureCreatedAsync leaves an existing database's schema as it is, so databases made
        // before newer columns or tables existed need the repairs below.
        await Database.EnsureCreatedAsync(cancellationToken);

        // 追加カラムの存在確認: 欠損時のみカラム追加を実行
        try
        {
            // These queries only check that the columns exist. A query naming a missing column
            // fails even on an empty table, and any failure sends control to the catch.
            _ = await ClientCompanies
                .Select(c => new { c.YayoiTargetEdition, c.Status, c.UseCustomPolicy, c.CustomPointHandlingMode, c.CustomDescriptionTemplate, c.CustomMaxSummaryLength, c.CustomDefaultFallbackCategory })
                .FirstOrDefaultAsync(cancellationToken);
            _ = await ChartOfAccounts
                .Select(a => new { a.AccountType, a.IsActive })
                .FirstOrDefaultAsync(cancellationToken);
            _ = await AccountingRules
                .Select(r => r.RuleKey)
                .FirstOrDefaultAsync(cancellationToken);
            _ = await Receipts.Select(r => new { r.RevisionReason, r.ThoughtChainJson, r.FileHashSha256 }).FirstOrDefaultAsync(cancellationToken);
        }
        catch
        {
            // The probe cannot tell which column is missing, so every ALTER is attempted, and the
            // ones for columns that already exist fail harmlessly.
            await ApplyNonDestructiveSchemaMigrationsAsync(cancellationToken);
        }

        // 既存 DB に NtaInvoiceCaches が無い場合に作成
        try
        {
            // Both statements are sent as one raw command, and IF NOT EXISTS makes it a no-op on
            // databases that already have the table. The column names and types have to stay in
            // line with the entity mapping.
            await Database.ExecuteSqlRawAsync(
                "CREATE TABLE IF NOT EXISTS \"NtaInvoiceCaches\" (\n" +
                "    \"CanonicalNumber\" TEXT NOT NULL CONSTRAINT \"PK_NtaInvoiceCaches\" PRIMARY KEY,\n" +
                "    \"CachedDate\" TEXT NOT NULL,\n" +
                "    \"FoundInRegistry\" BOOLEAN NOT NULL,\n" +
                "    \"RegisteredName\" TEXT NOT NULL,\n" +
                "    \"Address\" TEXT NOT NULL,\n" +
                "    \"RegistrationDate\" TEXT NOT NULL,\n" +
                "    \"DisposalDate\" TEXT NOT NULL,\n" +
                "    \"ExpireDate\" TEXT NOT NULL\n" +
                ");\n" +
                "CREATE INDEX IF NOT EXISTS \"IX_NtaInvoiceCaches_CachedDate\" ON \"NtaInvoiceCaches\" (\"CachedDate\");",
                cancellationToken);
        }
        catch { /* 失敗時は無視 */ }

        // Seeding happens only when no company exists. Any existing company, even one added by the
        // user, sends control to the rule migration instead.
        if (!await ClientCompanies.AnyAsync(cancellationToken))
        {
            // The fiscal year running on the local clock plus month 04 gives the period start, e.g.
            // 2025-06 and 2026-02 both become "2025-04", which matches FiscalYearStartMonth = 4.
            var fiscalYear = DateTime.Now.AddMonths(-3).Year;
            var company = new ClientCompany
            {
                Name = "株式会社サンプル商事 (標準帳簿)",
                TaxSystem = "原則課税（税込）",
                AccountingPeriodStart = $"{fiscalYear:D4}-04",
                FiscalYearStartMonth = 4,
                RoundingMode = TaxRoundingMode.RoundDown
            };

            // The accounts and rules are attached through the company's own collections, so the
            // single save below inserts the company, its accounts and its rules together.
            var coaList = Core.Exports.StandardCoaCatalog.CreateDefaultAccounts(company.Id);
            company.ChartOfAccounts.AddRange(coaList);

            // 標準仕訳ルールの初期シード
            var standardRules = Core.Rules.StandardRulesCatalog.CreateStandardRules(company.Id);
            company.AccountingRules.AddRange(standardRules);

            ClientCompanies.Add(company);
            await SaveChangesAsync(cancellationToken);
        }
        else
        {
            // 既存 DB: 旧バージョンの標準ルールを無破壊で更新
            await MigrateLegacyStandardRulesAsync(cancellationToken);
        }
    }

    // 旧プリセットルールを現行の標準ルールに合わせて更新（未使用の業種ルールは削除）
    private async Task MigrateLegacyStandardRulesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Loads every rule for every company, not just one.
            var rules = await AccountingRules.ToListAsync(cancellationToken);
            // A database that has companies but no rules gets the standard set, tied only to the
            // first company returned.
            if (rules.Count == 0)
            {
                var firstCompany = await ClientCompanies.FirstOrDefaultAsync(cancellationToken);
                if (firstCompany != null)
                {
                    var standardRules = Core.Rules.StandardRulesCatalog.CreateStandardRules(firstCompany.Id);
                    AccountingRules.AddRange(standardRules);
                    await SaveChangesAsync(cancellationToken);
                }
                return;
            }

            // The catalog is used only as a template looked up by RuleKey, ignoring case, so the
            // company id passed here never reaches stored rules. Duplicate keys in the catalog
            // would make ToDictionary throw, and the outer catch would then skip the whole
            // migration.
            var catalog = Core.Rules.StandardRulesCatalog.CreateStandardRules(Guid.Empty)
                .Where(r => !string.IsNullOrWhiteSpace(r.RuleKey))
                .ToDictionary(r => r.RuleKey, r => r, StringComparer.OrdinalIgnoreCase);

            var anyChanged = false;
            foreach (var rule in rules)
            {
                // Only these two industry presets are dropped, and only while they have never
                // matched, since a HitCount of zero means no receipt has used them. This key check
                // is case-sensitive, unlike the catalog lookup.
                if ((rule.RuleKey == "IND_IT_01" || rule.RuleKey == "IND_FOOD_01") && rule.HitCount == 0)
                {
                    AccountingRules.Remove(rule);
                    anyChanged = true;
                    continue;
                }

                // Rules with a blank key are skipped, including rows that got the empty-string
                // default when the RuleKey column was added. Keys not in the current catalog are
                // skipped too.
                if (string.IsNullOrWhiteSpace(rule.RuleKey) || !catalog.TryGetValue(rule.RuleKey, out var newRule))
                {
                    continue;
                }

                // A rule counts as a legacy preset if its keyword pattern still uses '|'
                // alternation, if R13, R14, R15 or R18 still carries a 10% tax override, or if R02
                // still carries the reduced 8% one. Other rules are left as they are, so user edits
                // survive.
                var isLegacyPreset = rule.KeywordPattern.Contains('|') ||
                    ((rule.RuleKey == "R13" || rule.RuleKey == "R14" || rule.RuleKey == "R15" || rule.RuleKey == "R18") && rule.TaxRateOverride == "10%") ||
                    (rule.RuleKey == "R02" && rule.TaxRateOverride == "8%軽");

                // Only the pattern, tax fields and both accounts are replaced. RuleKey, HitCount
                // and other columns keep their stored values.
                if (isLegacyPreset)
                {
                    rule.KeywordPattern = newRule.KeywordPattern;
                    rule.TaxRateOverride = newRule.TaxRateOverride;
                    rule.TaxClass = newRule.TaxClass;
                    rule.DebitAccount = newRule.DebitAccount;
                    rule.CreditAccount = newRule.CreditAccount;
                    anyChanged = true;
                }
            }

            // The save runs only if a rule was removed or rewritten, so a database already up to
            // date does not write anything.
            if (anyChanged)
            {
                await SaveChangesAsync(cancellationToken);
            }
        }
        catch
        {
            // 初回起動時のテーブル/行未存在は無視
        }
    }

    // 欠損カラムを無破壊で追加する
    private async Task ApplyNonDestructiveSchemaMigrationsAsync(CancellationToken cancellationToken)
    {
        // SQLite only accepts a NOT NULL column added by ALTER TABLE if it has a non-null default.
        // Existing rows take these defaults, for example 64 for CustomMaxSummaryLength and '[]'
        // for ThoughtChainJson.
        var sql = new[]
        {
            // ClientCompanies の追加カラム
            """ALTER TABLE "ClientCompanies" ADD COLUMN "YayoiTargetEdition" TEXT NOT NULL DEFAULT 'YAYOI_DESKTOP';""",
            """ALTER TABLE "ClientCompanies" ADD COLUMN "Status" TEXT NOT NULL DEFAULT 'ACTIVE';""",
            """ALTER TABLE "ClientCompanies" ADD COLUMN "UseCustomPolicy" INTEGER NOT NULL DEFAULT 0;""",
            """ALTER TABLE "ClientCompanies" ADD COLUMN "CustomPointHandlingMode" TEXT NOT NULL DEFAULT 'NET_AMOUNT';""",
            """ALTER TABLE "ClientCompanies" ADD COLUMN "CustomDescriptionTemplate" TEXT NOT NULL DEFAULT '{{vendor}} {{store_name}} {{category}}';""",
            """ALTER TABLE "ClientCompanies" ADD COLUMN "CustomMaxSummaryLength" INTEGER NOT NULL DEFAULT 64;""",
            """ALTER TABLE "ClientCompanies" ADD COLUMN "CustomDefaultFallbackCategory" TEXT NOT NULL DEFAULT '諸経費';""",
            // ChartOfAccounts の追加カラム
            """ALTER TABLE "ChartOfAccounts" ADD COLUMN "AccountType" TEXT NOT NULL DEFAULT 'EXPENSE';""",
            """ALTER TABLE "ChartOfAccounts" ADD COLUMN "IsActive" INTEGER NOT NULL DEFAULT 1;""",
            // AccountingRules の RuleKey
            """ALTER TABLE "AccountingRules" ADD COLUMN "RuleKey" TEXT NOT NULL DEFAULT '';""",
            // Receipts のレビュー履歴カラム
            """ALTER TABLE "Receipts" ADD COLUMN "RevisionReason" TEXT NOT NULL DEFAULT '';""",
            """ALTER TABLE "Receipts" ADD COLUMN "ThoughtChainJson" TEXT NOT NULL DEFAULT '[]';""",
            """ALTER TABLE "Receipts" ADD COLUMN "FileHashSha256" TEXT NOT NULL DEFAULT '';"""
        };

        // 1 文ずつ実行し、失敗しても続行する
        foreach (var s in sql)
        {
            // Each statement gets its own try, so a column that already exists does not stop the
            // columns after it from being added.
            try
            {
                await Database.ExecuteSqlRawAsync(s, cancellationToken);
            }
            catch
            {
                // カラムが既に存在する場合などは無視
            }
        }
    }
}
