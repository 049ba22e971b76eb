using AiAccounting.Core.Accounting;
using AiAccounting.Core.Domain;
using Xunit;

namespace AiAccounting.Tests;

public class TaxCalculatorTests
{
    [Fact]
    public void InclusiveSplitFloorsTheTax()
    {
        var r = TaxCalculator.CalculateInclusive(1000m, 0.08m, TaxRoundingMode.Floor, true);
        Assert.Equal(74m, r.TaxAmount);
        Assert.Equal(926m, r.TaxExcludedAmount);
        Assert.Equal("8%軽", r.TaxRateTag);
    }
}
