/*
 * Checks the shop: buying with gold, potions restoring health and energy, attaching an element
 * stone once to a weapon, and cash purchases, which credit nothing unless StandInStore answers
 * that they were paid.
 */
using System.IO;
using UnityEngine.Purchasing;
using Xunit;

public class ShopTests
{
	[Fact]
	public void BuyingNeedsGoldAndPotionsRestoreHealthAndEnergy()
	{
		using (Play p = Play.Skipped())
		{
			// With no gold the purchase is refused with a message.
			p.Do("tap S", "tap Small Health Potion > Buy");
			Assert.Equal("Not enough gold.", p.ui.fadeMessageBox.messageText.text);
			p.master.AddGold(1000);
			p.Do("tap Small Health Potion > Buy", "tap Energy Potion > Buy");
			// prices are shares of a stage's 257 gold at the player's level
			Assert.Equal(1000 - 0.3 * 257 - 0.5 * 257, p.master.gold, 3);

			// Health is cut to 50 and energy is lowered, so that using the potions has something
			// to restore.
			p.master.AddHP(-50, false);
			p.master.AddEnergy(-15);
			p.Do("tap SI", "tap Small Health Potion > Use", "tap Energy Potion > Use");
			// After both potions, health is 80 and energy is 15.
			Assert.Equal(80, p.master.health.currentAmount, 4);
			Assert.Equal(15, p.master.energy.currentAmount);
			// Once every potion is used up, the list shows a placeholder line.
			Assert.Contains("nameText: No potions yet!", p.host.Show());
		}
	}

	[Fact]
	public void AnElementStoneIsAttachedOnceToAWeapon()
	{
		using (Play p = Play.Skipped())
		{
			p.master.AddGold(2000);
			p.Do("tap S", "tap Materials", "tap Fire Stone > Buy", "tap Fire Stone > Buy", "tap SI", "tap Materials");
			// Attaching needs a weapon picked in the dropdown and a confirmation before it takes
			// effect.
			p.Do("tap Fire Stone > Use", "select weaponPickDD 0", "tap OK");
			Assert.Equal("Are you sure? This cannot be removed later.", p.ui.notificationBox.mainText.text);
			p.Do("tap Yes");
			Assert.Equal("Attached!", p.ui.fadeMessageBox.messageText.text);
			// The attached element adds " of Fire" to the weapon's name, and one of the two stones
			// is used.
			Assert.Equal("Good Short Sword of Fire", p.master.weaponInventory[0].name);
			Assert.Contains("nameText: Fire Stone x1", p.host.Show());
			p.Do("tap Fire Stone > Use", "tap OK", "tap Yes");
			// A second stone on the same weapon is refused.
			Assert.Equal("That weapon already has an attachment.", p.ui.fadeMessageBox.messageText.text);
		}
	}

	[Fact]
	public void TheStoreAnswersUnpaidAndCreditsNothing()
	{
		using (Play p = Play.Skipped())
		{
			// With the default store answer, neither item credits anything and no save file is
			// written.
			p.Do("tap S", "tap Cash Shop", "tap Bag of Gold > Buy", "tap +10 Equipment Stone > Buy");
			Assert.Equal(0, p.master.gold);
			Assert.Empty(p.master.materialInventory);
			Assert.False(File.Exists(Path.Combine(p.saveFolder, "playerData.xml")));
		}
	}

	[Fact]
	public void APaidPurchaseCreditsGoldOrTheStoneThatMakesAWeaponPlusTen()
	{
		using (Play p = Play.Skipped())
		{
			// From here on the store reports purchases as paid.
			StandInStore.AnswerPaid(true);
			p.Do("tap S", "tap Cash Shop", "tap Bag of Gold > Buy");
			// A Bag of Gold gives ten times the 257 gold of a stage and saves the game straight
			// away.
			Assert.Equal(10 * 257, p.master.gold);
			Assert.Equal("Thank you for your purchase!", p.ui.fadeMessageBox.messageText.text);
			Assert.True(File.Exists(Path.Combine(p.saveFolder, "playerData.xml")));

			p.Do("tap +10 Equipment Stone > Buy", "tap SI", "tap Materials", "tap +10 Equipment Stone > Use", "tap OK");
			Assert.Equal("Are you sure? This can only be used once.", p.ui.notificationBox.mainText.text);
			// The enchant's power is read before the stone is used, so the increase can be checked
			// afterwards.
			double fireStorm = p.master.weaponInventory[0].enchants[0].power;
			p.Do("tap Yes");
			Assert.Equal(10, p.master.weaponInventory[0].level);
			// four levels from +6, each adding 15% of the enchant's base power
			Assert.Equal(fireStorm + 4 * 0.15 * p.master.weaponInventory[0].enchants[0].basePower, p.master.weaponInventory[0].enchants[0].power, 3);
			Assert.Equal("Good Short Sword has reached maximum potential!", p.ui.fadeMessageBox.messageText.text);
			// The +10 stone is used up once it has been applied.
			Assert.Empty(p.master.materialInventory);
		}
	}
}
