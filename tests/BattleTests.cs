/*
 * Battle tests: Armed builds a game with the Short Sword equipped, and Chain Mail too if asked,
 * then opens the battle page. WaitFor advances the clock one second at a time until a condition
 * holds. The tests check damage dealt and taken, rewards, stage unlocking, enchant timers and the
 * refusals to start a battle.
 */
using System;
using System.IO;
using Xunit;

public class BattleTests
{
	static Play Armed(bool armor)
	{
		Play p = Play.Skipped();
		p.Do("tap F", "tap FI", "tap Short Sword > Equip");
		if (armor) p.Do("tap Armor", "tap Chain Mail > Equip");
		p.Do("tap B");
		return p;
	}

	/// <summary>
	/// The cap of 200 one-second waits bounds a test whose condition never comes true; the final
	/// assert then fails instead of looping forever.
	/// </summary>
	static void WaitFor(Play p, Func<bool> done)
	{
		for (int i = 0; i < 200 && !done(); i++) p.Do("wait 1");
		Assert.True(done());
	}

	[Fact]
	public void HittingTheEnemyAndTakingItsHits()
	{
		using (Play p = Armed(false))
		{
			p.Do("tap Stage 1", "wait 1");
			Assert.Contains("battleStageText: Stage 1", p.host.Show());
			p.Do("tap enemyImage");
			// without armor a swing loses 12%: ceil(38 * 0.88) = 34
			Assert.Equal(200 - 34, p.master.currentEnemy.currentHealth);
			Assert.Contains("messageText: -34", p.host.Show());
			// A second tap straight after the first deals nothing, so health stays at 166 until
			// the swing time has passed.
			p.Do("tap enemyImage");
			Assert.Equal(200 - 34, p.master.currentEnemy.currentHealth);

			p.Do("tap Spell");
			Assert.True(p.master.currentEnemy.currentHealth < 200 - 34);
			// Casting the spell resets the first enchant's timer to about zero.
			Assert.InRange(p.master.weaponSlot.enchants[0].timeSinceLast, 0, 0.05f);

			WaitFor(p, () => p.master.health.currentAmount < 100);
			// an enemy at stage 1 has power 5.2, and power² / (power + 0 defense) = 5.2
			Assert.Equal(100 - 5.2, p.master.health.currentAmount, 4);
		}
	}

	[Fact]
	public void AutoAttackKillsForRewardsUnlocksTheNextStageAndLevelsUp()
	{
		using (Play p = Armed(true))
		{
			p.Do("tap Stage 1", "tap auto");
			Assert.Contains("[AUTO ON]", p.host.Show());
			WaitFor(p, () => p.master.totalEnemiesKilled == 1);
			Assert.Equal(257, p.master.gold);
			Assert.Equal(3, p.master.GetEnchantMaterialByName("Monster Soul").amountOwned);
			Assert.Equal(62, p.master.experience.currentAmount);

			// Ten stage-1 kills at 62 exp make 620 of the 643 needed, as the stats text shows, so
			// the level-up comes with the eleventh kill. Ten kills also unlock stage 2.
			WaitFor(p, () => p.master.totalEnemiesKilled == 10);
			Assert.Equal(2, p.master.maxBattleStage);
			Assert.True(p.ui.battleNextStageButton.activeSelf);
			p.Do("tap Next Stage");
			Assert.Equal(2, p.master.currentBattleStage);
			WaitFor(p, () => p.master.totalEnemiesKilled == 11);
			Assert.Equal(2, p.master.level);
			Assert.Equal(110, p.master.health.maxAmount);

			p.Do("tap Back");
			Assert.False(p.master.inBattle);
			Assert.Contains("[Stage 2]", p.host.Show());
		}
	}

	[Fact]
	public void AnEnchantOfAWeaponPutAwayIsNotRecastWhenItsCooldownEndsInAnotherBattle()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap Recipes", "tap Dagger > Craft");
			p.Forge();
			p.Do("tap FI", "tap Short Sword > Equip", "tap B", "tap Stage 1", "tap Spell", "tap Back");
			p.Do("tap F", "tap Dagger > Equip", "tap B", "tap Stage 1", "tap auto");
			// Console output is captured so that any "Error" logged during the wait can be
			// asserted absent. Console.Out is restored in finally so a failing wait does not leave
			// later tests writing into the StringWriter.
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(log);
			try { p.Do("wait 6"); }
			finally { Console.SetOut(console); }
			Assert.DoesNotContain("Error", log.ToString());
			// The put-away sword's enchant timer stops at its 5 s cooldown instead of being recast
			// and reset to zero.
			Assert.Equal(5, p.master.weaponInventory[0].enchants[0].timeSinceLast);
		}
	}

	[Fact]
	public void LowerStagesGiveLessLoot()
	{
		using (Play p = Armed(true))
		{
			// Raising maxBattleStage makes stage 1 a lower stage: (1/2)² of 257 is 64.25 gold.
			p.master.maxBattleStage = 2;
			p.Do("tap Stage 1", "tap auto");
			WaitFor(p, () => p.master.totalEnemiesKilled == 1);
			// (stage / max stage)² of the stage's 257 gold
			Assert.Equal(257 / 4.0, p.master.gold, 3);
		}
	}

	[Fact]
	public void RunningOutOfHealthEndsTheBattle()
	{
		using (Play p = Armed(false))
		{
			p.Do("tap Stage 1");
			// 95 damage leaves 5 health, less than the 5.2 an enemy hit deals. The next hit ends
			// the battle, with health held at 0.
			p.master.AddHP(-95, false);
			WaitFor(p, () => !p.master.inBattle);
			Assert.Equal("You're out of health!", p.ui.fadeMessageBox.messageText.text);
			Assert.Equal(0, p.master.health.currentAmount);
			Assert.True(p.ui.stagePicker.activeSelf);
			p.Do("tap Stage 1");
			Assert.Equal("You need full health to go into battle.", p.ui.fadeMessageBox.messageText.text);
		}
	}

	[Fact]
	public void NoWeaponNoBattle()
	{
		using (Play p = Play.Skipped())
		{
			p.Do("tap B", "tap Stage 1");
			Assert.Equal("You need a weapon to go into battle.", p.ui.fadeMessageBox.messageText.text);
			Assert.False(p.master.inBattle);
		}
	}
}
