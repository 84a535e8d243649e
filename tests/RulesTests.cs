/*
 * Checks how numbers are shortened for display and how quality values map to named tenths, both
 * through a live gold counter and through direct MakeString calls.
 */
using SystemExtensions;
using Xunit;

public class RulesTests
{
	[Fact]
	public void NumbersShowWholeBelowAThousandThenShortenedWithTheirSign()
	{
		using (Play p = Play.Skipped())
		{
			p.master.AddGold(1234567);
			// 1,234,567 is shown with two decimals and an M.
			Assert.Equal("1.23M", p.ui.goldText.text);
		}
		// Below 1000 the value is rounded to a whole number.
		Assert.Equal("999", 999.4.MakeString());
		Assert.Equal("1K", 1000.0.MakeString());
		// 999,999 stays at 999.99K and does not become 1M, so the fraction is cut off rather than
		// rounded up.
		Assert.Equal("999.99K", 999999.0.MakeString());
		Assert.Equal("-1.5K", (-1500.0).MakeString());
		Assert.Equal("12T", 12000000000000L.MakeString());
		// Past the largest suffix the value is shown in exponent form.
		Assert.Equal("1e40", 1e40.MakeString());
	}

	[Fact]
	public void QualityNamesGoByTenths()
	{
		using (Play p = Play.Skipped())
		{
			Assert.Equal("Useless", p.master.GetQualityName(0.05f));
			Assert.Equal("Average", p.master.GetQualityName(0.55f));
			Assert.Equal("Perfect", p.master.GetQualityName(0.95f));
			Assert.Equal("Godly", p.master.GetQualityName(1f));
			// 1 is still Godly, but anything above 1 gets an empty name.
			Assert.Equal(string.Empty, p.master.GetQualityName(1.1f));
		}
	}
}
