/*
 * Feeds ClientLicenseValidator, TimeRollbackGuard and ClientSerialKeyValidator input they must
 * refuse, and checks the flags and reason text of each refusal. The guard keeps a time watermark
 * under the data folder that outlives a single instance, so every test switches to a fresh folder
 * before building a guard.
 */
using AiAccounting.Licensing.Validation;
using Xunit;

namespace AiAccounting.Tests;

/// <summary>
/// Refusal paths of the licence checks. No key or licence that passes is made here: only broken,
/// incomplete or forged input, and clocks set back, are shown to be refused.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// Well-formed base64 over 512 bytes, put in place of FORGED in the JSON data below.
    /// </summary>
    private static readonly string ForgedSignature = Convert.ToBase64String(new byte[512]);

    [Theory]
    [InlineData("{not json", "格式损坏")]
    [InlineData("null", "不完整")]
    [InlineData("{\"payload\":null,\"signature\":\"c2ln\"}", "不完整")]
    [InlineData("{\"payload\":{\"customer\":\"A\"},\"signature\":\" \"}", "不完整")]
    [InlineData("{\"payload\":{\"customer\":\"A\",\"expiryDate\":\"2099-01-01T00:00:00Z\"},\"signature\":\"FORGED\"}", "签名不匹配")]
    [InlineData("{\"signature\":\"not base64!\"}", "签名不匹配")]
    public void LicenceJsonIsRefused(string json, string reasonPart)
    {
        TestEnvironment.UseFreshDataFolder();
        // Each of these refusals returns no payload and flags no rollback.
        var report = new ClientLicenseValidator(new TimeRollbackGuard()).ValidateLicenseJson(json.Replace("FORGED", ForgedSignature));
        Assert.False(report.IsValid);
        Assert.False(report.IsTimeRollbackDetected);
        Assert.Null(report.Payload);
        Assert.Contains(reasonPart, report.Reason);
    }

    [Fact]
    public void LicenceCheckRefusesAClockSetBackBeforeParsing()
    {
        var folder = TestEnvironment.UseFreshDataFolder();
        var now = DateTime.UtcNow;
        // Even a refused licence moves the watermark to now, and a .cache folder appears in the
        // data folder.
        new ClientLicenseValidator(new TimeRollbackGuard()).ValidateLicenseJson("{}", simulatedNowUtc: now);
        Assert.True(Directory.Exists(Path.Combine(folder, ".cache")));

        // A new validator (as after a restart) still sees the watermark left in the data folder.
        var report = new ClientLicenseValidator(new TimeRollbackGuard()).ValidateLicenseJson("{not json", simulatedNowUtc: now.AddDays(-1));
        Assert.False(report.IsValid);
        Assert.True(report.IsTimeRollbackDetected);
    }

    [Fact]
    public void TimeGuardRefusesRollbackBeyondTwoMinutesAndAcceptsForwardTime()
    {
        TestEnvironment.UseFreshDataFolder();
        var t = new DateTime(2030, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var guard = new TimeRollbackGuard();
        Assert.True(guard.VerifyAndAdvanceTime(t).IsValid);

        Assert.True(guard.VerifyAndAdvanceTime(t.AddMinutes(-1)).IsValid); // within tolerance
        // A fresh guard on the same folder reports the stored watermark t and refuses a time three
        // minutes earlier.
        var back = new TimeRollbackGuard().VerifyAndAdvanceTime(t.AddMinutes(-3));
        Assert.False(back.IsValid);
        Assert.Equal(t, back.MaxRecordedUtc);

        var forward = guard.VerifyAndAdvanceTime(t.AddDays(1));
        Assert.True(forward.IsValid);
        Assert.Equal(t.AddDays(1), forward.MaxRecordedUtc);
        // After the move forward by a day, the original t lies a day behind the watermark and is
        // refused.
        Assert.False(guard.VerifyAndAdvanceTime(t).IsValid);
    }

    [Fact]
    public void TimeGuardRefusesASystemClockJumpingBackWhileTheTickCountRuns()
    {
        TestEnvironment.UseFreshDataFolder();
        var guard = new TimeRollbackGuard();
        // No watermark yet; the uptime counter moved 2 minutes on but the clock went back 1 hour.
        var r = guard.VerifyAndAdvanceTime(DateTime.UtcNow.AddHours(-1), Environment.TickCount64 + 120_000);
        Assert.False(r.IsValid);
        // With no watermark recorded, MaxRecordedUtc is DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, r.MaxRecordedUtc);
    }

    [Fact]
    public void TimeGuardRefusesWhenFilesAreStampedInTheFuture()
    {
        var folder = TestEnvironment.UseFreshDataFolder();
        var file = Path.Combine(folder, "stamp.txt");
        File.WriteAllText(file, "x");
        // A file stamped two days ahead in the sniffed folder is enough for a refusal.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(2));
        Assert.False(new TimeRollbackGuard(sniffDirectory: folder).VerifyAndAdvanceTime().IsValid);
    }

    [Theory]
    [InlineData("", "不能为空")]
    [InlineData("ABCD-EFGH", "格式错误")]
    [InlineData("YAAA-2345-6789-ABCD-EFGH", "格式错误")]
    [InlineData("XAAA-2345-6789-ABCD-EFGH", "签名校验失败")]
    public void SerialKeyIsRefused(string key, string reasonPart)
    {
        // The keys are an empty string, two groups, and then two five-group keys that differ only
        // in their first letter yet fail at different checks, format and signature.
        var (isValid, reason, _, _, _, _, _) = ClientSerialKeyValidator.ValidateSerial(key, "MACHINE-CODE-1");
        Assert.False(isValid);
        Assert.Contains(reasonPart, reason);
    }
}
