/*
 * Tests of the health and energy bars, driven through Play: each test starts a game past the
 * tutorial and sets health directly through master. It then taps, mines and waits, and checks the
 * amounts, texts and colours the bars show.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class BarsTests
{
	[Fact]
	public void HealthAndEnergyRegenerateOnTheClockWhileTheirBarsFlash()
	{
		using (Play p = Play.Skipped())
		{
			p.master.AddHP(-50, false);
			p.Mine("Coal");
			Assert.Contains("(+10 in 18 sec.)", p.ui.HPText.text);
			Assert.True(p.ui.hpFlasher.active);
			Color before = p.ui.HPBar.color;
			p.Do("wait 0.2");
			// Two readings of the bar's green 0.2 s apart must differ, which is how the test
			// detects that the bar is flashing.
			Assert.NotEqual(before.g, p.ui.HPBar.color.g);

			// With the 0.2 s above this makes the full 18 seconds, so health goes from 50 to 60.
			// The energy spent on mining is back to its full 20, so its flasher stops and the bar
			// returns to its default colour.
			p.Do("wait 17.8");
			Assert.Equal(60, p.master.health.currentAmount);
			Assert.Equal(20, p.master.energy.currentAmount);
			Assert.False(p.ui.energyFlasher.active);
			Assert.Equal(p.ui.energyFlasher.defaultColor.g, p.ui.energyBar.color.g);
			Assert.StartsWith("20/20", p.ui.energyText.text);
		}
	}

	[Fact]
	public void TheStatsTextShowsExpAndDamage()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap F", "tap FI", "tap Short Sword > Equip", "tap Stats");
			// 38 power less 12% without armor, over 0.7 s a swing; Fire Storm 19 plus 12% over 5 s
			Assert.StartsWith("Exp: 0/643\nMelee DPS: 48\nMax Enchant DPS: 4\nTotal DPS: 52", p.ui.statsText.text);
		}
	}

	[Fact]
	public void AnAdRefillsABarButNotWhileBusy()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap HPBar");
			// At full health a tap on the bar offers no ad, so no notification box opens.
			Assert.False(p.ui.notificationBox.gameObject.activeSelf);
			p.master.AddHP(-50, false);
			p.Do("tap HPBar");
			Assert.Equal("Watch a short ad to refill health instantly?", p.ui.notificationBox.mainText.text);
			p.Do("tap Yes");
			Assert.Equal(100, p.master.health.currentAmount);
			Assert.True(File.Exists(Path.Combine(p.saveFolder, "playerData.xml")));

			// Starting a mine makes the player busy, so the energy refill is refused. The five
			// presses finish the mining game, and only then does the refill go through.
			p.Do("tap Coal > Mine", "tap energyBar");
			Assert.Equal("You're currently busy.", p.ui.fadeMessageBox.messageText.text);
			for (int i = 0; i < 5; i++) p.Do("press oreGameCircle", "release");
			p.Do("tap energyBar", "tap Yes");
			Assert.Equal(20, p.master.energy.currentAmount);
		}
	}

	[Fact]
	public void TimeAwayFromTheScreenCatchesUpRegenAndOreCooldowns()
	{
		using (Play p = Play.Skipped())
		{
			p.master.AddHP(-50, false);
			p.Do("wait 8");
			p.Mine("Coal");
			// 8 s plus 9.5 s is 17.5 s, still short of the 18 s regeneration step, so health stays
			// at 50. The Coal mined after 8 s is still inside its 10 s cooldown.
			p.Do("wait 9.5");
			Assert.Equal(50, p.master.health.currentAmount);
			Assert.True(p.master.GetOreByName("Coal").coolingDown);
			p.Do("pause", "wait 0.6");
			Assert.True(p.master.GetOreByName("Coal").coolingDown);
			// Time spent paused is caught up on resume. 18.1 s in all passes the regeneration
			// step, and the 10.1 s since mining passes the 10 s cooldown.
			p.Do("resume");
			Assert.Equal(60, p.master.health.currentAmount);
			Assert.False(p.master.GetOreByName("Coal").coolingDown);
		}
	}
}
