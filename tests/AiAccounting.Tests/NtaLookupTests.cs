/*
 * Runs ReceiptProcessingService.VerifyNtaInvoiceAsync against a local registry server that each
 * test instance starts. The server's base URL reaches the service through an environment variable,
 * and the application id through the saved desktop settings. Each test gets a fresh host from
 * StartAsync. Dispose stops the server and restores the variable, so later tests see the
 * environment as it was. The cases cover an active number; cancelled, lapsed and unknown numbers;
 * a same-day cache that still answers once the server is gone; and the format-only path when no
 * application id is set.
 */
using AiAccounting.Core.Domain;
using AiAccounting.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using NtaWebApiStandIn;
using Xunit;

namespace AiAccounting.Tests;

/// <summary>
/// J10 T-number lookup through ReceiptProcessingService.VerifyNtaInvoiceAsync, as the workspace calls
/// it, against the in-process stand-in of the invoice registry Web-API (stubs/NtaWebApiStandIn).
/// </summary>
public sealed class NtaLookupTests : IDisposable
{
    private const string Url = "AIACCOUNTING_NTA_WEBAPI_URL";
    /// <summary>
    /// The earlier value is captured at construction so that Dispose can put it back, including
    /// null when the variable was unset.
    /// </summary>
    private readonly string? _savedUrl = Environment.GetEnvironmentVariable(Url);
    private readonly NtaWebApiStandInServer _standIn = new();
    private static readonly DateTime May2025 = new(2025, 5, 10);

    public void Dispose()
    {
        _standIn.Dispose();
        Environment.SetEnvironmentVariable(Url, _savedUrl);
    }

    /// <summary>
    /// The settings are saved only after the host has switched to its fresh data folder, so they
    /// land in that folder. The service is resolved last, once the app id and URL are in place.
    /// </summary>
    private async Task<ReceiptProcessingService> StartAsync(string? appId)
    {
        var host = await TestAppHost.StartAsync();
        var settings = DesktopAppSystemSettings.LoadOrDefault();
        settings.NtaWebApiAppId = appId;
        settings.Save();
        Environment.SetEnvironmentVariable(Url, _standIn.BaseUrl);
        return host.Services.GetRequiredService<ReceiptProcessingService>();
    }

    [Fact]
    public async Task ActiveNumberIsConfirmedWithTheRegisteredIssuer()
    {
        // Full-width letters, digits and a full-width dash are accepted, and the result reports
        // the canonical half-width form.
        var r = await (await StartAsync("app-1")).VerifyNtaInvoiceAsync("Ｔ６９９９－９０００－０００１１", May2025);
        Assert.True(r.IsRegisteredActive && r.UsedWebApi);
        Assert.Equal(("T6999900000011", "株式会社テスト商事", "2023-10-01"), (r.CanonicalNumber, r.RegisteredName, r.RegistrationDate));
        Assert.Equal("✓ 国税庁登録確認済: 株式会社テスト商事", r.StatusMessage);
    }

    [Fact]
    public async Task CancelledLapsedAndUnknownNumbersAreNotActive()
    {
        var rps = await StartAsync("app-1");
        var disposed = await rps.VerifyNtaInvoiceAsync("T5999900000029", May2025);
        var expired = await rps.VerifyNtaInvoiceAsync("T5999900000037", May2025);
        var unknown = await rps.VerifyNtaInvoiceAsync("T5999900000045", May2025);
        Assert.All(new[] { disposed, expired, unknown }, r => Assert.True(r.IsFormatValid && !r.IsRegisteredActive && r.UsedWebApi));
        Assert.Equal("登録取消: 2025-04-01 付で取り消されています", disposed.StatusMessage);
        Assert.Equal("登録失効: 2024-10-01 付で失効しています", expired.StatusMessage);
        Assert.StartsWith("未登録:", unknown.StatusMessage);
    }

    [Fact]
    public async Task SecondLookupTheSameDayIsAnsweredFromTheCacheOnItsOwnDate()
    {
        var rps = await StartAsync("app-1");
        Assert.False((await rps.VerifyNtaInvoiceAsync("T5999900000029", May2025)).IsRegisteredActive);
        // With the server stopped, any further Web-API call fails, so the next active result can
        // only come from the cache.
        _standIn.Dispose();

        // Before the cancellation date the same cached row is still active.
        var cached = await rps.VerifyNtaInvoiceAsync("T5999900000029", new DateTime(2025, 3, 31));
        Assert.True(cached.IsRegisteredActive && !cached.UsedWebApi);
        Assert.Equal("✓ 国税庁登録確認済: 架空物産株式会社 (当日キャッシュ)", cached.StatusMessage);

        // An uncached number with the Web-API gone falls back to the format check and says so.
        var failed = await rps.VerifyNtaInvoiceAsync("T6999900000011", May2025);
        Assert.True(failed.IsRegisteredActive && !failed.UsedWebApi);
        Assert.StartsWith("形式確認済: チェックディジット一致 (Web-API 照会失敗:", failed.StatusMessage);
    }

    [Fact]
    public async Task WithoutAnAppIdOnlyTheFormatIsChecked()
    {
        // A null app id is saved, so no Web-API call is attempted at all.
        var rps = await StartAsync(null);
        var ok = await rps.VerifyNtaInvoiceAsync("T5999900000029", May2025);
        Assert.True(ok.IsFormatValid && ok.IsRegisteredActive && !ok.UsedWebApi);
        Assert.Equal("形式確認済: チェックディジット一致 (Web-API 未照会・アプリケーションID未設定)", ok.StatusMessage);

        // This number differs from the previous one only in its last digit, so the check digit no
        // longer matches.
        var bad = await rps.VerifyNtaInvoiceAsync("T5999900000028", May2025);
        Assert.False(bad.IsFormatValid || bad.IsRegisteredActive);
        Assert.StartsWith("形式エラー:", bad.StatusMessage);
    }
}
