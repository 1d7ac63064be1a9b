using ALDADOR.Core;

namespace ALDADOR.Tests;

public class AmountTests
{
    [Theory]
    [InlineData("12,50 €", 1250)] [InlineData("12,50 EUR", 1250)] [InlineData("12,50 Euro", 1250)] [InlineData("EUR 12,50", 1250)]
    [InlineData("1,50 EUR", 150)] [InlineData("111,11 €", 11111)] [InlineData("5€", 500)] [InlineData("5", 500)]
    [InlineData("1.234,56 €", 123456)] [InlineData("10000,00", 1000000)] [InlineData("5 ,00", 500)]
    public void Valid_amounts(string text, long expected)
    {
        Assert.True(AmountValidator.TryParse(text, 1_000_000, out var cents));
        Assert.Equal(expected, cents);
    }

    [Theory]
    [InlineData("-12,50 Euro")] [InlineData("−12,50 EUR")] [InlineData("12,50-")] [InlineData("EUR -12,50")] [InlineData("(12,50)")]
    [InlineData("0,00 EUR")] [InlineData("12,50 8,00")] [InlineData("12,50 EUR 8,00")] [InlineData("5 5")] [InlineData("1 11")]
    [InlineData("1 1,00")] [InlineData("1 1 1")] [InlineData("12,5 EUR")] [InlineData("12,50 USD")] [InlineData("€12,50EUR")]
    [InlineData("Gesamt: 5,00")] [InlineData("10000,01")] [InlineData("")]
    public void Invalid_amounts(string text) => Assert.False(AmountValidator.TryParse(text, 1_000_000, out _));

    [Fact]
    public void Format_reads_back()
    {
        Assert.Equal("12,50 €", AmountValidator.Format(1250));
        Assert.Equal("1.234,56 €", AmountValidator.Format(123456));
        Assert.True(AmountValidator.TryParse(AmountValidator.Format(123456), 1_000_000, out var cents) && cents == 123456);
    }

    [Fact]
    public void Stability_needs_three_equal_confident_sightings_within_two_seconds()
    {
        var t = DateTimeOffset.UtcNow;
        bool Run(params (long? Cents, float Confidence, int Ms)[] sightings)
        {
            var stability = new AmountStability();
            return sightings.Select(s => stability.Observe(s.Cents, s.Confidence, .9f, t.AddMilliseconds(s.Ms))).ToArray()[^1];
        }
        Assert.True(Run((500, .95f, 0), (500, .9f, 550), (500, 1f, 1100)));
        Assert.False(Run((500, .95f, 0), (500, .95f, 550)));
        Assert.False(Run((500, .95f, 0), (null, .95f, 550), (500, .95f, 1100), (500, .95f, 1650)));
        Assert.False(Run((500, .95f, 0), (500, .5f, 550), (500, .95f, 1100), (500, .95f, 1650)));
        Assert.False(Run((500, .95f, 0), (800, .95f, 550), (500, .95f, 1100), (500, .95f, 1650)));
        Assert.False(Run((500, .95f, 0), (500, .95f, 1100), (500, .95f, 2100)));
        Assert.True(Run((500, .95f, 0), (500, .95f, 1100), (500, .95f, 2100), (500, .95f, 2500)));
    }
}
