/*
 * Runs the data layer the way the desktop program wires it. StartAsync fills a ServiceCollection
 * through App.ConfigureServices, builds the provider and runs EnsureInitializedAndSeededAsync.
 * Each test then resolves IUnitOfWork, IFileStorageService, ReceiptProcessingService or
 * AccountingDbContext inside scopes it creates. Every test first switches to a fresh data folder,
 * so StartAsync meets either no database or one that an earlier StartAsync in the same test made.
 * Starting twice on one folder stands for a program restart, which the seeding, upgrade and
 * attachment tests use to show that state survives between providers.
 */
using AiAccounting.Core.Domain;
using AiAccounting.Core.Exports;
using AiAccounting.Core.Services;
using AiAccounting.Data.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AiAccounting.Tests;

/// <summary>
/// The data layer as the program joins it: App.ConfigureServices on a data folder, then the start-up
/// EnsureInitializedAndSeededAsync, and the scoped IUnitOfWork / IFileStorageService / ReceiptProcessingService.
/// </summary>
public class DataLayerTests
{
    /// <summary>One program start on the current data folder (the database part of App.OnFrameworkInitializationCompleted).</summary>
    private static async Task<ServiceProvider> StartAsync()
    {
        var collection = new ServiceCollection();
        AiAccounting.App.App.ConfigureServices(collection);
        var services = collection.BuildServiceProvider();
        // Seeding runs on a context taken from the root provider before any test scope exists, so
        // every test begins on a seeded database.
        await services.GetRequiredService<AccountingDbContext>().EnsureInitializedAndSeededAsync();
        return services;
    }

    private static async Task<(int Clients, int Accounts, int Rules)> CountsAsync(IServiceProvider services)
    {
        // A scope of its own keeps the counting context apart from the test's contexts and
        // disposes it on return.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AccountingDbContext>();
        return (await db.ClientCompanies.CountAsync(), await db.ChartOfAccounts.CountAsync(), await db.AccountingRules.CountAsync());
    }

    [Fact]
    public async Task FreshDatabaseIsCreatedAndSeededWithTheSampleClient()
    {
        var folder = TestEnvironment.UseFreshDataFolder();
        using var services = await StartAsync();

        // The database file appears under AiAccounting/Database in the data folder once StartAsync
        // has run.
        Assert.True(File.Exists(Path.Combine(folder, "AiAccounting", "Database", "ai_accounting_encrypted.db")));
        using var scope = services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>();
        // Seeding creates exactly one client.
        var client = Assert.Single(await service.GetClientsAsync());
        Assert.Equal("株式会社サンプル商事 (標準帳簿)", client.Name);
        // The period start is April of the year three months back, so a run in January, February
        // or March gives April of the previous year, and any later month gives April of the
        // current year.
        Assert.Equal($"{DateTime.Now.AddMonths(-3).Year:D4}-04", client.AccountingPeriodStart);

        var accounts = await service.GetAccountsAsync(client.Id);
        // Codes are compared as sorted sequences, so the seeded chart must equal the standard
        // catalogue exactly, with nothing missing or added.
        Assert.Equal(StandardCoaCatalog.CreateDefaultAccounts(client.Id).Select(a => a.Code).Order(), accounts.Select(a => a.Code).Order());
        Assert.All(accounts, a => Assert.Equal(client.Id, a.ClientId));
        var rules = await service.GetRulesAsync(client.Id);
        // The rules must be exactly the 18 keys R01 to R18, each present once.
        Assert.Equal(Enumerable.Range(1, 18).Select(i => $"R{i:D2}"), rules.Select(r => r.RuleKey).Order());
    }

    [Fact]
    public async Task ASecondStartDoesNotSeedAgain()
    {
        TestEnvironment.UseFreshDataFolder();
        using var first = await StartAsync();
        var seeded = await CountsAsync(first);
        // The first start gives one client, the catalogue's account count and 18 rules; Guid.Empty
        // is passed only to size the catalogue.
        Assert.Equal((1, StandardCoaCatalog.CreateDefaultAccounts(Guid.Empty).Count, 18), seeded);

        // Seeding runs again on the same provider and then on a whole new provider on the same
        // folder, and the counts must not change after either.
        await first.GetRequiredService<AccountingDbContext>().EnsureInitializedAndSeededAsync();
        using var second = await StartAsync();
        Assert.Equal(seeded, await CountsAsync(second));
    }

