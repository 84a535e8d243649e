/*
 * Drives the forge through scripted taps and checks what crafting, upgrading and the heat bar do
 * to ore, gold, the forge panel and the equipped slots. Each test opens a Play, gives it a series
 * of taps, finishes forging with p.Forge(), and then reads the master state and the text of the
 * shown screen. In the Rich starting state the player has 500 of each ore and 1e5 gold, and the
 * cost assertions subtract from those amounts.
 */
using Xunit;

public class ForgeTests
{
	/// <summary>
	/// The first word of a forged item's name must be one of these quality words, so the test does
	/// not depend on one exact forging result.
	/// </summary>
	static readonly string[] goodQualities = { "Excellent", "Pristine", "Perfect", "Godly" };

	[Fact]
	public void ForgingANewWeaponTakesItsCostAndEquipsItIntoAnEmptySlot()
	{
		using (Play p = Play.Rich())
		{
			// Tapping Craft takes the cost right away and opens the forge, before any forging
			// happens.
			p.Do("tap Dagger > Craft");
			Assert.True(p.ui.forge.activeSelf);
			// A Dagger costs 36 coal and 24 tin.
			Assert.Equal(500 - 36, p.master.GetOreByName("Coal").amountOwned);
			Assert.Equal(500 - 24, p.master.GetOreByName("Tin").amountOwned);
			Assert.Equal(1e5 - p.master.GetCraftGoldCost(1, -10), p.master.gold);
			p.Forge();
			Assert.False(p.ui.forge.activeSelf);
			// The name splits into a quality word followed by the item name, for example "Perfect
			// Dagger".
			string[] name = p.master.weaponSlot.name.Split(' ');
			Assert.Contains(name[0], goodQualities);
			Assert.Equal("Dagger", name[1]);
			Assert.Contains("nameText: " + p.master.weaponSlot.name + " +0", p.host.Show());
		}
	}

	[Fact]
	public void ForgingArmorAndAPickaxeEquipsThem()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap Armor", "tap Leather Armor > Craft");
			p.Forge();
			Assert.EndsWith("Leather Armor", p.master.armorSlot.name);
			p.Do("tap Recipes", "tap Utility", "tap Pickaxe > Craft");
			p.Forge();
			Assert.EndsWith("Pickaxe", p.master.pickAxeSlot.name);
			Assert.Contains("Extra Ore:", p.host.Show());
		}
	}

	[Fact]
	public void ForgingNeedsOreThenCoalThenGold()
	{
		using (Play p = Play.Skipped())
		{
			// Ore, coal and gold are checked in that order, and the first one that is short
			// decides the message. With 24 tin and 35 coal the check fails on coal because 36 is
			// needed. One more coal moves the failure on to gold.
			p.Do("tap F", "tap Dagger > Craft");
			Assert.Equal("You lack the ore to craft this item.", p.ui.fadeMessageBox.messageText.text);
			p.master.AddOre(p.master.GetOreByName("Tin"), 24);
			p.master.AddOre(p.master.GetOreByName("Coal"), 35);
			p.Do("tap Dagger > Craft");
			Assert.Equal("You lack the coal to craft this item.", p.ui.fadeMessageBox.messageText.text);
			p.master.AddOre(p.master.GetOreByName("Coal"), 1);
			p.Do("tap Dagger > Craft");
			Assert.Equal("You lack the gold to do that.", p.ui.fadeMessageBox.messageText.text);
			Assert.False(p.ui.forge.activeSelf);
			// A refused craft takes nothing, so all 36 coal are still there.
			Assert.Equal(36, p.master.GetOreByName("Coal").amountOwned);
		}
	}

	[Fact]
	public void AColdForgeOrAMissedStrikeAddsNothing()
	{
		using (Play p = Play.Rich())
		{
			// Strikes on a cold anvil add nothing to completion.
			p.Do("tap Dagger > Craft", "tap Anvil", "tap Anvil");
			Assert.Equal(0, p.master.currentForgeCompletion);
			// Holding forge for 2 s brings the heat to about 0.6. Two idle seconds afterwards cool
			// it by about 0.1.
			p.Do("press forge", "wait 2", "release");
			Assert.InRange(p.master.currentForgeTemp, 0.55f, 0.65f);
			p.Do("wait 2");
			Assert.InRange(p.master.currentForgeTemp, 0.45f, 0.55f);
		}
	}

	[Fact]
	public void UpgradingTakesOreAndGoldAndRaisesTheLevel()
	{
		using (Play p = Play.Rich())
		{
			p.Do("tap FI", "tap Short Sword > Modify");
			Assert.True(p.ui.equipmentActionBox.gameObject.activeSelf);
			// The cost is read before Upgrade is tapped, while the sword is still +6.
			double cost = p.master.GetCraftGoldCost(1, 6);
			p.Do("tap Upgrade");
			// An upgrade takes 48 coal and 32 tin, which is more than crafting a Dagger takes.
			Assert.Equal(500 - 48, p.master.GetOreByName("Coal").amountOwned);
			Assert.Equal(500 - 32, p.master.GetOreByName("Tin").amountOwned);
			Assert.Equal(1e5 - cost, p.master.gold);
			p.Forge();
			Assert.Equal(7, p.master.weaponInventory[0].level);
			Assert.Contains("nameText: Good Short Sword +7", p.host.Show());
		}
	}

	[Fact]
	public void UpgradesStopAtPlusTen()
	{
		using (Play p = Play.Rich())
		{
			// Setting the level to 10 directly reaches the cap without forging. The checks that
			// follow show that no gold is taken and the forge never opens.
			p.master.weaponInventory[0].level = 10;
			p.Do("tap FI", "tap Short Sword > Modify", "tap Upgrade");
			Assert.StartsWith("This equipment has reached its maximum potential.", p.ui.fadeMessageBox.messageText.text);
			Assert.Equal(1e5, p.master.gold);
			Assert.False(p.ui.forge.activeSelf);
		}
	}
}
