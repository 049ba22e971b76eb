/*
 * Exercises TaxCalculator's static helpers directly, with no app host. They cover splitting
 * tax-inclusive and tax-exclusive amounts under each rounding mode, normalising T-numbers and
 * checking their digits, converting purchase tax classes by qualification and transaction date,
 * and recognising the transitional classes. Each expected value is a plain number or string, so
 * the cases double as worked examples of these rules.
 */
using AiAccounting.Core.Accounting;
using AiAccounting.Core.Domain;
using Xunit;

namespace AiAccounting.Tests;

public class TaxCalculatorTests
{
    [Fact]
    public void InclusiveSplitFloorsTheTax()
    {
        // 1000 × 8/108 = 74.07…, floored to 74, and the excluded part is the remainder, 926. With
        // the last argument true the tag is 8%軽; the ten-percent cases pass false and get 10%.
        var r = TaxCalculator.CalculateInclusive(1000m, 0.08m, TaxRoundingMode.Floor, true);
        Assert.Equal(74m, r.TaxAmount);
        Assert.Equal(926m, r.TaxExcludedAmount);
        Assert.Equal("8%軽", r.TaxRateTag);
    }

    [Theory]
    [InlineData(true, 1000, TaxRoundingMode.Round, 91, 909, 1000)]   // 90.909… → 91
    [InlineData(true, 1005, TaxRoundingMode.Ceil, 92, 913, 1005)]    // 91.36… → 92
    [InlineData(false, 1235, TaxRoundingMode.Round, 124, 1235, 1359)] // 123.5 → 124 (half away from zero)
    [InlineData(false, 1235, TaxRoundingMode.Floor, 123, 1235, 1358)]
    [InlineData(false, 1231, TaxRoundingMode.Ceil, 124, 1231, 1355)] // 123.1 → 124
    public void SplitsTenPercentWithEachRounding(bool inclusive, int amount, TaxRoundingMode mode, int tax, int excluded, int total)
    {
        // Inclusive rows take the tax out of the amount (excluded = amount − tax, total = amount).
        // Exclusive rows add it on top (excluded = amount, total = amount + tax): for example 1235
        // + 124 = 1359.
        var r = inclusive
            ? TaxCalculator.CalculateInclusive(amount, 0.10m, mode, false)
            : TaxCalculator.CalculateExclusive(amount, 0.10m, mode, false);
        Assert.Equal((decimal)tax, r.TaxAmount);
        Assert.Equal((decimal)excluded, r.TaxExcludedAmount);
        Assert.Equal((decimal)total, r.TotalAmount);
        Assert.Equal("10%", r.TaxRateTag);
    }

    [Fact]
    public void TNumbersAreNormalisedAndCheckDigitVerified()
    {
        Assert.Equal("T9011001029597", TaxCalculator.NormalizeTNumber("Ｔ９０１１－００１０－２９５９７"));
        // Surrounding spaces and several dash-like characters are removed, and a missing T prefix
        // is added.
        Assert.Equal("T9011001029597", TaxCalculator.NormalizeTNumber(" 9011‐0010−2959ー7 "));
        // A lowercase t and an inner space are normalised the same way.
        Assert.Equal("T9011001029597", TaxCalculator.NormalizeTNumber("t 9011001029597"));
        // Whitespace-only input gives an empty string, not a bare T.
        Assert.Equal(string.Empty, TaxCalculator.NormalizeTNumber("  "));

        // 9011001029597: the weighted sum of the lower 12 digits is 54, 9 − 54 mod 9 = 9 = first digit.
        Assert.True(TaxCalculator.IsValidTNumberFormat("T9011001029597"));
        Assert.True(TaxCalculator.IsValidTNumberFormat("T7000012050002"));
        Assert.False(TaxCalculator.IsValidTNumberFormat("T9011001029598"));
        // Without the leading T the format check fails, even though normalising would have added
        // it.
        Assert.False(TaxCalculator.IsValidTNumberFormat("9011001029597"));
        // Twelve digits after the T are rejected as well.
        Assert.False(TaxCalculator.IsValidTNumberFormat("T901100102959"));
    }

    /// <summary>
    /// A qualified invoice keeps its class, and so do sales and out-of-scope classes. An
    /// unqualified purchase keeps its class before the earliest boundary, then takes 区分80%, later
    /// 区分50%, and finally 控不. Any existing suffix is replaced rather than appended, and a qualified
    /// invoice turns a 控不 class back into 適格.
    /// </summary>
    [Theory]
    [InlineData("課対仕入込10%適格", true, "2027-01-01", "課対仕入込10%適格")]
    [InlineData("課対仕入込10%適格", false, "2023-09-30", "課対仕入込10%適格")]
    [InlineData("課対仕入込10%適格", false, "2026-09-30", "課対仕入込10%区分80%")]
    [InlineData("課対仕入込軽減8%適格", false, "2026-10-01", "課対仕入込軽減8%区分50%")]
    [InlineData("課対仕入込10%区分80%", false, "2029-09-30", "課対仕入込10%区分50%")]
    [InlineData("課対仕入内10%区分50%", false, "2029-10-01", "課対仕入内10%控不")]
    [InlineData("課対仕入込10%控不", true, "2030-01-01", "課対仕入込10%適格")]
    [InlineData("課税売上込10%", false, "2025-01-01", "課税売上込10%")]
    [InlineData("対象外", false, "2025-01-01", "対象外")]
    public void PurchaseTaxClassTakesTheTransitionSuffixByDate(string baseClass, bool qualified, string date, string expected)
    {
        Assert.Equal(expected, TaxCalculator.ConvertTaxClassForQualification(baseClass, qualified, DateTime.Parse(date)));
    }

    [Fact]
    public void OnlyEightyAndFiftyPercentClassesAreTransitional()
    {
        Assert.True(TaxCalculator.IsNonQualifiedTransitionTaxClass("課対仕入込10%区分80%"));
        Assert.True(TaxCalculator.IsNonQualifiedTransitionTaxClass("課対仕入込軽減8%区分50%"));
        Assert.False(TaxCalculator.IsNonQualifiedTransitionTaxClass("課対仕入込10%控不"));
        Assert.False(TaxCalculator.IsNonQualifiedTransitionTaxClass("課対仕入込10%適格"));
        // A null class is accepted and answers false.
        Assert.False(TaxCalculator.IsNonQualifiedTransitionTaxClass(null));
    }
}