    [Fact]
    public async Task ALegacyDatabaseGetsTheMissingColumnsAndStillTakesNewClients()
    {
        TestEnvironment.UseFreshDataFolder();
        // An older database: made by this version, then stripped of columns that came later.
        using (var old = await StartAsync())
            await old.GetRequiredService<AccountingDbContext>().Database.ExecuteSqlRawAsync("""
                ALTER TABLE "ClientCompanies" DROP COLUMN "YayoiTargetEdition";
                ALTER TABLE "ClientCompanies" DROP COLUMN "CustomDescriptionTemplate";
                ALTER TABLE "Receipts" DROP COLUMN "RevisionReason";
                DROP TABLE "NtaInvoiceCaches";
                """);

        // This restart on the stripped database has to add the dropped columns back and recreate
        // the cache table before the queries below can read them.
        using var services = await StartAsync();
        using var scope = services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>();
        var sample = Assert.Single(await service.GetClientsAsync());
        // Rows written before the columns were restored read back the column defaults.
        Assert.Equal("YAYOI_DESKTOP", sample.YayoiTargetEdition);
        Assert.Equal("{vendor} {store_name} {category}", sample.CustomDescriptionTemplate);
        // Reading receipts succeeds, which needs RevisionReason back in the Receipts table.
        Assert.Empty(await service.GetReceiptsAsync(sample.Id));
        // The dropped cache table exists again, and it is empty.
        Assert.Equal(0, await scope.ServiceProvider.GetRequiredService<AccountingDbContext>().NtaInvoiceCaches.CountAsync());

        // A new client leaves the optional settings unset; the NOT NULL columns take their defaults.
        var created = await service.CreateClientAsync(new ClientCompany { Name = "新規顧問先" });
        Assert.Equal("YAYOI_DESKTOP", created.YayoiTargetEdition);
        // The new client is stored next to the sample one.
        Assert.Equal(2, (await CountsAsync(services)).Clients);

        // An older database that has every probed column but not the later policy columns.
        using (var older = await StartAsync())
            await older.GetRequiredService<AccountingDbContext>().Database.ExecuteSqlRawAsync("""
                ALTER TABLE "ClientCompanies" DROP COLUMN "UseCustomPolicy";
                ALTER TABLE "ClientCompanies" DROP COLUMN "CustomMaxSummaryLength";
                ALTER TABLE "ClientCompanies" DROP COLUMN "CustomDefaultFallbackCategory";
                UPDATE "AccountingRules" SET "TaxRateOverride" = '8%軽', "TaxClass" = '課対仕入込軽減8%適格' WHERE "RuleKey" = 'R02';
                """);
        // A third start, now on a database that has lost the policy columns and holds a changed
        // R02.
        using var again = await StartAsync();
        using var scope2 = again.CreateScope();
        var clients = await scope2.ServiceProvider.GetRequiredService<ReceiptProcessingService>().GetClientsAsync();
        // The first client reads back the policy defaults: 64 units for the summary and 諸経費 as the
        // fallback category.
        Assert.Equal((2, 64, "諸経費"), (clients.Count, clients[0].CustomMaxSummaryLength, clients[0].CustomDefaultFallbackCategory));
        // The utility preset saved with the reduced rate is brought to the standard rate.
        Assert.All(scope2.ServiceProvider.GetRequiredService<AccountingDbContext>().AccountingRules.Where(r => r.RuleKey == "R02"), r => Assert.Equal("10%", r.TaxRateOverride));
    }

    [Fact]
    public async Task AClientRuleReplacesTheGlobalRuleWithTheSameKey()
    {
        TestEnvironment.UseFreshDataFolder();
        using var services = await StartAsync();
        using var scope = services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>();
        var sample = Assert.Single(await service.GetClientsAsync());
        // A second client checks that one client's rule does not show up for the other.
        var other = await service.CreateClientAsync(new ClientCompany { Name = "新規顧問先" });
        // Each client gets a client-scope rule under R05, a key the seeded rules already use.
        foreach (var client in new[] { sample, other })
            await service.AddRuleAsync(new AccountingRule { ClientId = client.Id, RuleKey = "R05", ScopeType = "CLIENT", Name = "事務所家賃", KeywordPattern = "家賃", DebitAccount = "地代家賃", CreditAccount = "未払金" });

        foreach (var client in new[] { sample, other })
        {
            // Assert.Single on R05 fails if the seeded R05 is still listed beside the client's
            // rule, and the match must carry this client's id.
            var r05 = Assert.Single(await service.GetRulesAsync(client.Id), r => r.RuleKey == "R05");
            Assert.Equal(("CLIENT", client.Id), (r05.ScopeType, r05.ClientId));
        }
    }

