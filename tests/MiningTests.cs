/*
 * Checks mining: what it costs in energy, the five-hit circle game, the cooldown counted on the
 * game clock, refusal when energy is too low, and ores unlocking as the player levels up. Status
 * text is read from the dumped screen through OreStatus.
 */
using System.Linq;
using Xunit;

public class MiningTests
{
	/// <summary>
	/// Returns the screen line just after the ore's nameText line, which is its status line.
	/// ElementAt throws if the ore is not listed.
	/// </summary>
	static string OreStatus(Play p, string ore)
	{
		return p.host.Show().Split('\n').SkipWhile(l => l != "nameText: " + ore).ElementAt(1);
	}

	[Fact]
	public void MiningSpendsEnergyTakesFiveHitsAndCoolsDownOnTheClock()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap Coal > Mine");
			// One mine takes 1 of the 20 starting energy.
			Assert.Equal(19, p.master.energy.currentAmount);
			Assert.True(p.ui.oreGamePanel.activeSelf);
			for (int i = 0; i < 4; i++) p.Do("press oreGameCircle", "release");
			// a press outside the circle is used up without counting
			p.Do("press 5 5", "release");
			Assert.True(p.ui.oreGamePanel.activeSelf);
			p.Do("press oreGameCircle", "release");
			Assert.False(p.ui.oreGamePanel.activeSelf);
			// Five counted hits give 12 coal. The press outside the circle does not end the game
			// early.
			Assert.Equal(12, p.master.GetOreByName("Coal").amountOwned);
			Assert.Equal("statusText: 10.0 sec.", OreStatus(p, "Coal"));
			// The cooldown counts down with the game clock: 10.0 s minus a 4 s wait leaves 6.0.
			p.Do("wait 4");
			Assert.Equal("statusText: 6.0 sec.", OreStatus(p, "Coal"));

			// Tapping Mine during the cooldown starts nothing and leaves energy at 19.
			p.Do("tap Coal > Mine");
			Assert.Equal(19, p.master.energy.currentAmount);
			p.Do("wait 6");
			Assert.Equal("statusText: Ready to mine!", OreStatus(p, "Coal"));

			// each later ore in the list yields half an ore less per level
			p.Mine("Tin");
			Assert.Equal(11, p.master.GetOreByName("Tin").amountOwned);
		}
	}

	[Fact]
	public void TooLittleEnergyStartsNothing()
	{
		using (Play p = Play.Skipped())
		{
			// This leaves 1 energy, and the later checks show that none of it is spent.
			p.master.AddEnergy(-19);
			p.Do("tap Tin > Mine");
			Assert.False(p.ui.oreGamePanel.activeSelf);
			Assert.False(p.master.GetOreByName("Tin").coolingDown);
			Assert.Equal(1, p.master.energy.currentAmount);
		}
	}

	[Fact]
	public void ALockedOreUnlocksOnLevelUp()
	{
		using (Play p = Play.Skipped())
		{
			Assert.Contains("lockText: Unlocks at level 2.", p.host.Show());
			// One full experience bar is enough for level 2. The short wait lets the level text
			// refresh, and the lock message moves on to the next ore.
			p.master.AddExp(p.master.experience.maxAmount);
			p.Do("wait 0.02");
			Assert.Equal("2", p.ui.levelText.text);
			Assert.DoesNotContain("Unlocks at level 2.", p.host.Show());
			Assert.Contains("lockText: Unlocks at level 3.", p.host.Show());
		}
	}
}