    [Fact]
    public async Task AReceiptWithItemsAndItsJournalEntrySaveReloadAndDeleteTogether()
    {
        TestEnvironment.UseFreshDataFolder();
        using var services = await StartAsync();
        Guid clientId, receiptId;
        using (var scope = services.CreateScope())
        {
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            clientId = (await uow.Clients.GetAllAsync()).Single().Id;
            // Two items with different rates, one a reduced-rate line with the fractional amount
            // 88.5, check that decimals and flags come back unchanged.
            var receipt = new Receipt
            {
                ClientId = clientId, VendorName = "文具店", TransactionDate = new DateTime(2025, 5, 10), TotalAmount = 1188m,
                Items = { new ReceiptItem { Description = "ボールペン", Amount = 1100m, TaxRate = 0.10m }, new ReceiptItem { Description = "お茶", Amount = 88.5m, TaxRate = 0.08m, IsReducedTaxRate = true } }
            };
            var entry = new JournalEntry
            {
                ClientId = clientId, ReceiptId = receipt.Id, Date = receipt.TransactionDate, TotalDebit = 1188m, TotalCredit = 1188m, IsBalanced = true,
                Lines = { new JournalLine { LineNumber = 1, Side = "DEBIT", AccountName = "消耗品費", Amount = 1188m, TaxAmount = 102m }, new JournalLine { LineNumber = 2, Side = "CREDIT", AccountName = "現金", Amount = 1188m } }
            };
            // The entry is linked through the receipt's collection and also added through its own
            // repository, and both go out in a single save.
            receipt.JournalEntries.Add(entry);
            await uow.Receipts.AddAsync(receipt);
            await uow.JournalEntries.AddAsync(entry);
            await uow.SaveChangesAsync();
            receiptId = receipt.Id;
        }

        using (var scope = services.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>();
            var loaded = Assert.Single(await service.GetReceiptsAsync(clientId));
            // A RevisionReason that was never set comes back as an empty string, not null.
            Assert.Equal(("文具店", 1188m, ""), (loaded.VendorName, loaded.TotalAmount, loaded.RevisionReason));
            // Items are sorted before comparing, so the test does not depend on load order.
            Assert.Equal(new[] { 88.5m, 1100m }, loaded.Items.Select(i => i.Amount).Order());
            var lines = Assert.Single(loaded.JournalEntries).Lines.OrderBy(l => l.LineNumber).ToList();
            Assert.Equal(new[] { ("DEBIT", "消耗品費", 1188m), ("CREDIT", "現金", 1188m) }, lines.Select(l => (l.Side, l.AccountName, l.Amount)));

            loaded.Status = ReceiptStatus.Confirmed;
            await service.SaveReceiptAsync(loaded);
            // Saving through the service leaves a RowVersion on the loaded receipt.
            Assert.NotNull(loaded.RowVersion);
        }

        using (var scope = services.CreateScope())
        {
            var service = scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>();
            // A new scope reads the status back from the database rather than from the earlier
            // context.
            Assert.Equal(ReceiptStatus.Confirmed, Assert.Single(await service.GetReceiptsAsync(clientId)).Status);
            await service.DeleteReceiptAsync(receiptId);
            var db = scope.ServiceProvider.GetRequiredService<AccountingDbContext>();
            // Deleting the receipt removes its items, its journal entry and that entry's lines, so
            // all three tables end up empty.
            Assert.Equal((0, 0, 0), (await db.ReceiptItems.CountAsync(), await db.JournalEntries.CountAsync(), await db.JournalLines.CountAsync()));
        }
    }

    [Fact]
    public async Task AttachmentsAreStoredEncryptedUnderTheClientFolderAndOpenDecrypted()
    {
        var folder = TestEnvironment.UseFreshDataFolder();
        using var services = await StartAsync();
        var clientId = Guid.NewGuid();
        // Repeated text with a known word, 領収書, that the stored bytes must not contain.
        var plain = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("領収書 ¥1,100 ", 20)));

        string stored;
        using (var scope = services.CreateScope())
            stored = await scope.ServiceProvider.GetRequiredService<IFileStorageService>().SaveEncryptedAttachmentAsync(clientId, "receipt.png", new MemoryStream(plain));

        // The returned path keeps the original extension and adds .enc.
        Assert.EndsWith(".png.enc", stored);
        // The file sits in Attachments, in a folder named by the client id in N format, which is
        // 32 hex digits without hyphens.
        Assert.Equal(Path.Combine(folder, "AiAccounting", "Attachments", clientId.ToString("N")), Path.GetDirectoryName(stored));
        var onDisk = await File.ReadAllBytesAsync(stored);
        Assert.NotEqual(plain, onDisk);
        Assert.DoesNotContain("領収書", System.Text.Encoding.UTF8.GetString(onDisk));

        // A later start (new provider, same profile) still opens it.
        using var again = await StartAsync();
        using var scope2 = again.CreateScope();
        // The decrypted stream is read to the end and must equal the original bytes in full.
        await using var opened = await scope2.ServiceProvider.GetRequiredService<IFileStorageService>().OpenDecryptedAttachmentAsync(stored);
        using var ms = new MemoryStream();
        await opened.CopyToAsync(ms);
        Assert.Equal(plain, ms.ToArray());
    }

    [Fact]
    public async Task TheNtaCacheKeepsOnlyTodaysRows()
    {
        TestEnvironment.UseFreshDataFolder();
        using var services = await StartAsync();
        // Cache dates are yyyy-MM-dd strings, and lookups pass dates in the same form.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        using (var scope = services.CreateScope())
        {
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            // Yesterday's row goes in first, and the later upserts for today must clear it.
            await uow.UpsertTodayNtaCacheAsync(new NtaInvoiceCacheEntry { CanonicalNumber = "T7000012050002", CachedDate = yesterday, FoundInRegistry = true, RegisteredName = "昨日" });
            // The same number is upserted twice today; the second call must update this row,
            // replacing the name and adding the address.
            await uow.UpsertTodayNtaCacheAsync(new NtaInvoiceCacheEntry { CanonicalNumber = "T9011001029597", CachedDate = today, FoundInRegistry = true, RegisteredName = "旧名", RegistrationDate = "2023-10-01" });
            await uow.UpsertTodayNtaCacheAsync(new NtaInvoiceCacheEntry { CanonicalNumber = "T9011001029597", CachedDate = today, FoundInRegistry = true, RegisteredName = "株式会社テスト", Address = "東京都", RegistrationDate = "2023-10-01" });
        }

        using (var scope = services.CreateScope())
        {
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            // Nothing is found under yesterday's date, neither the old row nor the current number.
            Assert.Null(await uow.GetTodayNtaCacheAsync("T7000012050002", yesterday));
            Assert.Null(await uow.GetTodayNtaCacheAsync("T9011001029597", yesterday));
            var row = await uow.GetTodayNtaCacheAsync("T9011001029597", today);
            Assert.Equal(("株式会社テスト", "東京都", true), (row!.RegisteredName, row.Address, row.FoundInRegistry));
            // There is one row in all: yesterday's entry is gone, and today's number was updated
            // rather than duplicated.
            Assert.Equal(1, await scope.ServiceProvider.GetRequiredService<AccountingDbContext>().NtaInvoiceCaches.CountAsync());

            // The registration check answers from the cached row without asking the Web-API.
            var lookup = await scope.ServiceProvider.GetRequiredService<ReceiptProcessingService>().VerifyNtaInvoiceAsync("T9011001029597", new DateTime(2024, 1, 5));
            Assert.True(lookup.IsRegisteredActive);
            // The status message names the same-day cache, 当日キャッシュ, as its source.
            Assert.Contains("当日キャッシュ", lookup.StatusMessage);
        }

        // A cache save that fails (here on a pending receipt whose client is gone) leaves no row
        // for the unit of work's next save, even when another window has cached the number since.
        using (var scope = services.CreateScope())
        using (var other = services.CreateScope())
        {
            var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var orphan = new Receipt { ClientId = Guid.NewGuid(), VendorName = "削除済み顧問先", TransactionDate = DateTime.Today };
            await uow.Receipts.AddAsync(orphan);
            await uow.UpsertTodayNtaCacheAsync(new NtaInvoiceCacheEntry { CanonicalNumber = "T6999900000011", CachedDate = today, FoundInRegistry = true, RegisteredName = "失敗" });
            // Meanwhile a second scope caches the same number under another name.
            await other.ServiceProvider.GetRequiredService<IUnitOfWork>().UpsertTodayNtaCacheAsync(new NtaInvoiceCacheEntry { CanonicalNumber = "T6999900000011", CachedDate = today, FoundInRegistry = true, RegisteredName = "株式会社スタブ" });
            // Removing the orphan lets the final save go through.
            await uow.Receipts.DeleteAsync(orphan.Id);
            await uow.SaveChangesAsync();
            // The other scope's name survives, so the failed upsert left nothing pending that
            // could overwrite it.
            Assert.Equal("株式会社スタブ", (await uow.GetTodayNtaCacheAsync("T6999900000011", today))!.RegisteredName);
        }
    }
}
